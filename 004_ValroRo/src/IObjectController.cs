/*
 * Declares members for an object with an integer id: syncing, saving, a progress bar, offline
 * saving, and posting that returns an InovaMsg plus success and error hooks.
 */
namespace ValroRo
{
    public interface IObjectController
    {
        int Id_obj { get; set; }
        void SyncObject();
        void SaveObject();
        void ShowProgressBar(string title);
        void HideProgressBar();
        InovaMsg Post();
        void PostSuccess();
        void PostError();
        void SaveOffline();
    }
}
