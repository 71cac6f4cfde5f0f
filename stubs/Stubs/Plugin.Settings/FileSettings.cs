// Stands in for the desktop settings store of Xam.Plugins.Settings (Plugin.Settings): values are
// kept as text in JSON files, so they survive a restart. A rooted fileName is the path of its
// store file; a relative one, or none, names a file in the user's application data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
    public class FileSettings : ISettings
    {
        const string DefaultName = "settings.json";
        const string IndexName = "stores.json";

        static readonly object sync = new object();

        static string Folder
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Plugin.Settings");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        static string StorePath(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return Path.Combine(Folder, DefaultName);
            if (Path.IsPathRooted(fileName))
                return fileName;
            return Path.Combine(Folder, fileName);
        }

        static Dictionary<string, string> Read(string path)
        {
            if (!File.Exists(path))
                return new Dictionary<string, string>();
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
            }
            catch (JsonException)
            {
                return new Dictionary<string, string>();
            }
        }

        static void Write(string path, Dictionary<string, string> values)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, true);
        }

        /// <summary>
        /// Remembers every store file written, so that Clear without a name can empty them all.
        /// </summary>
        static void Register(string path)
        {
            string indexPath = Path.Combine(Folder, IndexName);
            var index = Read(indexPath);
            string full = Path.GetFullPath(path);
            if (!index.ContainsKey(full))
            {
                index[full] = "";
                Write(indexPath, index);
            }
        }

        public T GetValueOrDefault<T>(string key, T defaultValue, string fileName = null)
        {
            lock (sync)
            {
                if (!Read(StorePath(fileName)).TryGetValue(key, out string text) || text == null)
                    return defaultValue;
                try
                {
                    Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                    if (type == typeof(string))
                        return (T)(object)text;
                    if (type == typeof(Guid))
                        return (T)(object)Guid.Parse(text);
                    if (type == typeof(DateTime))
                        return (T)(object)DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    // Any type that Convert.ChangeType handles is read here; the plugin supports
                    // only a fixed list of types and throws ArgumentException for the others.
                    return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    return defaultValue;
                }
            }
        }

        public bool AddOrUpdateValue<T>(string key, T value, string fileName = null)
        {
            lock (sync)
            {
                string path = StorePath(fileName);
                var values = Read(path);
                // A value of any type is stored as text here, where the plugin throws
                // ArgumentException for types outside its list.
                string text = value is DateTime date ? date.ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                if (values.TryGetValue(key, out string old) && old == text)
                    return false;
                values[key] = text;
                Write(path, values);
                Register(path);
                return true;
            }
        }

        /// <summary>
        /// With a name, empties that store; without one, empties the default store and every
        /// store written before.
        /// </summary>
        public void Clear(string fileName = null)
        {
            lock (sync)
            {
                if (!string.IsNullOrEmpty(fileName))
                {
                    Write(StorePath(fileName), new Dictionary<string, string>());
                    return;
                }

                // The plugin's Clear without a name empties only the default store; here every
                // store recorded in the index is emptied as well.
                string indexPath = Path.Combine(Folder, IndexName);
                foreach (var path in Read(indexPath).Keys)
                {
                    if (File.Exists(path))
                        Write(path, new Dictionary<string, string>());
                }
                Write(StorePath(null), new Dictionary<string, string>());
            }
        }
    }
}
