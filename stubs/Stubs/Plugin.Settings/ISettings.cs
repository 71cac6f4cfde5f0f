// Stands in for the ISettings interface of Xam.Plugins.Settings (Plugin.Settings.Abstractions),
// with the members the application calls.
namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue, string fileName = null);

        bool AddOrUpdateValue<T>(string key, T value, string fileName = null);

        void Clear(string fileName = null);
    }
}
