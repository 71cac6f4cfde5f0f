// Stands in for CrossSettings of Xam.Plugins.Settings (Plugin.Settings): the entry point that
// hands out the settings store of the platform.
using System;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        static readonly Lazy<ISettings> implementation = new Lazy<ISettings>(() => new FileSettings(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        public static ISettings Current => implementation.Value;
    }
}
