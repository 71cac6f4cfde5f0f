using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// Translation of the interface texts. The texts come with the sync as Locales rows, one
    /// column per language; before there are any (on the login screen) the built-in texts of
    /// Locales.GetStaticRes are used. The language is kept in the preferences under "language".
    /// Codes: "sk", "cz", "en", "hu", "pl", "de", "ru".
    /// </summary>
    public static class Language
    {
        private static string current;
        private static DateTime storedAt;

        /// <summary>
        /// Text keys that code refers to by name.
        /// </summary>
        public static class Key
        {
            public const string cdesk_default_noe = "cdesk_default_noe";
            public const string cdesk_default_perm_denied = "cdesk_default_perm_denied";
            public const string cdesk_fill_link_to = "cdesk_fill_link_to";
            public const string cdesk_task_lbl = "cdesk_task_lbl";
            public const string task_new_task = "task_new_task";
        }

        /// <summary>
        /// The current language; without a stored one, the system language when it is one of the
        /// supported ones, else English. The stored one is read again once the settings file has
        /// changed, so a language chosen in another process of the client takes effect here too.
        /// </summary>
        public static string Get()
        {
            var written = SettingsWritten();
            if (string.IsNullOrEmpty(current) || written != storedAt)
            {
                storedAt = written;
                string stored = null;
                try
                {
                    stored = Preferences.GetString("cdesk", "language");
                }
                catch
                {
                }

                current = string.IsNullOrEmpty(stored) ? SystemLanguage() : stored;
            }
            return current;
        }

        public static void Set(string lang)
        {
            if (string.IsNullOrEmpty(lang))
            {
                return;
            }
            current = lang;
            Preferences.SetString("cdesk", "language", lang);
        }

        private static DateTime SettingsWritten()
        {
            try
            {
                return File.GetLastWriteTimeUtc(Preferences.FilePath);
            }
            catch
            {
                return storedAt;
            }
        }

        private static string SystemLanguage()
        {
            var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            if (code == "cs")
            {
                code = "cz";
            }
            switch (code)
            {
                case "sk":
                case "cz":
                case "hu":
                case "pl":
                case "de":
                case "ru":
                    return code;
                default:
                    return "en";
            }
        }

        /// <summary>
        /// The text of key in the current language, then in English, then the row's base text;
        /// a key with no row gives the built-in text, or the key itself.
        /// </summary>
        public static string Translate(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return key;
            }

            var lang = Get();
            Dictionary<string, Locales> translations = null;
            try
            {
                translations = PrilatixApp.Config?.Translations;
            }
            catch
            {
            }

            if (translations != null && translations.TryGetValue(key, out var locale) && locale != null)
            {
                var text = TextOf(locale, lang);
                if (string.IsNullOrEmpty(text))
                {
                    text = locale.en_text;
                }
                if (string.IsNullOrEmpty(text))
                {
                    text = locale.string_text;
                }
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }
            return Locales.GetStaticRes(key, lang);
        }

        private static string TextOf(Locales locale, string lang)
        {
            switch (lang)
            {
                case "sk":
                    return locale.sk_text;
                case "cz":
                    return locale.cz_text;
                case "hu":
                    return locale.hu_text;
                case "pl":
                    return locale.pl_text;
                case "de":
                    return locale.de_text;
                case "ru":
                    return locale.ru_text;
                default:
                    return locale.en_text;
            }
        }

        /// <summary>
        /// The language the server uses for new records; the current language when the server
        /// names none.
        /// </summary>
        public static string GetServerDefaultLang
        {
            get
            {
                var id = PrilatixApp.Config?.GlobalSettings?.system?.language?.languageDefault ?? 0;
                var code = id > 0 ? CodeOf(id) : null;
                return string.IsNullOrEmpty(code) ? Get() : code;
            }
        }

        /// <summary>
        /// The languages enabled on the server, in the server's order, as code and name. Without
        /// that setting, the languages of the client.
        /// </summary>
        public static List<InovaObject> GetEnabledLanguages
        {
            get
            {
                var settings = PrilatixApp.Config?.GlobalSettings?.system?.language;
                var result = new List<InovaObject>();
                if (settings?.languagesEnabled != null && settings.languagesEnabled.Count > 0)
                {
                    IEnumerable<int> ids = settings.languagesEnabled;
                    if (settings.languagesSorting != null && settings.languagesSorting.Count > 0)
                    {
                        ids = settings.languagesSorting.Where(arg => settings.languagesEnabled.Contains(arg))
                            .Concat(settings.languagesEnabled.Where(arg => !settings.languagesSorting.Contains(arg)));
                    }
                    foreach (var id in ids)
                    {
                        var row = PrilatixRepository.GetItem<Enums>(id);
                        if (row != null && !string.IsNullOrEmpty(row.char_code))
                        {
                            result.Add(new InovaObject { id = row.char_code.ToLowerInvariant(), value = row.Lang });
                        }
                    }
                }

                if (result.Count == 0)
                {
                    result.Add(new InovaObject { id = "sk", value = "Slovenčina" });
                    result.Add(new InovaObject { id = "en", value = "English" });
                    result.Add(new InovaObject { id = "cz", value = "Čeština" });
                    result.Add(new InovaObject { id = "pl", value = "Polskie" });
                    result.Add(new InovaObject { id = "de", value = "Deutsch" });
                }
                return result;
            }
        }

        private static string CodeOf(int id)
        {
            try
            {
                return PrilatixRepository.GetItem<Enums>(id)?.char_code?.ToLowerInvariant();
            }
            catch
            {
                return null;
            }
        }
    }
}
