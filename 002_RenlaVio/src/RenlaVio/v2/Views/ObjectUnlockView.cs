/*
 * Builds a panel for taking over a record lock: a title row with a close icon, a 1 px separator,
 * instruction text, a message box and two take-lock buttons. Show stores the lock id and clears
 * the message. Each take button serializes a TakeRecordLock holding the typed message and that id
 * into JSON, wraps it in RawData and passes it to the tray client, then hides the panel.
 * WebSocketTakeWithPerm is used for the with-approval button and WebSocketTakeLock for the
 * without-approval one. If there is no tray client, nothing is sent, but the panel still hides.
 * Visibility uses the same fade-out logic as the lock notification: a show counter cancels a hide
 * that finishes after a newer show.
 */
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Views.FormField;
using Eto.Drawing;
using Eto.Forms;
using TextArea = Eto.Forms.TextArea;
using System;
using static RenlaVio.WebSocket;

namespace RenlaVio.v2.Views
{
	public class ObjectUnlockView : GridPanel
	{
		private Panel border;
		private RoundedImageButton cancelBtn;
		private ImageView closeIcon;
		private RoundedImageButton forceTakeLockBtn;
		private Label label;
		private DynamicLayout layout;
		private Panel line;
		private ImageView lockIcon;
		/// <summary>
		/// Holds the id given to Show; Hide resets it to 0.
		/// </summary>
		private int lockId = 0;
		private Label subTitle;
		private RoundedImageButton takeLockBtn;
		private TextArea textArea;
		/// <summary>
		/// Incremented on each request to show, so a pending fade-out can tell whether the panel
		/// was shown again.
		/// </summary>
		private int showCount;

		public override bool Visible
		{
			get { return base.Visible; }
			set
			{
				// The counter goes up even if the panel is already visible, which cancels a hide
				// still fading.
				if (value)
					showCount++;
				if (base.Visible != value)
				{
					// Hiding is deferred until FadeAway finishes, when the handler supports it.
					if (!value && this.Handler is IFadeAwayControl awayControl)
					{
						// Example: Hide at count 2 captures 2; a Show during the fade raises the
						// count to 3, so the late hide is skipped.
						int shownAtStart = showCount;
						UI.Async(async () =>
						{
							try
							{
								await awayControl.FadeAway();
								if (shownAtStart == showCount)
									base.Visible = value;
							}
							catch
							{
								// A failed fade still hides the panel, unless it has been shown
								// again since.
								if (shownAtStart == showCount)
									base.Visible = value;
							}
						});
					}
					else
					{
						// Showing, or hiding without fade support, applies immediately.
						base.Visible = value;
					}
				}
			}
		}

		public ObjectUnlockView()
		{
			InitLayout();
		}

		public void Hide()
		{
			// The id is cleared before the fade begins, so the closing panel no longer carries the
			// old lock.
			lockId = 0;
			Visible = false;
		}

		public void Show(int _lockId)
		{
			lockId = _lockId;
			// The message is cleared so that text typed for an earlier lock is not sent with the
			// new one.
			textArea.Text = "";
			Visible = true;
		}
		protected override void OnLoad(EventArgs e)
		{
			// The close icon and the cancel button share one handler, and both simply hide the
			// panel.
			closeIcon.MouseUp += CloseIcon_MouseUp;
			cancelBtn.MouseUp += CloseIcon_MouseUp;
			takeLockBtn.MouseUp += TakeLockBtn_MouseUp;
			forceTakeLockBtn.MouseUp += ForceTakeLockBtn_MouseUp;
			base.OnLoad(e);
		}

		protected override void OnUnLoad(EventArgs e)
		{
			closeIcon.MouseUp -= CloseIcon_MouseUp;
			cancelBtn.MouseUp -= CloseIcon_MouseUp;
			takeLockBtn.MouseUp -= TakeLockBtn_MouseUp;
			forceTakeLockBtn.MouseUp -= ForceTakeLockBtn_MouseUp;
			base.OnUnLoad(e);
		}

		private void CloseIcon_MouseUp(object sender, MouseEventArgs e)
		{
			Hide();
		}

		private void ForceTakeLockBtn_MouseUp(object sender, MouseEventArgs e)
		{
			// Takes the lock without approval, sending the current message text and lockId; the
			// panel hides whether or not a tray client exists.
			PrilatixApplication.PrilatixInstance.TrayClient?.WebSocketTakeLock(new Cdesk.GRPC.RawData { Data = Newtonsoft.Json.JsonConvert.SerializeObject(new WebSocketJson.TakeRecordLock() { message = textArea.Text, _lock = lockId }) });
			Hide();
		}

		private void InitLayout()
		{
			Style = "FadeInNotificationPanel";
			// Setting base.Visible directly bypasses the counter and the fade while the panel is
			// built.
			base.Visible = false;

			border = new Panel { Style = "NotificationDropShadow", BackgroundColor = PrilatixColors.DefaultBackground, }
				.Rounded(6)
				.Margin(2, 2, 2, 2);

			layout = new DynamicLayout();
			layout.Rounded(6);

			Padding = new Padding(10, 10);
			layout.Padding = Padding;
			// Cells are spaced 3 px apart horizontally and 6 px apart vertically.
			layout.DefaultSpacing = new Size(3, 6);

			lockIcon = new ImageView { Image = ResourcesManager.GetImage("ico-unlock-grey") };

			label = new Label
			{
				Font = FormHelper.PoppinsRegular11,
				BackgroundColor = Colors.Transparent,
				TextColor = PrilatixColors.DefaultForeground,
				Text = Prilatix.Language.Translate("record_take_lock"),
			};

			closeIcon = new ImageView
			{
				Image = ResourcesManager.GetImage("ico-close"),
				Cursor = Cursors.Pointer,
			};

			// A 1 px high panel in the border colour acts as the separator under the title row.
			line = new Panel
			{
				Height = 1,
				BackgroundColor = PrilatixColors.DefaultBorder,
			};

			subTitle = new Label
			{
				Font = FormHelper.PoppinsRegular,
				BackgroundColor = Colors.Transparent,
				TextColor = PrilatixColors.DefaultForeground,
				Text = Prilatix.Language.Translate("record_lock_message_for_user"),
			};

			textArea = new TextArea
			{
				BackgroundColor = Colors.Transparent,
				Font = FormHelper.PoppinsRegular,
			};
			textArea.SetPlainEditableStyle();

			takeLockBtn = new RoundedImageButton(4)
			{
				Image = ResourcesManager.GetImage("ico-unlock"),
				Text = Prilatix.Language.Translate("record_lock_take_with_approval"),
				BackgroundColor = PrilatixColors.WSUnlockBtnBackground,
				TextColor = PrilatixColors.WSUnlockBtnForeground,
				Cursor = Cursors.Pointer,
			};
			forceTakeLockBtn = new RoundedImageButton(4)
			{
				Image = ResourcesManager.GetImage("ico-unlock"),
				Text = Prilatix.Language.Translate("record_lock_take_without_approval"),
				BackgroundColor = PrilatixColors.WSUnlockBtnBackground,
				TextColor = PrilatixColors.WSUnlockBtnForeground,
				Cursor = Cursors.Pointer,
			};

			cancelBtn = new RoundedImageButton(4)
			{
				Image = ResourcesManager.GetImage("ico-close"),
				Text = Prilatix.Language.Translate("prilatix_default_cancel_lbl"),
				BackgroundColor = PrilatixColors.ListingBackground,
				TextColor = PrilatixColors.WSUnlockBtnForeground,
				Cursor = Cursors.Pointer,
			};

			layout.BeginVertical();
			layout.BeginHorizontal();
			layout.Add(lockIcon, false, false);
			layout.Add(label, true, true);
			layout.Add(closeIcon, false, false);
			layout.EndHorizontal();
			layout.EndVertical();

			layout.BeginVertical();
			layout.Add(line, true, true);
			layout.EndVertical();

			layout.BeginVertical();
			layout.Add(subTitle, true, true);
			layout.EndVertical();

			layout.BeginVertical();
			layout.Add(subTitle, true, true);
			layout.EndVertical();

			layout.BeginVertical();
			// The transparent text area sits inside a rounded stack with 1 px padding, so the
			// field background shows as a thin frame around it.
			layout.Add(new StackLayout
			{
				Padding = 1,
				Tag = 5,
				Style = "rounded",
				BackgroundColor = PrilatixColors.FieldBackground,
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
				Items = { new StackLayoutItem { Control = textArea, Expand = true } },
			}, true, true);
			layout.EndVertical();


			// The buttons are stacked vertically at their natural sizes.
			layout.BeginVertical();
			layout.Add(takeLockBtn, false, false);
			layout.Add(forceTakeLockBtn, false, false);
			layout.EndVertical();


			Panel1 = border;
			Panel2 = layout;
		}

		private void TakeLockBtn_MouseUp(object sender, MouseEventArgs e)
		{
			// Takes the lock with approval, using the same JSON payload as the forced take but a
			// different tray client call.
			PrilatixApplication.PrilatixInstance.TrayClient?.WebSocketTakeWithPerm(new Cdesk.GRPC.RawData { Data = Newtonsoft.Json.JsonConvert.SerializeObject(new WebSocketJson.TakeRecordLock() { message = textArea.Text, _lock = lockId }) });
			Hide();
		}
	}
}
