/*
 * Shows a notification panel saying that a record is locked, with the lock holder text on a second
 * row and an unlock button that raises UnlockClicked. Show sets that text and makes the panel
 * visible. Hide makes it invisible, fading out first when the platform handler implements
 * IFadeAwayControl. showCount counts show requests, so a fade that finishes after a newer Show
 * leaves the panel visible. The panel starts hidden.
 */
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Views.FormField;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio.v2.Views
{
	public class ObjectLockView : GridPanel
	{
		private Panel border;
		private Label label;
		private DynamicLayout layout;
		private ImageView lockIcon;
		private RoundedImageButton unlockBtn;
		private Label userLabel;
		/// <summary>
		/// Incremented on every request to show; a pending fade-out compares against it before
		/// hiding.
		/// </summary>
		private int showCount;
		public event EventHandler UnlockClicked;

		public override bool Visible
		{
			get { return base.Visible; }
			set
			{
				// The counter goes up even when the panel is already visible, so a Show during a
				// fade still cancels the pending hide.
				if (value)
					showCount++;
				if (base.Visible != value)
				{
					// When hiding with fade support, the real hide is deferred until FadeAway
					// completes inside UI.Async.
					if (!value && this.Handler is IFadeAwayControl awayControl)
					{
						// Example: Hide at showCount 3 captures 3; if Show runs mid-fade, the
						// count becomes 4, so after the fade 3 != 4 and the panel stays visible.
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
								// If the fade throws, the panel is still hidden, unless it has
								// been shown again in the meantime.
								if (shownAtStart == showCount)
									base.Visible = value;
							}
						});
					}
					else
					{
						// Showing, or hiding without fade support, takes effect at once.
						base.Visible = value;
					}
				}
			}
		}

		public ObjectLockView()
		{
			InitLayout();
		}

		public void Hide()
		{
			Visible = false;
		}

		public void Show(string message)
		{
			// The text is set before the panel becomes visible, so it never shows stale text.
			userLabel.Text = message;
			Visible = true;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			unlockBtn.MouseUp += UnlockBtn_MouseUp;
		}

		protected override void OnUnLoad(EventArgs e)
		{
			unlockBtn.MouseUp -= UnlockBtn_MouseUp;
			base.OnUnLoad(e);
		}

		private void InitLayout()
		{
			Style = "FadeInNotificationPanel";
			// Setting base.Visible directly skips the counter and the fade during construction.
			base.Visible = false;

			border = new Panel { Style = "NotificationDropShadow", BackgroundColor = PrilatixColors.WSLockedBackground, }
				.Rounded(6)
				.Margin(2, 2, 2, 2);

			layout = new DynamicLayout();
			layout.Rounded(6);

			lockIcon = new ImageView { Image = ResourcesManager.GetImage("ico-lock") };

			label = new Label
			{
				Font = FormHelper.PoppinsRegular,
				BackgroundColor = Colors.Transparent,
				TextColor = PrilatixColors.WSLockedForeground,
				Text = Prilatix.Language.Translate("request_locked_by")
			};

			userLabel = new Label
			{
				Font = FormHelper.PoppinsRegular,
				BackgroundColor = Colors.Transparent,
				TextColor = PrilatixColors.WSLockedForeground,
			};

			unlockBtn = new RoundedImageButton(4)
			{
				Image = ResourcesManager.GetImage("ico-unlock"),
				Text = Prilatix.Language.Translate("record_unlock"),
				BackgroundColor = PrilatixColors.DefaultBackground,
				TextColor = PrilatixColors.DefaultForeground,
				Cursor = Cursors.Pointer,
			};

			Padding = new Padding(10, 10);

			layout.Padding = Padding;
			layout.BeginVertical();
			layout.BeginHorizontal();
			// Icon and button keep their natural size while the label takes the remaining width;
			// the holder text gets its own row indented by 10 px.
			layout.Add(lockIcon, false, false);
			layout.Add(label, true, true);
			layout.Add(unlockBtn, false, false);
			layout.EndHorizontal();
			layout.EndVertical();

			layout.BeginVertical(new Padding(10, 2));
			layout.Add(userLabel, true, true);
			layout.EndVertical();

			Panel1 = border;
			Panel2 = layout;
		}

		private void UnlockBtn_MouseUp(object sender, MouseEventArgs e)
		{
			UnlockClicked?.Invoke(this, EventArgs.Empty);
		}
	}
}
