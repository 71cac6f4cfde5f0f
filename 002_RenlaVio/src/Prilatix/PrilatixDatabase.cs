using System;
using System.Linq;
using System.Text.RegularExpressions;
using SQLite;
using SQLitePCL;

namespace Prilatix
{
    /// <summary>
    /// The local cache: one SQLite file per server and user. Every record class
    /// (IDatabaseObject) gets its table, created or extended when the file is opened. Dates are
    /// kept as text ("yyyy-MM-dd HH:mm:ss"), so SQL can compare them with datetime().
    /// </summary>
    public class PrilatixDatabase : SQLiteConnection
    {
        public PrilatixDatabase(string path)
            : base(new SQLiteConnectionString(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, false, dateTimeStringFormat: "yyyy-MM-dd HH:mm:ss"))
        {
            BusyTimeout = TimeSpan.FromSeconds(PrilatixRepository.Timeout);
            raw.sqlite3_create_function(Handle, "match", 2, raw.SQLITE_UTF8 | raw.SQLITE_DETERMINISTIC, null, Match);
            CreateTables();
        }

        /// <summary>
        /// "column MATCH '%text%'" calls match('%text%', column): the pattern is read as in LIKE,
        /// '%' standing for any text, and both sides are compared without case and diacritics, as
        /// the searches lower the typed text and strip its accents. NULL on either side gives NULL.
        /// </summary>
        private static void Match(sqlite3_context ctx, object userData, sqlite3_value[] args)
        {
            var pattern = raw.sqlite3_value_text(args[0]).utf8_to_string();
            var value = raw.sqlite3_value_text(args[1]).utf8_to_string();
            if (pattern == null || value == null)
            {
                raw.sqlite3_result_null(ctx);
                return;
            }
            pattern = "^" + Regex.Escape(StringUtils.RemoveDiacritics(pattern.ToLowerInvariant())).Replace("%", ".*") + "$";
            raw.sqlite3_result_int(ctx, Regex.IsMatch(StringUtils.RemoveDiacritics(value.ToLowerInvariant()), pattern, RegexOptions.Singleline) ? 1 : 0);
        }

        private void CreateTables()
        {
            var types = typeof(PrilatixDatabase).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition
                            && typeof(IDatabaseObject).IsAssignableFrom(t)
                            && t.GetConstructor(Type.EmptyTypes) != null);
            foreach (var type in types)
            {
                try
                {
                    CreateTable(type);
                }
                catch (Exception e)
                {
                    PrilatixLogger.LogErrorToFile(nameof(PrilatixDatabase) + ": table " + type.Name + ": " + e.Message);
                }
            }
        }
    }
}
