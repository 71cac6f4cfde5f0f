/*
 * Builds the overlay shown when there is no network connection: a translucent backdrop with a
 * centred column holding an error message box, a retry button and a continue-offline button. Both
 * buttons start a new connection check, and continue-offline first hides the offline message on
 * the main form. Button handlers are attached in OnLoad and removed in OnUnLoad, so the buttons
 * respond only while the view is loaded. UpdateMessage rewrites the message to append the
 * configured server name.
 */
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Views;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio.v2.Views
{
	public class NoConnectionView : GridPanel
	{
		private Panel background;
		private RoundedImageButton forceContinueBtn;
		private Label label;
		private RoundedImageButton retryBtn;
		private StackLayout stackLayout;

		public NoConnectionView()
		{
			InitLayout();
		}

		/// <summary>
		/// The offline message is hidden before the check, so the user can carry on even if the
		/// check fails; the check still runs afterwards.
		/// </summary>
		private async void ForceContinueBtn_Clicked(object sender, EventArgs e)
		{
			PrilatixApplication.PrilatixInstance?.Main?.HideOfflineMsg();

			await Prilatix.InternetAccess.CheckConnection();
		}

		private void InitLayout()
		{
			background = new Panel();

			stackLayout = new StackLayout();

			background.BackgroundColor = PrilatixColors.DefaultBorder;
			// At 0.8 opacity, whatever lies behind the overlay stays faintly visible.
			background.SetOpacity(0.8);

			stackLayout.Spacing = 8;
			stackLayout.Padding = new Padding(0, 16);
			stackLayout.VerticalContentAlignment = VerticalAlignment.Center;
			stackLayout.HorizontalContentAlignment = HorizontalAlignment.Center;
			stackLayout.Orientation = Orientation.Vertical;

			// The message box is built first so that it becomes the top item of the column, above
			// both buttons.
			var content = InitMessageLayout();

			retryBtn = new RoundedImageButton(5)
			{
				Text = Prilatix.Language.Translate("prilatix_try_again_lbl"),
				Image = ResourcesManager.GetImage("ico-refresh"),
				BackgroundColor = PrilatixColors.NotificationBoxSuccess,
				TextColor = Colors.White,
				Padding = new Padding(20, 5),
			};

			// The label is the translated continue text followed by a fixed " offline" suffix.
			forceContinueBtn = new RoundedImageButton(5)
			{
				Text = Prilatix.Language.Translate("prilatix_default_continue_lbl") + " offline",
				BackgroundColor = PrilatixColors.ListingBorder,
				TextColor = Colors.White,
				Padding = new Padding(20, 5),
			};

			stackLayout.Items.Add(content);
			stackLayout.Items.Add(retryBtn);
			stackLayout.Items.Add(forceContinueBtn);

			// The backdrop goes into Panel1 and the centred column into Panel2.
			Panel1 = background;
			Panel2 = stackLayout;
		}

		private GridPanel InitMessageLayout()
		{
			var message = new GridPanel() { Style = "FadeInNotificationPanel" };

			// An error-coloured, shadowed panel with a 2 px margin forms the frame behind the
			// rounded label layout.
			var border = new Panel() { Style = "NotificationDropShadow", BackgroundColor = PrilatixColors.NotificationBoxError, }
				.Rounded(6)
				.Margin(2, 2, 2, 2);

			var layout = new Panel()
				.Rounded(6);

			label = new Label
			{
				Font = FormHelper.PoppinsRegular,
				BackgroundColor = Colors.Transparent,
				TextColor = Colors.White,
				Text = Prilatix.Language.Translate("prilatix_no_network_connection_lbl")
			};

			// This sets the view's own padding and then reuses it for the inner layout, so both
			// get 10 px on each side.
			Padding = new Padding(10, 10);

			layout.Padding = Padding;
			layout.Content = label;

			message.Panel1 = border;
			message.Panel2 = layout;

			return message;
		}

		private async void RetryBtn_Clicked(object sender, EventArgs e)
		{
			await Prilatix.InternetAccess.CheckConnection();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Attaching here instead of in the constructor keeps the handlers paired with their
			// removal in OnUnLoad.
			retryBtn.Clicked += RetryBtn_Clicked;
			forceContinueBtn.Clicked += ForceContinueBtn_Clicked;
		}

		protected override void OnUnLoad(EventArgs e)
		{
			retryBtn.Clicked -= RetryBtn_Clicked;
			forceContinueBtn.Clicked -= ForceContinueBtn_Clicked;
			base.OnUnLoad(e);
		}

		public void UpdateMessage()
		{
			if (label != null)
			{
				// For example, a Server of "srv1" gives the translated text followed by " - srv1".
				// A null server appends nothing, because string concatenation treats null as
				// empty. A whitespace-only value is appended unchanged.
				string msg = Prilatix.PrilatixApp.Config?.Server;

				if (!String.IsNullOrWhiteSpace(msg))
				{
					msg = $" - {msg}";
				}

				label.Text = Prilatix.Language.Translate("prilatix_no_network_connection_lbl") + msg;
			}
		}
	}
}
