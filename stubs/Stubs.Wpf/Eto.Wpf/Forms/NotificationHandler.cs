// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.NotificationHandler): shows an Eto notification
// as a balloon of the tray indicator.
using Eto.Drawing;
using Eto.Forms;
using swf = System.Windows.Forms;

namespace Eto.Wpf.Forms
{
	public class NotificationHandler : WidgetHandler<Notification>, Notification.IHandler
	{
		public virtual string Title { get; set; }

		public virtual string UserData { get; set; }

		public virtual string Message { get; set; }

		public virtual bool RequiresTrayIndicator => true;

		public virtual Image ContentImage { get; set; }

		public virtual void Show(TrayIndicator indicator)
		{
			var notifyIcon = indicator?.ControlObject as swf.NotifyIcon;
			if (notifyIcon == null)
				throw new System.ArgumentException("A tray indicator is needed to show a notification.", nameof(indicator));
			notifyIcon.ShowBalloonTip(5000, Title ?? string.Empty, Message ?? string.Empty, swf.ToolTipIcon.None);
		}
	}
}
