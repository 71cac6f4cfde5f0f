/*
 * Declares field-state members: synced and closed flags, string reports of changed and required
 * fields, and refresh hooks.
 */
namespace ValroRo
{
    public interface IObjectFields
    {
        bool ObjectSynced { get; set; }
        bool Closed { get; set; }
        string ChangedFields();
        string CheckRequiredFields();
        void SetOriginalValues();
        void RefreshListPanel();
    }
}
