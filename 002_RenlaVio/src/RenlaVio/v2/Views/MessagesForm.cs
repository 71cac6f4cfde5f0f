/*
 * Shows a 500 by 500 notifications window placed near the top right of the main window. On the GTK
 * platform, loading plays an open-from-right style while the form is briefly topmost, then creates
 * a MessagesView if no content was assigned. When the content is a DetailView, its close click
 * plays a close-to-right style and closes the form once that animation has had time to run.
 * FormClosed tells callers that this instance has already been closed.
 */
using RenlaVio.v2.Views.Detail;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Threading.Tasks;

namespace RenlaVio.v2.Views
{
	public class MessagesForm : Form
	{
		/// <summary>
		/// Set only in OnClosed and never cleared, so once true this instance is finished.
		/// </summary>
		public bool FormClosed { get; private set; }
		/// <summary>
		/// Milliseconds to wait on GTK before creating the default content.
		/// </summary>
		private const int Delay = 100;
		public MessagesForm()
		{
			this.Title = Prilatix.Language.Translate("prilatix_notifications");
			this.Icon = new Eto.Drawing.Icon(1, (Bitmap)ResourcesManager.GetImage("ico-notification"));
			this.Style = "MessagesForm";
			this.ClientSize = new Size(500, 500);
			// ClientSize must already be set here, because SetLocation subtracts its width.
			SetLocation();
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			FormClosed = true;
		}

		protected override async void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// On GTK the form stays topmost for the 550 ms of the open style, so it appears above
			// the main window; it is then released and brought to front.
			if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.GTK)
			{
				this.Topmost = true;
				this.Style = "animateDialogOpenFromRight";
				await Task.Delay(550);
				this.Topmost = false;
				this.BringToFront();

				// The view is created here only when nothing was assigned before load; on other
				// platforms the content is whatever the caller set.
				if (Content == null)
				{
					await Task.Delay(Delay);
					Content = new MessagesView();
				}
			}

			// The handler is attached only for DetailView content, and OnUnLoad removes it under
			// the same test.
			if (Content is DetailView detailView)
			{
				detailView.CloseClicked += DetailView_CloseClicked;
			}
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			ShowActivated = true;
			ShowInTaskbar = true;

		}

		protected override void OnUnLoad(EventArgs e)
		{
			if (Content is DetailView detailView)
			{
				detailView.CloseClicked -= DetailView_CloseClicked;
			}
			base.OnUnLoad(e);
		}

		private async void DetailView_CloseClicked(object sender, EventArgs e)
		{
			this.Style = "animateDialogCloseToRight";
			// The 600 ms wait lets the close-to-right style play before the window disappears.
			await Task.Delay(600);
			this.Close();
		}

		private void SetLocation()
		{
			var mainForm = PrilatixApplication.PrilatixInstance.Main;

			if (mainForm != null)
			{
				// Uses the logical parent's location when the main form has one, otherwise the
				// main form's own location.
				var mainOffset = PrilatixApplication.PrilatixInstance.Main.LogicalParent == null ? PrilatixApplication.PrilatixInstance.Main.Location : PrilatixApplication.PrilatixInstance.Main.LogicalParent.Location;

				// Example: main at x 200 with width 1200 and a client width of 500 gives
				// 200+1200-500-100 = 800, so the right edge sits 100 px inside the main form's
				// right edge and 100 px below its top.
				var x = mainOffset.X + PrilatixApplication.PrilatixInstance.Main.Width - this.ClientSize.Width - 100;
				var y = mainOffset.Y + 100;

				this.Location = new Point((int)x, (int)y);
			}
		}
	}
}
