/*
 * Stores a user-to-company link in the local SQLite database. id is a plain primary key without
 * AutoIncrement, so the caller supplies it.
 */
using Prilatix;
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
    public class UserCompany : IDatabaseObject
    {
        public string dispatching { get; set; }
        public string chief { get; set; }

        [PrimaryKey]
        public int id { get; set; }
        public int id_company { get; set; }
        public int id_user { get; set; }

        public int number { get; set; }
        public int rights { get; set; }
        public int substitution { get; set; }
    }
}
