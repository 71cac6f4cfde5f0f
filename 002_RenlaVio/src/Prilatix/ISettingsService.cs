/*
 * Settings contract in which fetch and load each yield a Settings task and save and send steps
 * complete as plain tasks. Settings can also go to another user by id, and an ignore check takes a
 * string key or an int id.
 */
using System.Threading.Tasks;

namespace Prilatix
{
    public interface ISettingsService
    {
        public Task<Settings> FetchSettings();
        public Task<Settings> LoadSettings();
        public System.Threading.Tasks.Task SaveSettings();

        public System.Threading.Tasks.Task SendSettings(Settings settings);

        public System.Threading.Tasks.Task SendSettingsToOtherUser(int userId);

        bool IsIgnoredSettings(string key);
        bool IsIgnoredSettings(int id);
    }
}
