using RenlaVio.v2.Controls;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    /// Refresh button shown while the client is offline: its icon warns that there is no
    /// connection.
    /// </summary>
    public class OfflineReffreshButton : RefreshButton
    {
        public OfflineReffreshButton()
        {
            refreshIcon.Image = ResourcesManager.GetImage("ico-sync-red-refresh");
            refreshIcon.ToolTip = Prilatix.Language.Translate("prilatix_no_network_connection_lbl");
        }
    }
}
