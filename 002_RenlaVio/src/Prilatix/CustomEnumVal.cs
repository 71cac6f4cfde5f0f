/*
 * SQLite-mapped row with an id primary key, an enum_id grouping number, a name, an in-use flag and
 * a rights value.
 */
using SQLite;

namespace Prilatix
{
    public class CustomEnumVal : IDatabaseObject
    {
        public int enum_id { get; set; }

        [PrimaryKey]
        public int id { get; set; }               // Primary key

        public bool in_use { get; set; }

        public string name { get; set; }

        public int rights { get; set; }
    }
}
