/*
 * Shows a SectionWeb in a resizable form sized and placed relative to the main window, with
 * platform-specific open animations. The first close request is cancelled so a close animation can
 * play. After 600 ms, Close is called again, and the web content is then disposed.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;

namespace RenlaVio
{
	public class FormWebModal : Eto.Forms.Form
	{
		public FormWebModal(SectionWeb content, string title = "")
		{			
			Style = "clearOpacity";
			Content = content;
			BackgroundColor = ColorHelper.White;
			this.Resizable = true;
			Title = title;
			SetLocation();
		}

		protected async override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// After the await, this first call resumes and also reaches the disposal check, by
			// which time the second Close may already have disposed the content; the IsDisposed
			// test prevents a second Dispose.
			if (!closeAnimationStarted) {
				e.Cancel = true;
				closeAnimationStarted = true;
				this.Style = "animateDialogCloseToTop";
				await System.Threading.Tasks.Task.Delay(600);
				Close();
			}
			if (this.Content is SectionWeb && !((SectionWeb)Content).IsDisposed) {
				((SectionWeb)Content).Dispose();
			}
			base.OnClosing(e);
		}

		private bool closeAnimationStarted = false;

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			// On Windows, the form is kept topmost for 550 ms while it animates, then brought to
			// the front and focused.
			if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows) {
				Topmost = true;
				Style = "animateDialogOpenFromTop";
				System.Threading.Tasks.Task.Factory.StartNew(() => {
					System.Threading.Thread.Sleep(550);
					Eto.Forms.Application.Instance.Invoke(delegate {
						Topmost = false;
						this.BringToFront();
						this.Content.Focus();
					});
				});
			}
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac) {						
				this.Style = "animateDialogOpenFromTop";
			} 
		}

		private void SetLocation()
		{
			try  {
				// Same sizing as the object modal: at most 1024 by 768 minus 100 and 50, with a
				// 1024 by 768 fallback if reading the main form fails.
				ClientSize = new Size(Math.Min(PrilatixForm.Main.Width, 1024) - 100, Math.Min(PrilatixForm.Main.Height, 768) - 50);
			} catch  {
				ClientSize = new Size(1024, 768);
			}
			if (PrilatixForm.Main != null) {
				var screenLoc = PrilatixForm.Main.LogicalParent == null ? PrilatixForm.Main.Location : PrilatixForm.Main.LogicalParent.Location;
				float x = screenLoc.X + PrilatixForm.Main.Width - ClientSize.Width - 100;
				float y = screenLoc.Y + 100;
				Location = new Point((int)x, (int)y);
			}
		}
	}
}
