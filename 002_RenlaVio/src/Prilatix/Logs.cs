/*
 * SQLite-mapped log entry with an auto-increment id, listed by its message; CdeskLogServer pairs a
 * 64-bit time number with text.
 */
using Eto.Forms;
using Newtonsoft.Json;
using SQLite;
using System;

namespace Prilatix
{
    public class PrilatixLog : IDatabaseObject, IListItem
    {
        [JsonIgnore]
        [Ignore]
        public string Text { get => message; set { } }

        [JsonIgnore]
        [Ignore]
        public string Key { get => id.ToString(); }

        [PrimaryKey, AutoIncrement]
        public int id { get; set; }     //Primary key

        public DateTime time { get; set; }

        public string text { get; set; }

        public string message { get; set; }

        public bool http { get; set; }

        public bool server_sync { get; set; }


    }

    public class CdeskLogServer
    {
        public Int64 time { get; set; }

        public string text { get; set; }

    }
}
