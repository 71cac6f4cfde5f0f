/*
 * Represents a CMDB type that is read from JSON and cached in SQLite, with static helpers that
 * fetch a type's template from the REST API and query stored types. List members stay out of the
 * table: properties is not stored at all, and used_ci_statuses is persisted through a JSON string
 * column. GetTemplate goes to the server through Connection.Client, while GetTypes reads only
 * PrilatixRepository, so types must already be stored locally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using ValroRo;
using Newtonsoft.Json;
using RestSharp;
using SQLite;

namespace Prilatix
{
    public class CmdbType : IDatabaseObject
    {
        public int ci_statuses { get; set; }
        public DateTime deleted_at { get; set; }
        public string description { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public int maingroup_id { get; set; }
        public int module_id { get; set; }
        public string name { get; set; }
        public bool name_generate { get; set; }
        public string name_settings { get; set; }
        /// <summary>
        /// Ignored by SQLite, so rows loaded through GetTypes have this null.
        /// </summary>
        [Ignore]
        public List<CustomProperty> properties { get; set; }
        public int rights { get; set; }
        public string seeded { get; set; }
        public int service_type_id { get; set; }
        public string slug { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }

        /// <summary>
        /// Each get deserializes a fresh list from used_ci_statuses_blob, so changes to the
        /// returned list are lost unless it is assigned back; an empty or null blob gives an empty
        /// list, while assigning null stores "null", which reads back as null.
        /// </summary>
        [Ignore]
        public List<int> used_ci_statuses
        {
            get
            {
                if (string.IsNullOrEmpty(used_ci_statuses_blob))
                    return new List<int>();
                return JsonConvert.DeserializeObject<List<int>>(used_ci_statuses_blob);
            }
            set
            {
                used_ci_statuses_blob = JsonConvert.SerializeObject(value);
            }
        }
        /// <summary>
        /// The column that actually holds the statuses; hidden from JSON so API payloads carry the
        /// list form instead.
        /// </summary>
        [JsonIgnore]
        public string used_ci_statuses_blob { get; set; }
        public class TemplateStructure
        {
            public Config config { get; set; }


            public class Config
            {

                public Enabled branch { get; set; }
                public int ci_statuses { get; set; }
                public Enabled key_user_relation { get; set; }
                public int name_generate { get; set; }
                public Enabled owner_relation { get; set; }
                public Enabled place { get; set; }
                public Enabled service_owner_relation { get; set; }
                public Enabled technical_owner_relation { get; set; }

                public class Enabled
                {
                    [JsonProperty("readonly")]
                    public bool _readonly { get; set; }
                    public bool enabled { get; set; }
                    public bool required { get; set; }
                }
            }
        }

        public static TemplateStructure GetTemplate(int id)
        {
            var req = new RestRequest($"api/cmdb/type/{id}/template", Method.GET);
            var response = Connection.Client.Execute(req);
            // Null JSON values are skipped so defaults stay, Replace rebuilds nested objects
            // instead of merging into them, and each deserialization error is logged with the
            // request resource and the raw response.
            return JsonConvert.DeserializeObject<TemplateStructure>(response.Content, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                Converters = { new ApiPortal.SafeDateTimeConvertor() },
                Error = (sender, e) =>
                {
                    PrilatixLogger.LogHttp(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, e.ErrorContext.Error, response, req.Resource);
                },
            }); ;
        }

        /// <summary>
        /// Returns types whose deleted_at equals the default DateTime and whose main group matches;
        /// because the query also requires a non-zero maingroup_id, passing 0 yields an empty list.
        /// </summary>
        public static List<CmdbType> GetTypes(int maingroupId)
        {
            var res = PrilatixRepository.Query<CmdbType>("SELECT * From CmdbType WHERE datetime(CmdbType.deleted_at) = datetime('0001-01-01 00:00:00') AND maingroup_id = ? AND (maingroup_id != 0 AND maingroup_id is not null)", maingroupId);


            return res;
        }
        /// <summary>
        /// Same filter without the group match: every type with a non-zero main group and default
        /// deleted_at.
        /// </summary>
        public static List<CmdbType> GetTypes()
        {
            var res = PrilatixRepository.Query<CmdbType>("SELECT * From CmdbType WHERE datetime(CmdbType.deleted_at) = datetime('0001-01-01 00:00:00') AND (maingroup_id != 0 AND maingroup_id is not null) ");

            return res;
        }
    }
    
}
