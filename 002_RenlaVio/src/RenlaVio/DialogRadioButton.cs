/*
 * Shows a borderless dialog with a title, a subtitle and one radio button per value, and reports
 * the first selection made. Each control property builds its control lazily on first access, and
 * the layout pulls in the labels and the radio list. Picking any radio raises SavePressed with
 * that item's key, its id as text, then closes the dialog, which disposes itself.
 */
using System;
using System.Collections.Generic;
using Prilatix;
using Prilatix.EventArgs;
using Eto.Forms;
using ValroRo;

namespace RenlaVio
{
    public class DialogRadioButton : Dialog
    {
        /// <summary>
        /// Receives the selected key string; it is raised only when a handler is attached.
        /// </summary>
        public EventHandler<Prilatix.EventArgs.Object> SavePressed { get; set; }

        private Label _title;
        private Label _subTitle;
        private StackLayout _stackLayout;
        private RadioButtonList _radioGroup;

        string title;
        string subtitle;
        List<InovaObject> values;

        private RadioButtonList RadioGroup
        {
            // RADIO BUTTON GROUP
            get
            {
                if (_radioGroup == null)
                {
                    _radioGroup = new RadioButtonList
                    {
                        Spacing = new Eto.Drawing.Size(20, 5),
                        TextColor = ColorHelper.White
                    };

                    // Attaching the handler inside the lazy getter means it is hooked once, when
                    // the list is first created.
                    _radioGroup.SelectedKeyChanged += _radioGroup_SelectedKeyChanged;
                }
                return _radioGroup;
            }
        }

        private StackLayout StackLayout
        {
            // BASE LAYOUT
            get
            {
                if (_stackLayout == null)
                {
                    // Building the layout reads TitleLbl, SubTitleLbl and RadioGroup, so all three
                    // controls are created here.
                    _stackLayout = new StackLayout
                    {
                        BackgroundColor = ColorHelper.CdeskDark,
                        Padding = 20,
                        Orientation = Orientation.Vertical,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Items =
                        {
                            TitleLbl,
                            SubTitleLbl,
                            RadioGroup
                        }
                    };
                }
                return _stackLayout;
            }
        }

        private Label SubTitleLbl
        {
            // SUBTITLE LABEL
            get
            {
                if (_subTitle == null)
                {
                    _subTitle = new Label
                    {
                        Text = subtitle,
                        Font = FormHelper.CelltitleFont
                    };
                }
                return _subTitle;
            }
        }

        private Label TitleLbl
        {
            // TITLE LABEL
            get
            {
                if (_title == null)
                {
                    _title = new Label
                    {
                        Text = title,
                        Font = FormHelper.CellHeaderFont
                    };
                }
                return _title;
            }
        }

        public DialogRadioButton(string title, string subtitle, List<InovaObject> values)
        {
            // INIT
            Owner = PrilatixApplication.PrilatixInstance.Form;
            ShowInTaskbar = false;
            this.values = values;

            // FORM INFO
            this.title = title;
            this.subtitle = subtitle;
            Title = title;

            // FORM VISUAL PROPS
            Resizable = false;
            WindowStyle = WindowStyle.None;
            BackgroundColor = ColorHelper.CdeskOrange;
            // Content is assigned only after title and subtitle are stored, because building the
            // layout creates the labels, which copy those fields as their text.
            Content = StackLayout;

            foreach (var i in values)
            {
                // Each value becomes a radio whose text is its value and whose key is its id as a
                // string; that key is what SavePressed carries.
                RadioGroup.Items.Add(i.value, i.id.ToString());
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            // After the base close handling the dialog detaches and disposes itself, so an
            // instance is not reused after closing.
            FormHelper.DetachAndDispose(this);
            Dispose();
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            if (PrilatixApplication.PrilatixInstance.Form != null)
            {
                // Centres the dialog over the main form once its size is known. For a form at X
                // 100 with width 800 and a dialog width of 400, X = 100 + 400 - 200 = 300; Y
                // follows the same way from the heights.
                Location = new Eto.Drawing.Point(PrilatixApplication.PrilatixInstance.Form.Location.X + PrilatixApplication.PrilatixInstance.Form.Width / 2 - this.Width / 2, PrilatixApplication.PrilatixInstance.Form.Location.Y + PrilatixApplication.PrilatixInstance.Form.Height / 2 - this.Height / 2);
            }
        }

        // VALUE IS CHOSEN
        private void _radioGroup_SelectedKeyChanged(object sender, System.EventArgs e)
        {
            // Any selection change counts as the choice, so there is no confirm step: the key is
            // reported and the dialog closes immediately.
            SavePressed?.Invoke(this, new Prilatix.EventArgs.Object(RadioGroup.SelectedKey));
            Close();
        }
    }
}
