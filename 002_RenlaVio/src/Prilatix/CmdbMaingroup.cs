/*
 * Maps the CmdbMaingroup SQLite table and offers three static readers that return only rows that
 * are not soft-deleted. Each sends raw SQL through PrilatixRepository.Query, so it gets that
 * method's retry on transient SQLite errors and its logging and rethrow of other failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace Prilatix
{
    public class CmdbMaingroup : IDatabaseObject
    {
        public bool active { get; set; }
        public int branch_relation { get; set; }
        public int category_id { get; set; }
        public DateTime deleted_at { get; set; }
        public string description { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public string name { get; set; }
        public int owner_relation { get; set; }
        public int place_relation { get; set; }
        public int rights { get; set; }
        public string seeded { get; set; }
        public string settings { get; set; }
        public string slug { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }

        public const string SLUG_BRANCH = "branch";
        public const string SLUG_IT_MONITORING = "it-monitoring";
        public const string SLUG_PLACE = "place";
        public const string SLUG_PM_PRINTER = "pm-printer";
        public const string SLUG_PM_TONER = "pm-toner";

        public const int RELATION_DISABLED = 1;
        public const int RELATION_OPTIONAL = 2;
        public const int RELATION_REQUIRED = 3;

        public static List<CmdbMaingroup> GetMaingroups()
        {
            // A row counts as live while deleted_at still holds the default DateTime value,
            // meaning no deletion time was ever stored. Applying datetime() to both sides compares
            // the stored text as a normalized timestamp.
            return PrilatixRepository
                .Query<CmdbMaingroup>
                (
                    @"SELECT * From CmdbMaingroup
                    WHERE datetime(CmdbMaingroup.deleted_at) = datetime('0001-01-01 00:00:00')"
                );
        }

        public static List<CmdbMaingroup> GetMaingroups(List<int> ids)
        {
            // The ids are joined straight into the IN list, so [2, 5] gives "id IN (2,5)". An
            // empty list gives "id IN ()", which SQLite evaluates as matching no row.
            return PrilatixRepository
                .Query<CmdbMaingroup>
                (
                    @"SELECT * From CmdbMaingroup
                    WHERE datetime(CmdbMaingroup.deleted_at) = datetime('0001-01-01 00:00:00') AND id IN (" + String.Join(",", ids) + ")"
                );
        }

        public static List<CmdbMaingroup> GetPlaceMaingroups()
        {
            // Adds a fixed category_id of 4 to the same live-row filter.
            return PrilatixRepository
                .Query<CmdbMaingroup>
                (
                    @"SELECT * From CmdbMaingroup
                    WHERE datetime(CmdbMaingroup.deleted_at) = datetime('0001-01-01 00:00:00') AND category_id = " + 4
                );
        }
    }
}
