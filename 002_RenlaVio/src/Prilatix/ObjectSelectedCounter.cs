/*
 * Counts how often each record of each table is selected, one row per ref_table and ref_id pair.
 */
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace Prilatix
{
    // Zapíše se hodnota pokaždé, když se vybere reference = objekt z List, např. User

    public class ObjectSelectedCounter : IDatabaseObject
    {
        [NotNull]
        public int count { get; set; }

        // Primary key
        [PrimaryKey]
        public int id { get; set; }

        // Id daného záznamu (text, company...)
        [NotNull]
        public int ref_id { get; set; }

        // Název tabulky (class/db)
        public string ref_table { get; set; }

        /// <summary>
        /// Returns up to limit ref_id values for the table, most-selected first; limit is appended
        /// into the SQL text.
        /// </summary>
        public static List<int> GetTop(string table, int limit)
        {
            return PrilatixRepository.Query<ObjectSelectedCounter>("SELECT * FROM ObjectSelectedCounter WHERE ref_table = ? ORDER BY count DESC LIMIT " + limit, table).Select(arg => arg.ref_id).ToList();
        }

        public static void Update(string table, int ref_id)
        {
            ObjectSelectedCounter objobct = null;
            try
            {
                // Indexing [0] throws when no row matches; the catch leaves objobct null, so a new
                // counter is made.
                objobct = PrilatixRepository.Query<ObjectSelectedCounter>("SELECT * FROM ObjectSelectedCounter WHERE ref_table = ? and ref_id = ? ", table, ref_id)[0];
            }
            catch
            {

            }
            if (objobct == null)
            {
                objobct = new ObjectSelectedCounter
                {
                    ref_table = table,
                    count = 0,
                    ref_id = ref_id
                };
            }
            // A new counter starts at 0, so the first selection stores count 1 and each later one
            // adds 1 to the saved row.
            objobct.count++;
            PrilatixRepository.SaveItem(objobct, false, true);
        }
    }
}
