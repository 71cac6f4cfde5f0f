/*
 * Models a configuration tree of steps, fieldsets and fields, with title, subtitle and description
 * shared through BajanConfigBase. The root also adds or strips a timestamp suffix on its code, and
 * it leaves the delete flag out of serialization unless that flag is true.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace Prilatix
{
    public class BajanConfig : BajanConfigBase
    {

        public string code { get; set; }
        public bool delete { get; set; }
        public Dictionary<string, Step> steps { get; set; }
        public string? type { get; set; }

        /// <summary>
        /// Appends a hyphen and the timestamp of now plus i seconds, unless the code already has a
        /// hyphen after its first character. Codes starting with header or footer never get a
        /// suffix and lose an existing one. For example, form becomes form- followed by the
        /// timestamp, form-17 stays as it is, and header-17 becomes header. A hyphen at index 0
        /// does not count as an existing suffix.
        /// </summary>
        public void ReplaceTimestamp(int i)
        {
            var px = code.IndexOf("-");
            if (px > 0)
            {
                //header a footer nema cenu..
                if (code.StartsWith("header") || code.StartsWith("footer"))
                {
                    code = code.Substring(0, px);
                }
                return;
            }
            else
            {
                if (code.StartsWith("header") || code.StartsWith("footer"))
                {
                    return;
                }
            }

            code = $"{code}-{DateTimeHelper.ConvertToTimestamp(DateTime.UtcNow.AddSeconds(i))}";
        }

        /// <summary>
        /// Cuts the code at its first hyphen, so a-b-c becomes a. A code that starts with a hyphen,
        /// or has none, is left unchanged.
        /// </summary>
        public void ResetTimestamp()
        {
            var px = code.IndexOf("-");
            if (px > 0)
            {
                code = code.Substring(0, px);
            }
        }

        /// <summary>
        /// Follows the Newtonsoft.Json ShouldSerialize naming convention: the delete property is
        /// written only when it is true.
        /// </summary>
        public bool ShouldSerializedelete()
        {
            return delete;
        }

        public class Fieldset : BajanConfigBase
        {
            public Dictionary<string, Fields> fields { get; set; }
        }

        public class Fields
        {
            public bool api_autoload { get; set; }
            public string api_src { get; set; }
            public string default_value { get; set; }
            public string id { get; set; }
            public string label { get; set; }
            public List<string> options { get; set; }
            public string placeholder { get; set; }
            public bool read_only { get; set; }
            public bool required { get; set; }
            public string tooltip { get; set; }
            public string type { get; set; }
            public string unit { get; set; }
            public object? value { get; set; }

            /// <summary>
            /// Keeps the runtime form view out of serialized JSON.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public IFormField? View { get; set; }
        }

        public class InOut
        {
            public string vstup { get; set; }
            public string vystup { get; set; }
        }

        public class Step : BajanConfigBase
        {
            public Dictionary<string, Fieldset> fieldsets { get; set; }
        }

        public interface IFormField
        {
            bool ReadOnly { get; set; }
            bool Required { get; set; }
            string Title { get; set; }
            string Tooltip { get; set; }
            object? Value { get; set; }

            void Dispose();

        }
    }

    public abstract class BajanConfigBase
    {
        public string description { get; set; }
        public string subtitle { get; set; }
        public string title { get; set; }
    }

}
