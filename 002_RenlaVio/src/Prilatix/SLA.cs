/*
 * Holds one SLA definition row plus integer code constants grouped by prefix; holidays and
 * operating_hours are kept as plain strings with no parsing in this class.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ValroRo;
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
    public class SLA : IDatabaseObject
    {
        public const int USE_DEFAULT = 0;
        public const int USE_BASE = 1;
        public const int USE_CUSTOM = 2;
        /// <summary>
        /// Days count from Monday as 0 to Sunday as 6, unlike System.DayOfWeek where Sunday is 0,
        /// so (int)DayOfWeek.Monday is 1, which here means DAY_TUESDAY.
        /// </summary>
        public const int DAY_MONDAY = 0;
        public const int DAY_TUESDAY = 1;
        public const int DAY_WEDNESDAY = 2;
        public const int DAY_THURSDAY = 3;
        public const int DAY_FRIDAY = 4;
        public const int DAY_SATURDAY = 5;
        public const int DAY_SUNDAY = 6;
        /// <summary>
        /// TYPE codes are not ordered by unit size: TYPE_MINUTE is 5, after TYPE_DAY at 2.
        /// </summary>
        public const int TYPE_HOUR = 1;
        public const int TYPE_DAY = 2;
        public const int TYPE_NBD = 3;
        public const int TYPE_WNBD = 4;
        public const int TYPE_MINUTE = 5;
        public const int UPDATE_ALL = 1;
        public const int UPDATE_T = 2;
        public const int UPDATE_TM = 3;
        public const int UPDATE_M = 4;
        public int company_id { get; set; }
        public bool default_sla { get; set; }
        public bool holiday_custom { get; set; }
        public bool holiday_default { get; set; }
        public string holidays { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public string name { get; set; }
        public string note { get; set; }
        public bool operating_hour_default { get; set; }
        public string operating_hours { get; set; }
        public int parent_id { get; set; }
        public bool priority_default { get; set; }
        public int rights { get; set; }
    }
}
