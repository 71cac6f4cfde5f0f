/*
 * Keeps an object's custom properties as JSON text in properties and exposes them as a list
 * through Properties. The list is parsed lazily and cached. Assigning the list writes it back to
 * the string. For objects whose mobile_sync is New, the setter also gives each property that lacks
 * values one placeholder value. ProcessFileBaseProperties walks that same list and rewrites the
 * value of type 11 base properties from their file lists.
 */
using Newtonsoft.Json;
using System.Linq;

namespace Prilatix
{
    public abstract class BaseProperties : ICustomProperties
    {
        /// <summary>
        /// Cache of the list parsed from properties. It is filled on the first non-empty read of
        /// Properties or by its setter, and later reads return it as is.
        /// </summary>
        [JsonIgnore]
        private System.Collections.Generic.List<CustomProperty> _properties;
        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }

        [JsonConverter(typeof(JsonConverterObjectToString))]
        public string properties { get; set; }

        /// <summary>
        /// Excluded from both SQLite and JSON, so only the properties string is stored or sent.
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]
        public System.Collections.Generic.List<CustomProperty> Properties
        {
            get
            {
                if (string.IsNullOrEmpty(properties))
                {
                    // A new list is built on every such read and is not cached, so items added to
                    // it are kept only if the list is assigned back through the setter.
                    return new System.Collections.Generic.List<CustomProperty>();
                }
                else
                {
                    if (_properties == null)
                    {
                        _properties = JsonConvert.DeserializeObject<System.Collections.Generic.List<CustomProperty>>(properties, new JsonSerializerSettings { DateFormatString = "yyyy-MM-ddTHH:mm:sszzz", NullValueHandling = NullValueHandling.Include });
                    }
                    return _properties;
                }
            }
            set
            {
                _properties = value;
                // Serialization runs here, before the placeholder loop below, so properties holds
                // the list exactly as it was passed in.
                properties = JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });
                if (mobile_sync == Enums.ObjectStatus.New && _properties != null)
                {
                    foreach (var property in _properties)
                    {
                        if (property.values == null)
                        {
                            property.values = new System.Collections.Generic.List<CustomProperty.Value>();
                            // The placeholder has a null id and shares the property's own
                            // baseproperties list rather than a copy of it.
                            property.values.Add(new CustomProperty.Value { id = null, baseproperties = property.baseproperties });
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Changes the objects in the cached list in place and does not rewrite the properties
        /// string. When properties is empty, the loop runs over a fresh empty list and nothing
        /// changes.
        /// </summary>
        protected void ProcessFileBaseProperties()
        {
            foreach (var property in Properties)
            {
                if (property.values != null)
                {
                    foreach (var value in property.values)
                    {
                        if (value.baseproperties != null)
                        {
                            foreach (var baseproperty in value.baseproperties)
                            {
                                if (baseproperty.type_id == 11 && baseproperty.file_list != null)
                                {
                                    // Files with an empty hash are dropped, and files marked
                                    // delete become a small hash/delete text. For example, files
                                    // with hashes "a1" and "b2" (the second marked delete) give
                                    // ["a1", "{hash: \"b2\", delete: true}"].
                                    baseproperty.value = baseproperty.file_list.ToList().Where(x => !string.IsNullOrEmpty(x.filehash)).Select(arg => { return arg.delete ? "{hash: \"" + arg.filehash + "\", delete: true}" : arg.filehash; }).ToList();
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
