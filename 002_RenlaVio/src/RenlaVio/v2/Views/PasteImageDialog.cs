/*
 * Modal prompt that shows an image above a filename box and reports whether the user confirmed.
 * The caller fills ImageView, shows the dialog, and reads SaveClicked and FileName after it
 * closes. The text box is two-way bound to FileName, so the Add handler only has to check that
 * property. Add refuses to close while FileName is null or empty, and Cancel closes with
 * SaveClicked false.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Views
{
    internal class PasteImageDialog : Dialog
    {
        ImageView imageView;
        StackLayout layout;
        Panel textBorder;
        TextBox textBox;

        public string FileName { get; set; }
        /// <summary>
        /// Exposed so the caller can set the preview image. It is assigned inside InitLayout, which
        /// the constructor runs.
        /// </summary>
        public ImageView ImageView => imageView;
        /// <summary>
        /// Becomes true only when Add passes validation. Cancel sets it back to false.
        /// </summary>
        public bool SaveClicked { get; private set; }

        public PasteImageDialog()
        {
            Title = Prilatix.Language.Translate("prilatix_media_add");
            InitLayout();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Puts the caret in the filename box once the window is visible, so the user can type
            // a name straight away.
            textBox.Focus();
        }

        void InitLayout()
        {
            BackgroundColor = PrilatixColors.DefaultBackground;

            textBox = new TextBox { BackgroundColor = PrilatixColors.FieldBackground };
            textBox.MaterialDesignFilledTextBox(Prilatix.Language.Translate("filename"));
            textBox.Bind(c => c.Text, this, m => m.FileName);
            // The 1-pixel padding lets the panel's background show as a thin frame around the box,
            // which is how the error color appears when validation fails.
            textBorder = new Panel { Content = textBox, Padding = 1 };

            layout = new StackLayout()
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Padding(10),
                Spacing = 5,
                Items = {
                    new StackLayoutItem{Control = imageView = new ImageView(), Expand = true},
                    textBorder
                }
            };

            Content = layout;

            PositiveButtons.Add(new Button((s, e) =>
            {
                if (string.IsNullOrEmpty(FileName))
                {
                    textBorder.BackgroundColor = PrilatixColors.NotificationBoxError;
                    return;
                }

                SaveClicked = true;
                Close();
            })
            {
                Style = "MaterialDesignRaisedDarkButton",
                Text = Prilatix.Language.Translate("prilatix_default_add"),
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White
            });

            NegativeButtons.Add(new Button((s, e) =>
            {
                SaveClicked = false;
                Close();
            })
            {
                Style = "MaterialDesignRaisedDarkButton",
                Text = Prilatix.Language.Translate("prilatix_default_cancel_lbl"),
                BackgroundColor = PrilatixColors.ButtonBackground1,
                TextColor = PrilatixColors.DefaultForeground
            });
        }
    }
}
