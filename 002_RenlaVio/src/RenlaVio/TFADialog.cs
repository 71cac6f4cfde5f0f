/*
 * Small popup that collects a numeric two-factor code. Code is set only when OK is pressed. The
 * dialog also closes on its own when it loses activation, which leaves Code null. LoginAction
 * reads Code after showing the dialog and treats a null or empty value as a cancelled login.
 */
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
	public partial class LoginForm
	{
		internal class TFADialog : TransparentDialog
		{
			private GridPanel gridPanel;
			private StackLayout stackLayout;
			private RenlaVio.v2.Controls.TextBox textBox;

			private Eto.Forms.Button button;

			/// <summary>
			/// Set only by the OK handler; any other way of closing leaves it null.
			/// </summary>
			public string Code { get; private set; }

			public TFADialog()
			{
				// Clicking away closes the dialog, which LoginAction then handles as a cancelled
				// login.
				CloseOnDeactivated = true;

				textBox = new RenlaVio.v2.Controls.TextBox()
				{
					Mode = RenlaVio.v2.Controls.TextBox.InputMode.Number,
					Placeholder = "2FA code",
					PlaceholderFont = FormHelper.PoppinsItalic,
					Font = FormHelper.PoppinsRegular,
					TextColor = PrilatixColors.DefaultForeground
				};

				button = new Eto.Forms.Button(
					(s, e) =>
					{
						// Code is copied before Close, so it can still be read once the dialog is
						// gone.
						this.Code = textBox.Text;
						Close();
					}
				)
				{
					Text = "OK",
					BackgroundColor = ColorHelper.CdeskOrange,
					Style = "login",
					Font = FormHelper.PoppinsSemiBold,
					TextColor = Colors.White
				};

				stackLayout = new StackLayout
				{
					Orientation = Orientation.Horizontal,
					VerticalContentAlignment = VerticalAlignment.Center,
					HorizontalContentAlignment = HorizontalAlignment.Stretch,
					Spacing = 2,
					Padding = new Padding(0, 0, 2, 0),
					Items =
					{
                        new StackLayoutItem(){Control = textBox, Expand = true},
						button
					}
				};

				gridPanel = new GridPanel();

				var infoAreaStyle = new Eto.Forms.Panel
				{
					BackgroundColor = PrilatixColors.DefaultBackground,
					Style = "DropDownPanel",
				};

				infoAreaStyle.Margin(2, 1, 2, 2);
				stackLayout.Margin(2, 1, 2, 2);

				// Panel1 holds the background panel and Panel2 the input row; both got the same
				// margins above.
				gridPanel.Panel1 = infoAreaStyle;
				gridPanel.Panel2 = stackLayout;

				Content = gridPanel;
			}
		}
	}
}
