/*
 * Shows a message with a confirm button and a cancel button, and the dialog is owned by the main
 * form. Each button runs its optional action and then closes. Colours and an optional image are
 * set through write-only or set-once properties. HideNegativeButton and ShowNeutralButton are read
 * only in OnShown, so they must be set before the dialog is shown. The neutral button sets
 * NeutralPressed and closes without running either action.
 */
using System;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class DialogOkCancel : Dialog
    {
        #region Fields

        private string message;

        #endregion

        #region Constructors

        public DialogOkCancel(string title, string message, string positiveButtonLbl = "OK", string negativeButtonLbl = "cancel")
        {
            Title = title;
            this.message = message;

            // Only the literal default "cancel" is replaced by the translated label; any other
            // value, and the positive label "OK", are used as given.
            if (negativeButtonLbl == "cancel")
            {
                negativeButtonLbl = Language.Translate("prilatix_default_cancel_lbl");
            }

            Owner = PrilatixApplication.PrilatixInstance.Form;

            ShowInTaskbar = false;
            BackgroundColor = ColorHelper.CdeskDark;
            // StackLayout builds Message, which reads the message field, so message has to be
            // assigned before this line.
            Content = StackLayout;
            Resizable = false;
            MinimumSize = new Size(400, 100);

            // A null PositiveAction just closes; an action that throws stops the close, because
            // Close comes after it.
            PositiveButtons.Add(new Button(delegate
            {
                if (PositiveAction != null)
                {
                    PositiveAction.Invoke();
                }
                Close();
            })
            {
                Text = positiveButtonLbl,
                BackgroundColor = ColorHelper.White,
                TextColor = ColorHelper.CdeskDark,
                Style ="orange",
                Font = FormHelper.SansProRegular
            });

            NegativeButtons.Add(new Button(delegate
            {
                if (NegativeAction != null)
                {
                    NegativeAction.Invoke();
                }
                Close();
            })
            {
                Text = negativeButtonLbl,
                BackgroundColor = ColorHelper.White,
                TextColor = ColorHelper.CdeskDark,
                Style = "orange",
                Font = FormHelper.SansProRegular
            });
        }

        #endregion

        #region Properties

        /// <summary>
        /// Write-only. It sets the dialog and layout background, and makes the text of the buttons
        /// that exist at that moment the same colour. The neutral button, added later in OnShown,
        /// keeps its own colours.
        /// </summary>
        public Color Color1
        {
            set
            {
                BackgroundColor = value;
                StackLayout.BackgroundColor = value;
                foreach (var button in NegativeButtons)
                {
                    button.TextColor = value;
                }

                foreach (var button in PositiveButtons)
                {
                    button.TextColor = value;
                }
            }
        }

        public Color Color2
        {
            set
            {
                // Colours the message label, which is created here if it does not exist yet.
                Message.TextColor = value;
            }
        }

        public bool HideNegativeButton { get; set; }

        public ImageView ImageView
        {
            get { return imageView; }
            set
            {
                // Inserted at index 0 so the image sits above the message. Setting it a second
                // time throws instead of adding another image.
                if (imageView == null)
                {
                    imageView = value;
                    StackLayout.Items.Insert(0, imageView);
                }
                else
                {
                    throw new Exception("Image already set");
                }
            }
        }

        public Action NegativeAction { get; set; }

        /// <summary>
        /// True only when the neutral button closed the dialog; both the positive and the negative
        /// button leave it false.
        /// </summary>
        public bool NeutralPressed { get; private set; }

        public Action PositiveAction { get; set; }

        public bool ShowNeutralButton { get; set; }

        #endregion

        #region overrides

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

           FormHelper.DetachAndDispose(this);
            this.Dispose();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (HideNegativeButton)
            {
                // The buttons are cleared before the neutral button is added, so setting both
                // flags leaves only the neutral button.
                NegativeButtons.Clear();
            }

            if (ShowNeutralButton)
            {
                NegativeButtons.Add(new Button(delegate
                {
                    NeutralPressed = true;
                    Close();
                })
                {
                    // Uses the same translated cancel text as the negative button, but sets
                    // NeutralPressed and runs no action.
                    Text = Language.Translate("prilatix_default_cancel_lbl"),
                    BackgroundColor = ColorHelper.White,
                    TextColor = ColorHelper.CdeskDark,
                    Style = "orange",
                    Font = FormHelper.SansProRegular
                });
            }


            if (PrilatixApplication.PrilatixInstance.Form != null)
            {
                // Centres the dialog on the main form: a form at (100,100) sized 1000x800 and a
                // 400x200 dialog give (400,400).
                this.Location = new Point(PrilatixApplication.PrilatixInstance.Form.Location.X + PrilatixApplication.PrilatixInstance.Form.Width / 2 - this.Width / 2, PrilatixApplication.PrilatixInstance.Form.Location.Y + PrilatixApplication.PrilatixInstance.Form.Height / 2 - this.Height / 2);
            }
            else
            {
                // Without a main form, the dialog's top-left corner is placed at the centre of the
                // working area, e.g. (960,520) on a 1920x1040 area.
                this.Location = new Eto.Drawing.Point((int) Screen.WorkingArea.Width / 2, (int) Screen.WorkingArea.Height / 2);

            }

        }

        #endregion

        #region Methods

        private Label _message;
        private StackLayout _stackLayout;

        private Label Message
        {
            get
            {
                // A null or empty message shows the translated default save text instead.
                return _message ?? (_message = new Label
                {
                    TextColor = ColorHelper.White,
                    Text = string.IsNullOrEmpty(message)
                        ? Language.Translate("prilatix_default_saveDialog")
                        : message,
                    TextAlignment = TextAlignment.Center
                });
            }
        }

        private StackLayout StackLayout
        {
            get
            {
                return _stackLayout ??
                       (_stackLayout = new StackLayout
                       {
                           BackgroundColor = ColorHelper.CdeskDark,
                           Padding = new Padding(20),
                           VerticalContentAlignment = VerticalAlignment.Stretch,
                           HorizontalContentAlignment = HorizontalAlignment.Stretch,

                           Items =
                           {
                               Message
                           },
                       });
            }
        }

        private ImageView imageView;

        #endregion
    }
}
