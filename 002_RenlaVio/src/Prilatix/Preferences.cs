/*
 * Keeps key/value settings in a settings file through Plugin.Settings.CrossSettings, and mirrors
 * three keys (fontSize, default_section, fontFamily) into PrilatixRepository DbSetting rows with
 * fixed ids. For those three keys, reads prefer the repository row and fall back to the file, and
 * writes go to both stores. Every access recomputes FilePath, so the settings location follows the
 * current platform and PrilatixApp.AppDataPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenlaVio;
using Prilatix;

namespace Prilatix
{
    public static class Preferences
    {
        /// <summary>
        /// Settings file path: on Mac it sits beside the application's base directory; otherwise it
        /// is under a "PRILATIX Desktop client" folder inside PrilatixApp.AppDataPath.
        /// </summary>
        public static string FilePath
        {
            get
            {
                if (PrilatixApplication.PrilatixInstance != null && PrilatixApplication.PrilatixInstance.GetPlatform == Platform.Mac)
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings");
                // Fills the shared PrilatixApp.AppDataPath with the user's ApplicationData folder
                // when it is null or empty, so later readers see the same value.
                if (String.IsNullOrEmpty(PrilatixApp.AppDataPath))
                {
                    PrilatixApp.AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
                return Path.Combine(Path.Combine(PrilatixApp.AppDataPath!, "PRILATIX Desktop client"), "settings");
            }
        }

        public static string GetString(string section, string key)
        {
            // Missing keys come back as "", which is what the fallback branches below would copy
            // into the repository.
            String value = Plugin.Settings.CrossSettings.Current.GetValueOrDefault(key, "", FilePath);
      
            // If a mirrored key has no repository row yet, SetString seeds one from the file
            // value, and the file value is returned.
            switch(key)
            {
                case "fontSize":
                   var item3 = PrilatixRepository.GetItem<DbSetting>(23002);
                    if (item3 != null)
                        return item3.value;
                    else
                        SetString(section, key, value);
                    break;
                case "default_section":
                    var item2 = PrilatixRepository.GetItem<DbSetting>(23001);
                    if (item2 != null)
                        return item2.value;
                    else
                        SetString(section, key, value);
                    break;
                case "fontFamily":
                    var item = PrilatixRepository.GetItem<DbSetting>(23000);
                    if (item != null)
                        return item.value;
                    else
                        SetString(section, key, value);
                    break;
            }
            return value;
        }

        public static bool GetBoolean(string section, string key)
        {
            // Returns false when the key is absent from the file.
            return Plugin.Settings.CrossSettings.Current.GetValueOrDefault(key, false, Preferences.FilePath);
        }

        public static void SetBoolean(string section, string key, bool value)
        {
            Plugin.Settings.CrossSettings.Current.AddOrUpdateValue(key, value, Preferences.FilePath);
        }

        public static void SetString(string section, string key, string value)
        {
            switch (key)
            {
                case "fontSize":
                    PrilatixRepository.SaveItem<DbSetting>(new DbSetting { id = 23002, value = value },false,true);
                    break;
                case "default_section":
                    PrilatixRepository.SaveItem<DbSetting>(new DbSetting { id = 23001, value = value },false,true);
                    break;
                case "fontFamily":
                    PrilatixRepository.SaveItem<DbSetting>(new DbSetting { id = 23000, value = value },false,true);
                    break;
            }           
            // Runs for every key, after any repository save.
            Plugin.Settings.CrossSettings.Current.AddOrUpdateValue<string>(key, value, Preferences.FilePath);
        }
    }
}
