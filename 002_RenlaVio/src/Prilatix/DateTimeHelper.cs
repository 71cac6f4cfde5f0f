using System;
using System.Globalization;

namespace Prilatix
{
    /// <summary>
    /// Date texts in the user's language and conversions to and from Unix time and the API
    /// format.
    /// </summary>
    public static class DateTimeHelper
    {
        /// <summary>
        /// The culture of the current user language, used to write and read the date texts.
        /// </summary>
        public static string Locale
        {
            get
            {
                switch (Language.Get())
                {
                    case "sk":
                        return "sk-SK";
                    case "cz":
                        return "cs-CZ";
                    case "hu":
                        return "hu-HU";
                    case "pl":
                        return "pl-PL";
                    case "de":
                        return "de-DE";
                    case "ru":
                        return "ru-RU";
                    default:
                        return "en-GB";
                }
            }
        }

        private static CultureInfo Culture
        {
            get
            {
                try
                {
                    return new CultureInfo(Locale);
                }
                catch (CultureNotFoundException)
                {
                    return CultureInfo.InvariantCulture;
                }
            }
        }

        public static string OnlyDate(this DateTime date)
        {
            return date.ToString("d", Culture);
        }

        public static string OnlyTime(this DateTime date)
        {
            return date.ToString("HH:mm", Culture);
        }

        public static string DateWithTime(this DateTime date)
        {
            var culture = Culture;
            return date.ToString("d", culture) + " " + date.ToString("HH:mm", culture);
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public static long ConvertToTimestamp(this DateTime date)
        {
            return new DateTimeOffset(date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Local) : date).ToUnixTimeSeconds();
        }

        /// <summary>
        /// The local time of a Unix timestamp in seconds.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(this long timestamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
        }

        /// <summary>
        /// Reads a date in the API format ("yyyy-MM-ddTHH:mm:sszzz") as UTC; null when it is
        /// empty or unreadable.
        /// </summary>
        public static DateTime? GetUtcFromApiFormat(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            {
                return date.UtcDateTime;
            }
            return null;
        }

        public static DateTime StartOfWeek(this DateTime date, DayOfWeek startOfWeek)
        {
            int diff = (7 + (date.DayOfWeek - startOfWeek)) % 7;
            return date.AddDays(-diff).Date;
        }

        public static DateTime EndOfWeek(this DateTime date, DayOfWeek startOfWeek)
        {
            return StartOfWeek(date, startOfWeek).AddDays(6);
        }
    }
}
