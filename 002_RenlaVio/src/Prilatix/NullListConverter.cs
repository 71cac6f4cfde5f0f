/*
 * Reads and writes list-typed JSON values so that a null or non-array value from the server
 * becomes an empty list and a null list is written as [].
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Prilatix
{
    /// <summary>
    /// A list the server may send as null or as an empty value: anything but an array reads as
    /// an empty list.
    /// </summary>
    public class NullListConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IList).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The token is loaded whole so the reader moves past the value whatever its type, even
            // when it is then discarded.
            var token = JToken.Load(reader);
            if (token.Type != JTokenType.Array)
            {
                // Needs a parameterless constructor on objectType; an interface type cannot be
                // created this way.
                return Activator.CreateInstance(objectType);
            }
            return token.ToObject(objectType, serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                // Writing [] instead of null means a null list reads back as an empty list.
                writer.WriteStartArray();
                writer.WriteEndArray();
                return;
            }
            writer.WriteStartArray();
            foreach (var item in (IEnumerable)value)
            {
                // Each element goes through the serializer so its own converters and settings
                // still apply.
                serializer.Serialize(writer, item);
            }
            writer.WriteEndArray();
        }
    }
}
