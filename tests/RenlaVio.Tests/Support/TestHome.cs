using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The program keeps its state in statics (configuration, cache connection, language), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenlaVio.Tests
{
    /// <summary>
    /// Points HOME and XDG_CONFIG_HOME (SpecialFolder.ApplicationData on Linux) at a folder of
    /// this run before any test starts, so the settings store, the cache and the trusted test
    /// certificate stay out of the user's own folders.
    /// </summary>
    static class TestHome
    {
        public static string Root { get; private set; }

        [ModuleInitializer]
        internal static void Init()
        {
            foreach (var old in Directory.GetDirectories(Path.GetTempPath(), "renlavio-tests-*"))
            {
                // Folders of earlier runs that ended without cleaning up.
                if (Directory.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddHours(-1))
                {
                    try { Directory.Delete(old, true); } catch { }
                }
            }
            Root = Path.Combine(Path.GetTempPath(), "renlavio-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { Directory.Delete(Root, true); } catch { }
            };
        }
    }
}
