/*
 * Registers named Eto styles for WPF list boxes, each of which removes the border, and most of
 * which swap in list and item Styles taken from the application's resources. Those resources must
 * already be in Application.Current.Resources when a styled list box is created, because a missing
 * key yields a null Style.
 */
namespace RenlaVio.Win
{
    public static class ListBoxHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<Eto.Wpf.Forms.Controls.ListBoxHandler>("unified", h =>
            {
                h.Control.BorderThickness = new System.Windows.Thickness(0);
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.ListBoxHandler>("DropDownPanel", h =>
            {
                h.Control.BorderThickness = new System.Windows.Thickness(0);
                // Style shapes the list itself and ItemContainerStyle shapes each item's wrapper;
                // DropDownPanel and veltanorDiscussionCiList use the same pair.
                h.Control.Style = System.Windows.Application.Current.Resources["ListBoxDropDownPanel"] as System.Windows.Style;
                h.Control.ItemContainerStyle = System.Windows.Application.Current.Resources["ListBoxDropDownItem"] as System.Windows.Style;
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.ListBoxHandler>("MessagesView", h =>
            {
                h.Control.BorderThickness = new System.Windows.Thickness(0);
                h.Control.Style = System.Windows.Application.Current.Resources["MessagesViewList"] as System.Windows.Style;
                h.Control.ItemContainerStyle = System.Windows.Application.Current.Resources["MessagesViewItem"] as System.Windows.Style;
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.ListBoxHandler>("veltanorDiscussionCiList", h =>
            {
                h.Control.BorderThickness = new System.Windows.Thickness(0);
                h.Control.Style = System.Windows.Application.Current.Resources["ListBoxDropDownPanel"] as System.Windows.Style;
                h.Control.ItemContainerStyle = System.Windows.Application.Current.Resources["ListBoxDropDownItem"] as System.Windows.Style;

                // Unlike DropDownPanel, this list is capped at 100 units high, so a long list does
                // not grow past that height.
                h.Control.MaxHeight = 100;
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.ListBoxHandler>("LogView", h =>
            {
                h.Control.BorderThickness = new System.Windows.Thickness(0);
                h.Control.Style = System.Windows.Application.Current.Resources["MessagesViewList"] as System.Windows.Style;
                // This uses the same list Style as MessagesView but its own item style.
                h.Control.ItemContainerStyle = System.Windows.Application.Current.Resources["LogViewItem"] as System.Windows.Style;
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.ListBoxHandler>("HistoryView", h =>
            {
                h.Control.BorderThickness = new System.Windows.Thickness(0);
                
                // Only the item container style is replaced, so the list keeps its default Style.
                h.Control.ItemContainerStyle = System.Windows.Application.Current.Resources["HistoryViewItem"] as System.Windows.Style;

                var groupItemStyle = System.Windows.Application.Current.Resources["HistoryGroupViewItem"] as System.Windows.Style;
                // The GroupStyle's ContainerStyle shapes each group's container, and it takes
                // effect only when the items source is grouped; otherwise the list shows plain
                // items.
                System.Windows.Controls.GroupStyle gs = new System.Windows.Controls.GroupStyle();
                gs.ContainerStyle = groupItemStyle;
                h.Control.GroupStyle.Add(gs);
            });
        }
    }
}
