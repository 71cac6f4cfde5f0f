/*
 * Shows a fixed-size, non-resizable sync window with a slogan image, a heading, two status labels,
 * an indeterminate progress bar and an info text. CdeskSync_ServiceHandler can be called from any
 * thread and writes its two strings into the status labels through the UI thread. Show asks the
 * tray's daemon client to start a sync and waits for that call to finish before the window itself
 * appears.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
	public class CdeskSyncDialog : Form
	{
		private Label _label1;
		private Label _label2;
		private Label _label3;
		private Label _label4;
		private ProgressBar _progressBar;

		Bitmap image;
		Label Label1
		{
			get
			{
				return _label1 ?? (_label1 = new Label
				{
					Text = Language.Translate("cdesk_default_sync"),
					Font = new Font(SystemFont.Bold, 12 + RenlaVio.FormHelper.FontSize),
					TextColor = ColorHelper.DetailValueColor
				});
			}
		}

		Label Label2
		{
			get
			{
				return _label2 ?? (_label2 = new Label
				{
					Font = FormHelper.SansProRegular,
					Text = Language.Translate("cdesk_sync_info_text"),
					TextColor = ColorHelper.DetailValueColor
				});
			}
		}

		/// <summary>
		/// Label3 and Label4 start empty and are filled only by CdeskSync_ServiceHandler.
		/// </summary>
		Label Label3
		{
			get
			{
				return _label3 ?? (_label3 = new Label
				{
					Font = FormHelper.SansProRegular,
					TextColor = ColorHelper.DetailValueColor
				});
			}
		}

		Label Label4
		{
			get
			{
				return _label4 ?? (_label4 = new Label
				{
					Font = FormHelper.CelltitleFont,
					TextColor = ColorHelper.AdamS_TabBackgorund
				});
			}
		}

		ProgressBar ProgressBar
		{
			get
			{
				return _progressBar ?? (_progressBar = new ProgressBar
				{
					Indeterminate = true,
					Width = -1,
					Enabled = true,
					Height = 20,
					Visible = true,
					BackgroundColor = ColorHelper.White,
					Style = "unified"
				});
			}
		}
		/// <summary>
		/// Used only for positioning: a 1920x1080 working area gives x = 960 - 220 = 740 and y =
		/// 540 - 110 = 430.
		/// </summary>
		private int height = 220;
		public CdeskSyncDialog()
		{
			ClientSize = new Size(300, -1);
			Title = Language.Translate("cdesk_default_sync");
			Style = "noMax";
			Style = "progress";
			image = (Bitmap)Bitmap.FromResource("RenlaVio.Resources.cdesk_slogan.png");

			Content = new StackLayout
			{
				Orientation = Orientation.Vertical,
				HorizontalContentAlignment = HorizontalAlignment.Center,
				BackgroundColor = ColorHelper.White,
				Size = new Size(300, -1),
				Spacing = 2,
				Items = {
					image,
					Label1,
					Label3,
					Label4,
					ProgressBar,
					Label2
				},
				Padding = new Padding(0, 0, 0, 5)
			};
			Maximizable = false;
			Resizable = false;
			Minimizable = false;
			BackgroundColor = ColorHelper.White;
			Location = new Point((int)Screen.PrimaryScreen.WorkingArea.Width / 2 - height, (int)Screen.PrimaryScreen.WorkingArea.Height / 2 - height / 2);
		}

		/// <summary>
		/// The first string goes to Label3 and the second to Label4, marshalled onto the UI thread
		/// so callers need not be on it.
		/// </summary>
		public void CdeskSync_ServiceHandler(string data1, string data2)
		{
			Application.Instance.Invoke(() =>
			{
				Label3.Text = data1;
				Label4.Text = data2;
			});
		}
		public async void Show()
		{
			// If the tray or its daemon client is null, sync is null and the window shows at once
			// without starting a sync.
			var sync = PrilatixApplication.PrilatixInstance.Tray?.DaemonClient?.StartSync();
			if (sync != null)
				await sync;
			base.Show();
		}
	}
}
