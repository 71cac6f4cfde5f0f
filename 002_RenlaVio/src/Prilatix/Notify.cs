/*
 * Models notification recipients grouped into three channel sections (customer, email, technote),
 * each split into auto, deleted and manual item lists. NotifyList holds the same three sections as
 * flat item lists. Each item carries a delivery type matched against the integer constants and a
 * display string built from that type and notify. An id that is unset is dropped from JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Prilatix
{
    public class Notify
    {
        public Section customer { get; set; }
        public Section email { get; set; }
        public Section technote { get; set; }

        public class Section
        {
            public List<Item> auto { get; set; }
            public List<Item> deleted { get; set; }
            public List<Item> manual { get; set; }
        }

        /// <summary>
        /// Delivery type codes that NotifyType compares against Item.type.
        /// </summary>
        public const int EMAIL = 0;
        public const int SMS = 1;
        public const int DESKTOP = 2;
        public const int MOBILE = 3;
        public const int IN_APP = 4;

        public class Item
        {
            public List<Code> add { get; set; }
            public int? id { get; set; }
            public bool is_group { get; set; }
            public bool locked { get; set; }
            public bool blocked { get; set; }
            public object name { get; set; }
            public string notify { get; set; }
            public List<Code> remove { get; set; }
            public int type { get; set; }
            public string user_src { get; set; }
            public string user_type { get; set; }


            [JsonIgnore]
            public string Reason
            {
                get
                {
                    return "test";
                }
            }
            [JsonIgnore]
            public string NotifyType
            {
                get
                {
                    // EMAIL wraps the notify text in parentheses, so notify "x" gives "EMAIL (x)".
                    // SMS appends it after a space as "SMS x". PUSH, DESKTOP and IN-APP ignore
                    // notify.
                    switch (this.type)
                    {
                        case EMAIL:
                            return "EMAIL (" + this.notify + ")";
                        case SMS:
                            return "SMS " + this.notify;
                        case MOBILE:
                            return "PUSH";
                        case DESKTOP:
                            return "DESKTOP";
                        case IN_APP:
                            return "IN-APP";
                        default:
                            return "test";
                    }
                }
            }
            /// <summary>
            /// A null id compares false, so both null and non-positive ids are left out of the
            /// JSON.
            /// </summary>
            public bool ShouldSerializeid()
            {
                return this.id > 0;
            }

            public class Code
            {
                public int code { get; set; }
            }
        }
    }
    public class NotifyList
    {
        public List<Notify.Item> customer { get; set; }
        public List<Notify.Item> email { get; set; }
        public List<Notify.Item> technote { get; set; }
    }
}
