/*
 * Represents a user search result that Eto list controls can show. The display text is the name,
 * with the email in parentheses when one is present.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
    public class SearchItem : Eto.Forms.IListItem
    {
        [JsonIgnore, SQLite.Ignore]
        public string Text { get { 
                    // A null or empty email yields just the name; otherwise name "A" and email "b"
                    // give "A (b)".
                    if(String.IsNullOrEmpty(email)) return name;
                    return name + " (" + email + ")";
                }
                        set { } }
        /// <summary>
        /// id is a nullable int and a null id turns into an empty Key string, so every item without
        /// an id shares that key.
        /// </summary>
        [JsonIgnore, SQLite.Ignore]
        public string Key { get => id.ToString(); }

        public string userSource { get; set; }
        public int? id { get; set; }
        public string id_external { get; set; }
        public string user { get; set; }
        public string nick { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string mobil { get; set; }
        public string phone { get; set; }
        public string type { get; set; }
        public string type_alias { get; set; }
        public string status { get; set; }
        public string company_customer { get; set; }
        public string parent_company_customer { get; set; }
        public object vip_service { get; set; }
        public string timestamp_check { get; set; }
        public bool? is_customer { get; set; }
        public bool? is_operator { get; set; }
        public bool? is_solver { get; set; }
        public List<object> user_settings { get; set; }
        public object silver_license_id { get; set; }
    }
}
