using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace Prilatix
{
    /// <summary>
    /// Keeps the user's settings in a file beside the database and on the server, so that they
    /// follow the user to another machine. Settings below id 1000 and the CI type filter keys
    /// come from the server's configuration and are not part of them.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private const string Resource = "api/user/mdevice/settings";
        private static int saveGeneration;

        private static string FilePath
        {
            get
            {
                var database = PrilatixRepository.DatabaseFilePath;
                return Path.Combine(Path.GetDirectoryName(database), Path.GetFileNameWithoutExtension(database) + ".settings.json");
            }
        }

        public bool IsIgnoredSettings(string key)
        {
            return string.IsNullOrEmpty(key) || key.StartsWith("ciType_");
        }

        public bool IsIgnoredSettings(int id)
        {
            return id < 1000;
        }

        /// <summary>
        /// The settings as the server keeps them; null when they cannot be had.
        /// </summary>
        public System.Threading.Tasks.Task<Settings> FetchSettings()
        {
            return System.Threading.Tasks.Task.Run(() => ApiPortal.Get<Settings>(Resource));
        }

        /// <summary>
        /// The settings written last by SaveSettings; null when there is no file.
        /// </summary>
        public System.Threading.Tasks.Task<Settings> LoadSettings()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var path = FilePath;
                    if (!File.Exists(path))
                    {
                        return null;
                    }
                    return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path));
                }
                catch (Exception e)
                {
                    PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e, "", false);
                    return null;
                }
            });
        }

        /// <summary>
        /// Writes the current settings to the file and sends them to the server. It is called
        /// while a setting is being stored, so it waits a moment and writes once for a burst of
        /// changes.
        /// </summary>
        public async System.Threading.Tasks.Task SaveSettings()
        {
            var generation = Interlocked.Increment(ref saveGeneration);
            await System.Threading.Tasks.Task.Delay(2000);
            if (generation != saveGeneration)
            {
                return;
            }

            try
            {
                var settings = Collect();
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings));
                if (InternetAccess.HasInternetAccess)
                {
                    await SendSettings(settings);
                }
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e, "", false);
            }
        }

        public System.Threading.Tasks.Task SendSettings(Settings settings)
        {
            return System.Threading.Tasks.Task.Run(() => ApiPortal.PostObject<bool>(Resource, settings));
        }

        /// <summary>
        /// Gives the current settings to another user.
        /// </summary>
        public System.Threading.Tasks.Task SendSettingsToOtherUser(int userId)
        {
            return System.Threading.Tasks.Task.Run(() => ApiPortal.PostObject<bool>(Resource + "/" + userId, Collect()));
        }

        private Settings Collect()
        {
            return new Settings
            {
                DbSettings = PrilatixRepository.GetItems<DbSetting>().Where(arg => !IsIgnoredSettings(arg.id)).ToList(),
                KeyValues = PrilatixRepository.GetItems<KeyValueDb>().Where(arg => !IsIgnoredSettings(arg.key)).ToList(),
                Filters = PrilatixRepository.GetItems<TableFilter>()
            };
        }
    }
}
