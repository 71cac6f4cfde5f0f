/*
 * Stores a titled, colored filter entry per section number in the local SQLite database. It keeps
 * its query, joins and serialized form as strings, plus a selected flag.
 */
using Prilatix;
using SQLite;

namespace Prilatix
{
    public class SectionFilter : IDatabaseObject
    {
        public string color { get; set; }
        public string fontColor { get; set; }
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string joins { get; set; }
        public string query { get; set; }
        public int section { get; set; }
        public bool selected { get; set; }
        public string serializedFilter { get; set; }
        public string title { get; set; }
    }
}
