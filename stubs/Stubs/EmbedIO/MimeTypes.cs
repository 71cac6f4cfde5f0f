// Stands in for the MIME type table of EmbedIO (Unosquare.Labs.EmbedIO.Constants).
using System;
using System.Collections.Generic;

namespace Unosquare.Labs.EmbedIO.Constants
{
    public static class MimeTypes
    {
        public const string Default = "application/octet-stream";

        /// <summary>
        /// Holds 19 extensions, far fewer than EmbedIO's own table; an unlisted extension, or none
        /// at all, gives Default.
        /// </summary>
        static readonly Dictionary<string, string> byExtension = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" },
            { ".htm", "text/html; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" },
            { ".js", "application/javascript; charset=utf-8" },
            { ".json", "application/json; charset=utf-8" },
            { ".txt", "text/plain; charset=utf-8" },
            { ".xml", "application/xml; charset=utf-8" },
            { ".svg", "image/svg+xml" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".ico", "image/x-icon" },
            { ".webp", "image/webp" },
            { ".woff", "font/woff" },
            { ".woff2", "font/woff2" },
            { ".ttf", "font/ttf" },
            { ".eot", "application/vnd.ms-fontobject" },
            { ".map", "application/json; charset=utf-8" },
        };

        /// <summary>
        /// The content type for a file name, by its extension.
        /// </summary>
        public static string FromFileName(string fileName)
        {
            return byExtension.TryGetValue(System.IO.Path.GetExtension(fileName) ?? "", out string type) ? type : Default;
        }
    }
}
