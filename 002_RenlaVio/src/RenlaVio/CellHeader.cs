/*
 * Builds the header row of a form section: a title label, an optional add button for multivalue
 * properties, and a two-part coloured underline. The property and refresh callback come in through
 * the constructor and are only read when InitView runs. The add button deep-copies the first
 * existing value, clears its id and base property contents, appends the copy, and then calls the
 * refresh callback so the caller can rebuild the view. Title reads and writes run on the UI
 * thread.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using System;

namespace RenlaVio
{
    public class CellHeader : Cell
    {
        private Button button;
        /// <summary>
        /// Optional. When it is null, InitView creates no add button.
        /// </summary>
        private CustomProperty property;
        /// <summary>
        /// Called after a new value is appended. The header itself does not redraw, so the caller
        /// must rebuild it here.
        /// </summary>
        private Action refreshAction;

        public CellHeader(Panel context, StackLayout parent, CustomProperty property = null, Action refreshAction = null) : base(context, parent)
        {
            this.property = property;
            this.refreshAction = refreshAction;
        }

        public override object Data { get; set; }

        public string Title
        {
            get
            {
                string result = "";
                // Invoke blocks until the UI thread has run the lambda, so result already holds
                // the label text when it is returned.
                Application.Instance.Invoke(() =>
                {
                    result = TitleView.Text;
                });
                return result;
            }
            set
            {
                Application.Instance.Invoke(() =>
                {
                    // Skips the write once the label is gone, so a late title update after
                    // disposal does nothing.
                    if (TitleView == null || TitleView.IsDisposed)
                    {
                        return;
                    }
                    TitleView.Text = value;
                });
            }
        }

        public override EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        /// <summary>
        /// Write-only. It forwards to Title so the text still goes through the UI-thread path.
        /// </summary>
        public override string ViewTitle
        {
            set
            {
                Title = value;
            }
        }

        public override void InitView()
        {
            TitleView.Font = FormHelper.CellHeaderFont;
            TitleView.TextColor = ColorHelper.Black;
            Layout.Add(TitleView, true, true);
            Layout.Padding = new Padding(10, 3, 10, 2);
            // The button appears only while the count is below the limit, and a null limit counts
            // as 0, so no button appears. With limit 3 and 2 values the button is shown; with 3
            // values it is not. The check runs only here, so the refresh callback must rebuild the
            // header for the limit to be checked again.
            if (property != null && property.multivalue && property.values.Count < (property.multivalue_limit ?? 0))
            {
                button = new Button()
                {
                    Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small.plus-square-o.png"),
                };
                button.Click += (sender, e) =>
                {
                    // The JSON round-trip gives a copy that is independent of values[0], so
                    // clearing fields below leaves the source untouched. It relies on values
                    // holding at least one entry.
                    var newValue = JsonConvert.DeserializeObject<CustomProperty.Value>(JsonConvert.SerializeObject(property.values[0]));
                    // Cleared so the copy does not carry the source value's id.
                    newValue.id = null;
                    foreach (var item in newValue.baseproperties)
                    {
                        item.value = null;
                        // Each base property gets its own new empty list, so no attachments are
                        // shared with the source.
                        item.file_list = new System.Collections.Generic.List<Prilatix.Attachment>();
                    }
                    property.values.Add(newValue);
                    if (refreshAction != null)
                    {
                        refreshAction();
                    }
                };
                Layout.Add(button, false, false);
            }
            else
            {
                button = null;
            }

            // The underline is a fixed 150-wide orange segment followed by a border-coloured bar
            // that expands to fill the rest of the width.
            var v = new StackLayout()
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new Panel()
                    {
                        BackgroundColor = ColorHelper.CdeskOrange,
                        Height = 2,
                        Width = 150,
                    },
                    new StackLayoutItem()
                    {
                        Control = new Panel()
                        {
                            BackgroundColor = ColorHelper.WelvaVik_BorderColor,
                            Height = 2,
                            Width = -1
                        },
                        Expand = true
                    }
                }
            };
            // Stretches horizontally but not vertically, so the line stays 2 pixels tall.
            Layout.Add(v, true, false);
        }
    }
}
