using System;
using System.Collections.Generic;
using System.Text;

namespace Prilatix
{
    /// <summary>
    /// The last steps of the user interface (clicks, edits, property changes), kept in memory so
    /// that an error report can tell what led to it. They are handed out only while the log
    /// history setting (23003) is on.
    /// </summary>
    public static class LogHistory
    {
        private const int MaxEntries = 200;
        private static readonly Queue<string> entries = new Queue<string>();
        private static readonly object sync = new object();

        public static void Add(string text)
        {
            lock (sync)
            {
                entries.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
                while (entries.Count > MaxEntries)
                {
                    entries.Dequeue();
                }
            }
        }

        public static void AddClicked(string handler, string text, string details)
        {
            Add("Clicked " + handler + " \"" + text + "\" " + details);
        }

        public static void AddCellRootView(string text, object root)
        {
            Add(text + " (" + root?.GetType().Name + ")");
        }

        public static void AddPropertyChange(string propertyName, object sender)
        {
            Add("PropertyChanged " + sender?.GetType().Name + "." + propertyName);
        }

        public static string GetLogsAsString()
        {
            var setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.SettingsLogHistory);
            if (setting == null || setting.value != "true")
            {
                return "";
            }

            var builder = new StringBuilder();
            lock (sync)
            {
                foreach (var entry in entries)
                {
                    builder.AppendLine(entry);
                }
            }
            return builder.ToString();
        }
    }
}
