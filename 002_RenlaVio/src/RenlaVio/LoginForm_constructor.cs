/*
 * Builds the login layout. Reading the lazy widget properties here creates and wires each control
 * as it is placed: server, username, password, language, connector row, progress bar, then the
 * version and button row. After layout it applies the selected language to the labels, loads
 * connectors for the prefilled server and restores the last saved connector.
 */
using RenlaVio.v2.IStyle;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio
{
	public partial class LoginForm
	{ 
		public LoginForm(PrilatixTray tray)
		{
			this.tray = tray;
			authenticationService = new AuthenticationService();
			Style = "cdesk";
			Style = "login";
			BackgroundColor = ColorHelper.White;
			Resizable = false;

			// The connector gets its own panel so LoadConnectors can hide the whole row, not just
			// the dropdown.
			connectorBackground = new Panel
			{
				Content = Connector,
				Padding = 5,
				BackgroundColor = PrilatixColors.FieldBackground,
				Style = "rounded"
			};

			login = new Button
			{
				Text = "Login",
				TextColor = ColorHelper.White,
				BackgroundColor = ColorHelper.CdeskOrange,
				Style = "login",
				Font = FormHelper.PoppinsSemiBold,
				Command = new Command(LoginCommand_Executed)
			};

			cancel = new Button
			{
				Text = "Cancel",
				BackgroundColor = PrilatixColors.FieldBackground,
				TextColor = ColorHelper.CdeskDark,
				Style = "login",
				Font = FormHelper.PoppinsSemiBold,
				Command = new Command(CancelCommand_Executed)
			};
			var stackLayout = new StackLayout
			{
				Orientation = Orientation.Vertical,
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
				Spacing = 10,
				Padding = new Padding(20, 0, 20, 0),
				Items =
				{
					new StackLayoutItem(new ImageView
					{
						Image = Bitmap.FromResource("RenlaVio.Resources.cdesk_slogan.png")
					}),

					new Panel
					{
						Content = Server,
						Padding = 5,
						BackgroundColor = PrilatixColors.FieldBackground,
						Style = "rounded"
					},

					new Panel
					{
						Content = Username,
						Padding = 5,
						BackgroundColor = PrilatixColors.FieldBackground,
						Style = "rounded"
					},

					new Panel
					{
						Content = Password,
						Padding = 5,
						BackgroundColor = PrilatixColors.FieldBackground,
						Style = "rounded"
					},

					new Panel
					{
						Content = ComboBox,
						Padding = 5,
						BackgroundColor = PrilatixColors.FieldBackground,
						Style = "rounded"
					},

					connectorBackground,

					ProgressBar,

					new StackLayoutItem{Expand = true},
					new StackLayout
					{
						Orientation = Orientation.Horizontal,
						HorizontalContentAlignment = HorizontalAlignment.Right,
						Spacing = 10,
						Padding = new Padding(0, 5, 0, 10),
						Items =
						{
							new StackLayoutItem(new Label
							{
								Text = Prilatix.Version.LocalVer,
								Font = FormHelper.PoppinsItalic,
								TextColor = PrilatixColors.DefaultForeground,
								VerticalAlignment = VerticalAlignment.Bottom
							})
							{
								// Puts the version label at the bottom centre of its slot; the
								// expanding item after it pushes both buttons to the right.
								VerticalAlignment = VerticalAlignment.Bottom,
								HorizontalAlignment = HorizontalAlignment.Center
							},
							new StackLayoutItem{Expand = true},
							login,
							cancel
						}
					}
				}
			};
			Content = stackLayout;

			// Needed because the language dropdown's initial key is set before its change handler
			// is attached.
			SetLang();
			LoadConnectors();

			// Restores the saved connector only when a non-empty key was stored; SaveData writes
			// an empty string when a login used none.
			if(Preferences.GetString("", "connector") is { } s && !string.IsNullOrEmpty(s))
				Connector.SelectedKey = s;
		}
	}

}
