using System.Reflection;

namespace Prilatix
{
    /// <summary>
    /// The version of the running client.
    /// </summary>
    public static class Version
    {
        /// <summary>
        /// Major.minor.build of the started program, e.g. "3.1.360".
        /// </summary>
        public static string LocalVer
        {
            get
            {
                var version = (Assembly.GetEntryAssembly() ?? typeof(Version).Assembly).GetName().Version;
                return version == null ? "" : version.ToString(3);
            }
        }
    }
}
