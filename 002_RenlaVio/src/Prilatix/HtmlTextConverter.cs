using System;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Prilatix
{
    /// <summary>
    /// A text property that the server keeps as HTML. Plain text entered in the client is sent
    /// as HTML (escaped, line breaks as &lt;br&gt;); HTML is sent unchanged.
    /// </summary>
    public class HtmlTextConverter : JsonConverter
    {
        private static readonly Regex Tag = new Regex("<[a-zA-Z/][^>]*>");

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return reader.Value?.ToString();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var text = value as string;
            if (text == null)
            {
                writer.WriteNull();
                return;
            }
            if (!Tag.IsMatch(text))
            {
                text = WebUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n", "<br>");
            }
            writer.WriteValue(text);
        }
    }
}
