// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.TrayIndicatorHandler): an Eto tray indicator on a
// Windows Forms NotifyIcon.
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using sd = System.Drawing;
using swc = System.Windows.Controls;
using swf = System.Windows.Forms;

namespace Eto.Wpf.Forms
{
	public class TrayIndicatorHandler : WidgetHandler<swf.NotifyIcon, TrayIndicator, TrayIndicator.ICallback>, TrayIndicator.IHandler
	{
		Image image;
		ContextMenu menu;

		public TrayIndicatorHandler()
		{
			Control = new swf.NotifyIcon();
			Control.MouseUp += (sender, e) =>
			{
				if (e.Button == swf.MouseButtons.Right && menu?.ControlObject is swc.ContextMenu contextMenu)
					contextMenu.IsOpen = true;
			};
		}

		public override void AttachEvent(string id)
		{
			switch (id)
			{
				case TrayIndicator.ActivatedEvent:
					Control.MouseClick += (sender, e) =>
					{
						if (e.Button == swf.MouseButtons.Left)
							Callback.OnActivated(Widget, EventArgs.Empty);
					};
					break;
				default:
					base.AttachEvent(id);
					break;
			}
		}

		public virtual string Title
		{
			get => Control.Text;
			set => Control.Text = value;
		}

		public virtual bool Visible
		{
			get => Control.Visible;
			set => Control.Visible = value;
		}

		public virtual Image Image
		{
			get => image;
			set
			{
				image = value;
				// Only a Bitmap becomes the tray icon here. Any other image, an Eto Icon included,
				// clears it, whereas the library also converts icons.
				if (value is Bitmap bitmap)
				{
					using (var stream = new MemoryStream())
					{
						bitmap.Save(stream, ImageFormat.Png);
						stream.Position = 0;
						using (var sdBitmap = new sd.Bitmap(stream))
							Control.Icon = sd.Icon.FromHandle(sdBitmap.GetHicon());
					}
				}
				else
					Control.Icon = null;
			}
		}

		public virtual ContextMenu Menu
		{
			get => menu;
			set => menu = value;
		}
	}
}
