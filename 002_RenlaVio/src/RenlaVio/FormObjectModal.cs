/*
 * Hosts a MainDetailPanel in a resizable form that slides in from the right and animates out
 * before actually closing. The content can refuse a close through OnBackPressed, or request one
 * through CloseAction, which clears cancelClose so the next close goes ahead. Resizing is
 * debounced with two 300 ms timers: BeforeResize runs at the start of a burst of size changes, and
 * AfterResize runs once the changes stop. After that, a short quiet period suppresses another
 * BeforeResize. On close, the form is detached and disposed.
 */
using System;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using RenlaVio;
using System.ComponentModel;
using System.Threading;
using System.Timers;

namespace RenlaVio
{

	public class FormObjectModal<T> : Form where T : class, IDatabaseObject, IOfflineObject, new()
	{
		private MainDetailPanel<T> content;
		private System.Timers.Timer resizeTimer;
		private System.Timers.Timer ignoreTimer;
		private bool forceClose;

		public FormObjectModal(MainDetailPanel<T> content)
		{			
			Style = "clearOpacity";
			this.content = content;
			BackgroundColor = ColorHelper.White;
			content.OwnerDialog = this;
			this.Resizable = true;
			Title = content.InitTitle();
			resizeTimer = new System.Timers.Timer(300) { Enabled = false };
			ignoreTimer = new System.Timers.Timer(300) { Enabled = false };
			resizeTimer.Elapsed += ResizingDone;
			ignoreTimer.Elapsed += IgnoreDone;
			// Runs on the UI thread; if a close is already in progress (for example, from inside
			// OnBackPressed), it only clears cancelClose instead of calling Close again.
			content.CloseAction = delegate {
				Eto.Forms.Application.Instance.Invoke(delegate {
					cancelClose = false;
					if (!isClosing) {
						Close();
					}
				});
			};
			InitView();
			SizeChanged += Resize;
		}


		private bool cancelClose = true;
		private bool shouldResize = true;
		private bool isClosing = false;

		/// <summary>
		/// Refreshes the content 600 ms after showing, once the opening animation has had time to
		/// run.
		/// </summary>
		public async void Show()
		{
			ShowActivated = true;
			ShowInTaskbar = true;
			base.Show();
			await Task.Delay(600);
			content.RefreshContent();
		}

		protected void IgnoreDone(object sender, ElapsedEventArgs e)
		{
			ignoreTimer.Stop();
			shouldResize = true;
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			SizeChanged -= Resize;
			FormHelper.DetachAndDispose(this);
			Dispose();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// The second pass, started after the close animation, skips all checks so the form
			// really closes.
			if (forceClose) {
				e.Cancel = false;
				base.OnClosing(e);
				return;
			}
			isClosing = true;
			// OnBackPressed can call CloseAction to set cancelClose false; if it does not, the
			// close is cancelled and the form stays open.
			if (content.OnBackPressed != null && cancelClose) {
				content.OnBackPressed.Invoke();
				isClosing = false;
				if (cancelClose) {
					e.Cancel = cancelClose;
				}
			}
			// An accepted close is still cancelled at first, so the slide-out style can play for
			// 600 ms before forceClose triggers the real close.
			if (!e.Cancel) {
				e.Cancel = true;
				Style = "animateDialogCloseToRight";
				Task.Factory.StartNew(() => {
					Thread.Sleep(600);
					Eto.Forms.Application.Instance.Invoke(delegate {
						forceClose = true;
						Close();
					});
				});
			} else {
				try {
					base.OnClosing(e);
				} catch (Exception ex) {
					PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
				}				
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows) {
				Topmost = true;
				Style = "animateDialogOpenFromRight";
				Task.Factory.StartNew(() => {
					Thread.Sleep(550);
					Eto.Forms.Application.Instance.Invoke(delegate {
						Topmost = false;
						BringToFront();
						Content.Focus();
					});
				});
			}
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac) {
				Style = "animateDialogOpenFromRight";
			}
		}

		/// <summary>
		/// Timer callbacks run off the UI thread, so the content update is marshalled through
		/// Application.Invoke. BeforeResize is then blocked until ignoreTimer fires 300 ms later.
		/// </summary>
		protected void ResizingDone(object sender, ElapsedEventArgs e)
		{
			resizeTimer.Stop();
			Eto.Forms.Application.Instance.Invoke(delegate {
				try  {
					if (content != null) {
						content.Visible = true;
						content.AfterResize();
					}
				} catch {}
			});
			shouldResize = false;
			ignoreTimer.Stop();
			ignoreTimer.Start();
		}

		private void InitView()
		{
			try {
				// Example: a 1280 by 800 main form gives 924 by 718. If the main form is null, the
				// exception leads to a 1024 by 768 fallback.
				ClientSize = new Size(Math.Min(PrilatixForm.Main.Width, 1024) - 100, Math.Min(PrilatixForm.Main.Height, 768) - 50);
			} catch {
				ClientSize = new Size(1024, 768);
			}
			MinimumSize = new Size(400, 400);
			SetLocation();
			Style = "modal";
			Content = content;
		}

		private void Resize(object sender, EventArgs e)
		{
			// Restarting the timer on every change means ResizingDone fires only 300 ms after the
			// last size change.
			if (shouldResize) {
				content.BeforeResize();
			}
			resizeTimer.Stop();
			resizeTimer.Start();
		}

		private void SetLocation()
		{
			if (PrilatixForm.Main != null) {
				var screenLoc = PrilatixForm.Main.LogicalParent == null ? PrilatixForm.Main.Location : PrilatixForm.Main.LogicalParent.Location;
				// Places the form so its right edge sits 100 px inside the main form's right edge,
				// and 100 px below its top.
				float x = screenLoc.X + PrilatixForm.Main.Width - ClientSize.Width - 100;
				float y = screenLoc.Y + 100;
				Location = new Point((int)x, (int)y);
			}
		}
	}
}
