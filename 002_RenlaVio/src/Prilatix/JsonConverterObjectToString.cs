using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Prilatix
{
    /// <summary>
    /// Keeps any JSON value in a string property: a string is taken as it is, an object, array
    /// or number as its JSON text. Text that holds a JSON object or array is written back as
    /// JSON, other text as a string.
    /// </summary>
    public class JsonConverterObjectToString : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.String:
                    return token.Value<string>();
                case JTokenType.Object:
                case JTokenType.Array:
                    return token.ToString(Formatting.None);
                default:
                    return Convert.ToString(((JValue)token).Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var text = value as string;
            if (text == null)
            {
                writer.WriteNull();
                return;
            }

            var trimmed = text.TrimStart();
            if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
            {
                try
                {
                    JToken.Parse(text).WriteTo(writer);
                    return;
                }
                catch (JsonReaderException)
                {
                }
            }
            writer.WriteValue(text);
        }
    }
}
