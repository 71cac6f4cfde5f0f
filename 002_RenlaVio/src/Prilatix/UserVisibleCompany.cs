/*
 * Stores one user-company link as a SQLite row keyed by id, with assignment, rights and
 * discussion-receiver values.
 */
using SQLite;

namespace Prilatix
{
    public class UserVisibleCompany: IDatabaseObject
    {
        public int assigned { get; set; }
        public int company_id { get; set; }
        public bool discussion_receiver { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public int rights { get; set; }
        public int user_id { get; set; }

    }
}
