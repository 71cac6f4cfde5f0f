using System;
using Newtonsoft.Json;

namespace Prilatix
{
    /// <summary>
    /// An int id that the server leaves null when it is not set: null or empty text reads as 0,
    /// and 0 is written as null.
    /// </summary>
    public class NullIntConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(int);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null)
            {
                return 0;
            }
            if (reader.Value is string s)
            {
                return int.TryParse(s, out var parsed) ? parsed : 0;
            }
            return Convert.ToInt32(reader.Value);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is int i && i != 0)
            {
                writer.WriteValue(i);
            }
            else
            {
                writer.WriteNull();
            }
        }
    }
}
