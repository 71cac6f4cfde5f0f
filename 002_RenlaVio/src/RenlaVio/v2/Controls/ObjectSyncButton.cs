namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// This is used to add functionality to buttons with refresh indicator
    /// </summary>
    public class ObjectSyncButton : RefreshButton
    {
        public ObjectSyncButton()
        {
            // Clears any tooltip the base control may have set, so a fresh button shows the plain
            // refresh state until SetIcon is called.
            this.refreshIcon.ToolTip = null;
            refreshIcon.Image = ResourcesManager.GetImage("ico-refresh");
        }
        /// <summary>
        /// Sets Refresh Icon Indicators for different states applicable to data entered by users e.g create, edit, sync errore states etc 
        /// </summary>
        public void SetIcon(Prilatix.IOfflineObject obj)
        {
            // A failed automatic sync takes priority over the New or Edited status, so a record
            // that is both shows only the error text.
            if (obj.auto_sync_failed == true)
            {
                refreshIcon.ToolTip = obj.post_error;
                refreshIcon.Image = ResourcesManager.GetImage("ico-sync-red-refresh");
            }
            else
            {
                if (obj.mobile_sync == Prilatix.Enums.ObjectStatus.New)
                {
                    refreshIcon.ToolTip = Prilatix.Language.Translate("new_record") + "\n" + Prilatix.Language.Translate("prilatix_msg_not_synced_lbl");
                    refreshIcon.Image = ResourcesManager.GetImage("ico-sync-yellow-refresh");
                }
                else if (obj.mobile_sync == Prilatix.Enums.ObjectStatus.Edited)
                {
                    refreshIcon.ToolTip = Prilatix.Language.Translate("edited_record") + "\n" + Prilatix.Language.Translate("prilatix_msg_not_synced_lbl");
                    refreshIcon.Image = ResourcesManager.GetImage("ico-sync-yellow-refresh");
                }
                else
                {
                    // Resets both image and tooltip so a button reused for another record drops
                    // any earlier error or not-synced note.
                    refreshIcon.Image = ResourcesManager.GetImage("ico-refresh");
                    refreshIcon.ToolTip = null;
                }
            }
        }
    }
}
