/*
 * Shapes device data for display and JSON. DeviceObject adds list-display members, quantity fields
 * and a nested supplies list to CmdbCi. The BaseDevices subclasses wrap device and supply lists
 * for a request, a contract or a bare id. Each subclass takes a check timestamp in its constructor
 * and leaves it out of JSON when it is unset.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite;
using System;
using System.Collections.Generic;

namespace Prilatix
{
    public class DeviceObject : CmdbCi, Eto.Forms.IListItem
    {
        /// <summary>
        /// Shows the inherited name in Eto list controls; the empty setter ignores any value
        /// assigned to Text.
        /// </summary>
        [JsonIgnore]
        [SQLite.Ignore]
        public string Text { get { return name; } set { } }

        [JsonIgnore]
        [SQLite.Ignore]
        public string Key { get => id.ToString(); }

        public bool IsGroup { get; set; }
        public string maingroup_name { get; set; }
        public int category_id { get; set; }
        public int amount { get; set; }
        public object amount_return { get; set; }
        public object amount_return_invalid { get; set; }
        public bool deleted { get; set; }

        public List<DeviceObject> supplies { get; set; }
    }
    public abstract class BaseDevices
    {
        public List<DeviceObject> devices { get; set; }
        public List<DeviceObject> supplies { get; set; }

        /// <summary>
        /// Json.NET calls this method by naming convention. A default DateTime has Year 1, so a
        /// timestamp that was never assigned is not written.
        /// </summary>
        public bool ShouldSerializetimestamp_check()
        {
            return timestamp_check.Year != 1;
        }
    public System.DateTime timestamp_check;
    }
    public class RequestDevices : BaseDevices
    { 
        public RequestDevices(DateTime dt)
        {
            timestamp_check = dt;
        }
        public int id_req { get; set; }
    }
    public class ContractDevices : BaseDevices
    {
        public ContractDevices(DateTime dt)
        {
            timestamp_check = dt;
        }
        public int id_rc { get; set; }
    }
    public class IdDevices : BaseDevices
    {
        public IdDevices(DateTime dt)
        {
            timestamp_check = dt;
        }
        public int id { get; set; }
    }
}
