/*
 * Text helpers used across the client; RemoveDiacritics backs the accent-blind SQL match function
 * and the name_nd search column on User. HtmlConvert, IsValidEmail and SizeSuffix stand alone.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Prilatix
{
    /// <summary>
    /// Text functions for search keys, lists and file sizes.
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// The text without accents, e.g. "Žluťoučký" becomes "Zlutoucky"; null stays null.
        /// </summary>
        public static string RemoveDiacritics(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // FormD splits an accented letter such as "é" into "e" plus a combining mark; the
            // marks are dropped below and FormC recomposes what is left.
            var normalized = text.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(normalized.Length);
            foreach (var c in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(c);
                }
            }
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// The plain text of an HTML fragment: tags dropped, entities decoded, blank runs
        /// collapsed.
        /// </summary>
        public static string HtmlConvert(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return "";
            }

            var document = new HtmlDocument();
            // Line breaks and paragraph ends become newlines before parsing, since InnerText joins
            // text nodes without them.
            document.LoadHtml(html.Replace("<br>", "\n").Replace("<br/>", "\n").Replace("<br />", "\n").Replace("</p>", "</p>\n"));
            var text = WebUtility.HtmlDecode(document.DocumentNode.InnerText);
            text = Regex.Replace(text, "[ \t\u00A0]+", " ");
            // Horizontal blanks collapse first, then whitespace around any newline goes, so "a
            // \n\n b" becomes "a\nb".
            text = Regex.Replace(text, "\\s*\n\\s*", "\n");
            return text.Trim();
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }
            return Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        private static readonly string[] SizeSuffixes = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// A byte count for people, e.g. 1536 gives "1.5 KB".
        /// </summary>
        public static string SizeSuffix(long value)
        {
            if (value < 0)
            {
                return "-" + SizeSuffix(-value);
            }

            var i = 0;
            decimal size = value;
            // Stops at TB, so 1024 TB stays "1024 TB".
            while (size >= 1024 && i < SizeSuffixes.Length - 1)
            {
                size /= 1024;
                i++;
            }
            // 1536 gives 1.5 with i=1, hence "1.5 KB"; "#" drops a zero decimal, so 1024 gives "1
            // KB".
            return string.Format(CultureInfo.InvariantCulture, i == 0 ? "{0:0} {1}" : "{0:0.#} {1}", size, SizeSuffixes[i]);
        }
    }
}
