/*
 * Counts how often each menu code is used, stored in SQLite keyed by code, and returns the three
 * most used codes from a given set.
 */
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public class MenuItemCounter : IDatabaseObject
    {
        [SQLite.PrimaryKey]
        public string code { get; set; }
        [SQLite.NotNull]
        public int count { get; set; }
        public int id { get; set; }

        public static List<MenuItemCounter> Get3Top(List<string> ids)
        {
            // One placeholder per code, e.g. three codes give "?, ?, ?", with the codes passed as
            // the matching parameters.
            string placeholders = string.Join(", ", ids.Select(arg => "?"));
            return PrilatixRepository.Query<MenuItemCounter>("SELECT * FROM MenuItemCounter WHERE code IN ( " + placeholders + " ) ORDER BY count DESC LIMIT 3 ", ids.Cast<object>().ToArray());
        }
        public static void Update(string code)
        {
            MenuItemCounter mic = null;
            try
            {
                // Indexing [0] throws when no row matches; the catch leaves mic null so a new
                // counter is made.
                mic = PrilatixRepository.Query<MenuItemCounter>("SELECT * FROM MenuItemCounter WHERE code = ? ", new object[] {code})[0];
            }
            catch
            {
                // do nothing;
            }
            if (mic == null)
            {
                //create new one
                mic = new MenuItemCounter()
                {
                    code = code,
                    count = 0
                };
            }

            // A first use therefore stores count 1.
            mic.count++;

            PrilatixRepository.SaveItem<MenuItemCounter>(mic, false, true);
        }
    }
}
