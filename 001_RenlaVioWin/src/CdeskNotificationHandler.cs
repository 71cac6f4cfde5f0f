using Microsoft.Toolkit.Uwp.Notifications;

namespace RenlaVio.Win
{
    /// <summary>
    /// Shows Eto notifications as Windows toasts, so no tray indicator is needed. UserData comes
    /// back as the "userData" argument when the toast is activated.
    /// </summary>
    public class CdeskNotificationHandler : Eto.Wpf.Forms.NotificationHandler
    {
        public override bool RequiresTrayIndicator => false;

        public override void Show(Eto.Forms.TrayIndicator indicator)
        {
            var builder = new ToastContentBuilder();
            if (!string.IsNullOrEmpty(UserData))
            {
                builder.AddArgument("userData", UserData);
            }
            builder.AddText(Title ?? string.Empty).AddText(Message ?? string.Empty).Show();
        }
    }
}
