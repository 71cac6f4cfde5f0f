/*
 * Menu node deserialized from JSON; subitems nests further nodes of the same type to form a tree.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Unosquare.Labs.EmbedIO;

namespace Prilatix
{
    public class CdeskMenuItem 
    {
        public string ico { get; set; }
        public string id { get; set; }
        /// <summary>
        /// Maps the hyphenated JSON key, which is not a valid C# name.
        /// </summary>
        [JsonProperty(PropertyName = "new-item")]
        public string new_item { get; set; }

        public List<CdeskMenuItem> subitems { get; set; }
        public string title { get; set; }
        public string uri { get; set; }

    }
}
