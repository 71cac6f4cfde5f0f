using System;
using System.Linq;
using SQLite;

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
            CreateTables();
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
