/*
 * Shows a borderless, always-on-top 300×150 splash image centred on the primary screen, and turns
 * a close request into a short closing animation before the window really closes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
	public class DialogSplashScreen : Form
	{
		public DialogSplashScreen()
		{
			Style = "hideTitleBar";

			ClientSize = new Size(300, 150);

			WindowStyle = WindowStyle.None;

			Topmost = true;

			var img = Bitmap.FromResource("RenlaVio.Resources.cdesk_slogan.png");

			Content = new Panel
			{
				Content = (Image)img,
				BackgroundColor = Brushes.Transparent.Color,
				Size = new Size(300, 150)
			};

			this.BackgroundColor = Brushes.Transparent.Color;

			// Uses half the working area minus half the window size; for a 1920×1040 area the
			// window sits at (810, 445).
			this.Location = new Point((int)Screen.PrimaryScreen.WorkingArea.Width / 2 - 150,
									  (int)Screen.PrimaryScreen.WorkingArea.Height / 2 - 75);
		}

		private bool forceClose;
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			if (forceClose)
			{
				e.Cancel = false;

				base.OnClosing(e);

				return;
			}

			// The first close is cancelled and the closing style applied. After 600 ms, a second
			// Close is sent on the UI thread with forceClose set, so that one goes through.
			if (!e.Cancel)
			{
				e.Cancel = true;

				Style = "animateDialogCloseSplash";

				Task.Factory.StartNew(() =>
				{
					Thread.Sleep(600);

					Eto.Forms.Application.Instance.Invoke(() =>
					{
						forceClose = true;

						this.Close();
					});
				});

				return;
			}

			try
			{
				base.OnClosing(e);
			}
			catch (Exception ex1)
			{
				PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex1, "");
			}

		}

	}
}
