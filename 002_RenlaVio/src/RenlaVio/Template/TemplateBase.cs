using System;
using System.IO;
using System.Net;
using System.Text;

namespace RenlaVio.Template
{
    /// <summary>
    /// Base of the preprocessed HTML templates: Execute writes the page through the Write methods,
    /// and GenerateString runs it and returns the text.
    /// </summary>
    public abstract class TemplateBase
    {
        private StringBuilder builder;

        /// <summary>
        /// The template that embeds this one, if any.
        /// </summary>
        public TemplateBase Parent { get; set; }

        public abstract void Execute();

        public string GenerateString()
        {
            builder = new StringBuilder();
            Execute();
            return builder.ToString();
        }

        public void WriteLiteral(string text)
        {
            builder.Append(text);
        }

        /// <summary>
        /// Writes a value as HTML-encoded text.
        /// </summary>
        public void Write(object value)
        {
            if (value != null)
                builder.Append(WebUtility.HtmlEncode(Convert.ToString(value)));
        }

        /// <summary>
        /// Writes an attribute: its prefix, each value (text, or what a writer action writes), and
        /// its suffix. An attribute whose values are all empty is left out.
        /// </summary>
        public void WriteAttribute(string name, string prefix, string suffix, params Tuple<string, object, bool>[] values)
        {
            var attribute = new StringBuilder();
            foreach (var value in values)
            {
                attribute.Append(value.Item1);
                if (value.Item2 is Action<TextWriter> writer)
                {
                    var outer = builder;
                    builder = new StringBuilder();
                    using (var textWriter = new StringWriter(builder))
                    {
                        writer(textWriter);
                    }
                    attribute.Append(builder);
                    builder = outer;
                }
                else if (value.Item2 != null)
                {
                    string text = Convert.ToString(value.Item2);
                    attribute.Append(value.Item3 ? text : WebUtility.HtmlEncode(text));
                }
            }
            if (attribute.Length == 0)
                return;
            builder.Append(prefix).Append(attribute).Append(suffix);
        }
    }
}
