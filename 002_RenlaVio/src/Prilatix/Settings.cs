using System.Collections.Generic;

namespace Prilatix
{
    /// <summary>
    /// The personal settings of a user that travel between machines: stored settings, key/value
    /// options and saved table filters.
    /// </summary>
    public class Settings
    {
        public List<DbSetting> DbSettings { get; set; } = new List<DbSetting>();
        public List<KeyValueDb> KeyValues { get; set; } = new List<KeyValueDb>();
        public List<TableFilter> Filters { get; set; } = new List<TableFilter>();
    }
}
