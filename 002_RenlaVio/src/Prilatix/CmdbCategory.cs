/*
 * Describes a CMDB category row kept in the local SQLite database under its integer id, and maps
 * the category code to the code used for API calls.
 */
using SQLite;

namespace Prilatix
{
    public class CmdbCategory : IDatabaseObject
    {
        public string code { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public int max_allowed { get; set; }
        public string name { get; set; }
        public int rights { get; set; }

        /// <summary>
        /// Returns the code unchanged for the nine listed codes. Any other code, including null,
        /// falls to the default and gives "general"; for example "printer" becomes "general".
        /// </summary>
        public string GetApiCode()
        {
            switch (code)
            {
                case "branch": return code;
                case "contact": return code;
                case "customer": return code;
                case "device": return code;
                case "person": return code;
                case "place": return code;
                case "service": return code;
                case "supply": return code;
                case "it-monitoring": return code;
                default:
                    return "general";
            }
        }
    }
}
