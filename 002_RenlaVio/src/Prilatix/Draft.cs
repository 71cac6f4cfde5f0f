/*
 * Locally stored drafts of module records, and the way to turn them back into typed objects. Each
 * Draft row keeps its payload in content as JSON whose item property holds the record's own JSON.
 * DraftItem unwraps that outer layer, and a second deserialization builds the target type T.
 * GetDrafts lists a module's undeleted drafts and marks each result so callers can tell it from a
 * saved record.
 */
using static Prilatix.ApiPortal;
using ValroRo;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;

namespace Prilatix
{
    public class Draft : IDatabaseObject
    {
        public string content { get; set; }

        public DateTime created_at { get; set; }
        public DateTime deleted_at { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public int intervention_required { get; set; }
        public int module_id { get; set; }
        public int record_id { get; set; }
        public int rights { get; set; }
        public int target_id { get; set; }
        public DateTime updated_at { get; set; }
        public int user_id { get; set; }



        /// <summary>
        /// Fetches the row by id and deserializes both layers. Null JSON values leave T's defaults
        /// in place, collections are replaced rather than merged, and dates go through
        /// SafeDateTimeConvertor.
        /// </summary>
        public static T GetDraft<T>(int id) where T : class, IOfflineObject, IDatabaseObject, new()
        {
            var draft = PrilatixRepository.GetItem<Draft>(id);
            var item = Newtonsoft.Json.JsonConvert.DeserializeObject<DraftItem>(draft.content);


            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(item.item, new JsonSerializerSettings {
                NullValueHandling = NullValueHandling.Ignore,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                Converters = {
                        new SafeDateTimeConvertor()
                    },
                Error = delegate (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs e)
                {

                }
            });
        }


        public static List<T> GetDrafts<T>(int module_id) where T : class, IOfflineObject, IDatabaseObject, new()
        {
            // A deleted_at left at DateTime's default (year 1) marks a draft that has not been
            // deleted.
            var drafts = PrilatixRepository.Query<Draft>("SELECT * FROM Draft WHERE  module_id = ? AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') ", module_id);

            List<T> result = new List<T>();

            foreach(var d in drafts)
            {
                // A draft whose JSON cannot be read is skipped, so one bad row does not hide the
                // rest.
                try
                {
                    var item = Newtonsoft.Json.JsonConvert.DeserializeObject<DraftItem>(d.content);
                    T draft = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(item.item, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        ObjectCreationHandling = ObjectCreationHandling.Replace,
                        Converters = {
                        new SafeDateTimeConvertor()
                    },
                        Error = delegate (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs e)
                        {

                        }
                    });
                    // draft_id keeps the row id while id is negated, so draft 7 comes back with id
                    // -7 and draft_id 7.
                    draft.draft_id = d.id;
                    draft.id = -1 * d.id;
                    result.Add(draft);
                }
                catch (Exception)
                {

                }

            }
            return result;
        }
    }


    public class DraftItem
    {
        /// <summary>
        /// The converter fills item as a string, which GetDraft and GetDrafts then deserialize a
        /// second time.
        /// </summary>
        [JsonConverter(typeof(JsonConverterObjectToString))]
        public string item { get; set; }
    }

    public class DraftPost
    {
        public int id { get; set; }
        public int targetId { get; set; }
    }
}
