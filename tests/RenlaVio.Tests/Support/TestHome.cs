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
