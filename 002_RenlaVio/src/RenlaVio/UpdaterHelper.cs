/*
 * Reads and writes the update channel preference and turns it into the update manifest address for
 * that channel.
 */
using Prilatix;

namespace RenlaVio
{
    /// <summary>
    /// Keeps the update channel as a string preference under "prilatix"/"update_channel": 0 is
    /// release, 1 beta, 2 alpha.
    /// </summary>
    public static class UpdaterHelper
    {
        public const int ALPHA = 2;
        public const int BETA = 1;
        const string key = "update_channel";
        public const int RELEASE = 0;

        /// <summary>
        /// A missing or blank value is written back as "0" and release is returned. A value that
        /// fails to parse returns 0 without being rewritten. A parsed number outside 0 to 2, such
        /// as 7, is returned unchanged.
        /// </summary>
        public static int GetChannelId()
        {
            var num = 0;
            var value = Preferences.GetString("prilatix", key);
            if (string.IsNullOrWhiteSpace(value))
            {
                Preferences.SetString("prilatix", key, "0");
            }
            else
            {
                try
                {
                    num = System.Convert.ToInt32(value);
                }
                catch { num = 0; }
            }
            return num;
        }

        /// <summary>
        /// Parses the preference the same way as GetChannelId. Any number other than 0, 1 or 2, for
        /// example 7 or a failed parse, gets the release address.
        /// </summary>
        public static string GetChannelUrl()
        {
            var num = 0;
            var value = Preferences.GetString("prilatix", key);
            if (string.IsNullOrWhiteSpace(value))
            {
                Preferences.SetString("prilatix", key, "0");
            }
            else
            {
                try
                {
                    num = System.Convert.ToInt32(value);
                }
                catch { num = 0; }
            }
            switch (num)
            {
                case RELEASE:
                    return "https://client-update.example/release/update.txt";

                case BETA:
                    return "https://client-update.example/beta/update.txt";

                case ALPHA:
                    return "https://client-update.example/alpha/update.txt";

                default:
                    return "https://client-update.example/release/update.txt";
            }
        }

        public static void SetChannel(int id)
        {
            // Out-of-range ids are stored as release: SetChannel(3) and SetChannel(-1) both save
            // "0".
            if (id < RELEASE || id > ALPHA)
            {
                id = RELEASE;
            }
            Preferences.SetString("prilatix", key, id.ToString());
        }
    }
}
