/*
 * Shows the outcome of a bulk operation on a list of items as one row per item, then lets the user
 * pick between two follow-up actions. The constructor stores the title and dataset and builds the
 * layout lazily through the property getters. OnShown centres the dialog over the main form and
 * runs ProcessDataset. ProcessDataset adds the rows in dataset order on the UI thread and calls
 * CmdbCi.PostSave when the items are CmdbCi. It then hides the progress bar and adds the Continue
 * and End buttons, which run ContinueAction or FinishAction and close the dialog.
 * CopyCustomProperties and CopyValues are static helpers that do not touch the dialog's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;

namespace RenlaVio
{
    public class BulkSaveDialog<T,R> : Dialog where T : IDatabaseObject, IOfflineObject, IListItem, new()
    {
        private StackLayout _contentLayout;
        private Panel _line;
        private ProgressBar _progressBar;
        private StackLayout _stackLayout;
        private Label _subTitle;
        private Label _title;
        /// <summary>
        /// Translated once per instance; it serves both as the window title and, with "..."
        /// appended, as the subtitle label.
        /// </summary>
        private string subTitle = Language.Translate("cdesk_syncing");
        private string apiPathPost;
        private string apiPathGet;
        private List<T> dataSet;
        private string title;

        /// <summary>
        /// The rows from AddRow are appended here, and StackLayout wraps it in a Scrollable so long
        /// datasets scroll instead of growing the dialog.
        /// </summary>
        public StackLayout ContentLayout
        {
            get
            {
                return _contentLayout ?? (_contentLayout = new StackLayout
                {
                    BackgroundColor = ColorHelper.White,
                    Orientation = Orientation.Vertical,
                    Padding = new Padding(10),
                    Spacing = 15
                });
            }
        }

        /// <summary>
        /// Run by the positive button before the dialog closes; null means the button only closes.
        /// </summary>
        public Action ContinueAction { get; set; }

        public Action FinishAction { get; set; }


        public Func<object, String> GetApiPathPost { get; set; }

        private Label DialogTitle
        {
            get
            {
                return _title ?? (_title = new Label
                {
                    TextColor = ColorHelper.CdeskDark,
                    Font = FormHelper.SectionTitleFont,
                    Text = title,
                    TextAlignment = TextAlignment.Left
                });
            }
        }

        private Panel Line
        {
            get
            {
                return _line ?? (_line = new Panel
                {
                    Height = 2,
                    BackgroundColor = ColorHelper.CdeskOrange
                });
            }
        }

        /// <summary>
        /// Indeterminate while rows are being added; ProcessDataset hides it once every row is in
        /// place.
        /// </summary>
        private ProgressBar ProgressBar
        {
            get
            {
                return _progressBar ?? (_progressBar = new ProgressBar
                {
                    Indeterminate = true,
                    Width = 200,
                    Height = 20,
                    Style = "unified"
                });
            }
        }

        /// <summary>
        /// The items stack in the order listed, and only the scrollable row list expands, so extra
        /// dialog height all goes to the rows.
        /// </summary>
        private StackLayout StackLayout
        {
            get
            {
                return _stackLayout ?? (_stackLayout = new StackLayout
                {
                    BackgroundColor = ColorHelper.White,
                    Orientation = Orientation.Vertical,
                    Padding = 20,
                    Spacing = 5,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        DialogTitle,
                        SubTitle,
                        Line,
                        new StackLayoutItem
                        {
                            Control = new Scrollable
                            {
                                Content = ContentLayout,
                                ExpandContentHeight = true,
                                ExpandContentWidth = true,
                                Border = BorderType.None
                            },
                            Expand = true
                        },
                        ProgressBar
                    }
                });
            }
        }

        private Label SubTitle
        {
            get
            {
                return _subTitle ?? (_subTitle = new Label
                {
                    TextColor = ColorHelper.CdeskDark,
                    Font = FormHelper.CellHeaderFont,
                    Text = subTitle + "...",
                    TextAlignment = TextAlignment.Left
                });
            }
        }

        /// <summary>
        /// The title argument feeds the large DialogTitle label, while the window caption uses the
        /// translated subtitle.
        /// </summary>
        public BulkSaveDialog(string title, string apiPathPost, string apiPathGet,List<T> dataSet)
        {
            BackgroundColor = ColorHelper.White;
            Title = subTitle;
            this.title = title;
            this.apiPathPost = apiPathPost;
            this.apiPathGet = apiPathGet;
            this.dataSet = dataSet;
            MinimumSize = new Size(430, 430);
            // This must come after the fields are assigned, because building StackLayout creates
            // DialogTitle, which reads title only once at creation.
            Content = StackLayout;
        }

        /// <summary>
        /// Fetches the stored CI from apiPathGet plus the id and uses its property tree as the
        /// template. Each base property takes the value from cmdbCi's entry with the same property,
        /// value and base-property ids. Entries without an id in cmdbCi are then appended, and the
        /// merged tree replaces cmdbCi.Properties.
        /// </summary>
        public static void CopyCustomProperties(CmdbCi cmdbCi, string apiPathGet)
        {
            var z = ApiPortal.Get<CmdbCi>(apiPathGet + cmdbCi.id);
            foreach (var prop in z.Properties)
            {
                //copy existing values
                foreach (var val in prop.values)
                {
                    foreach (var bp in val.baseproperties)
                    {
                        try
                        {
                            // A missing property makes the inner Where throw, and a missing base
                            // property makes .value throw a null reference; the catch then leaves
                            // the fetched value in place.
                            bp.value = cmdbCi.Properties.Where(arg => arg.id == prop.id).Select(arg => arg.values).FirstOrDefault()
                                    .Where(arg => arg.id == val.id).SelectMany(arg => arg.baseproperties)
                                    .FirstOrDefault(arg => arg.id == bp.id)
                                    .value;
                        }
                        catch { }
                    }
                }
                //add new custom properties
                try
                {
                    // Values whose id is null are new in cmdbCi; if no matching property exists
                    // the chain yields null, foreach throws, and the catch skips the additions.
                    foreach (var iv in cmdbCi.Properties?.Where(arg => arg.id == prop.id)?.FirstOrDefault()?.values?.Where(arg => !arg.id.HasValue)?.ToList())
                    {
                        prop.values.Add(iv);
                    }
                }
                catch { }
            }
            cmdbCi.Properties = z.Properties.ToList();
            z = null;
        }

        /// <summary>
        /// Copies every public property that is both readable and writable on the static type T,
        /// skipping null source values so they never overwrite the target. For example, a null
        /// source name leaves the target's "a" as it was.
        /// </summary>
        public static void CopyValues<T>(T target, T source)
        {
            foreach (var prop in typeof(T).GetProperties().Where(prop => prop.CanRead && prop.CanWrite))
            {
                var value = prop.GetValue(source, null);
                if (value != null)
                    prop.SetValue(target, value, null);
            }
        }

        /// <summary>
        /// The dialog disposes itself once it closes, so each use needs a new instance.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            this.DetachAndDispose();
            Dispose();
        }

        /// <summary>
        /// Processing starts only after the dialog is shown, so rows appear while it is visible.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (PrilatixApplication.PrilatixInstance.Form != null)
            {
                // Centres on the main form: a form at (100,50) sized 800x600 puts a 430x430 dialog
                // at (285,135).
                Location = new Point(PrilatixApplication.PrilatixInstance.Form.Location.X + PrilatixApplication.PrilatixInstance.Form.Width / 2 - Width / 2,
                                     PrilatixApplication.PrilatixInstance.Form.Location.Y + PrilatixApplication.PrilatixInstance.Form.Height / 2 - Height / 2);
            }
            await ProcessDataset();
        }

        /// <summary>
        /// Builds one row with a status icon, a tooltip holding the full text plus the message or
        /// error, and a label with the text cut to length.
        /// </summary>
        void AddRow(T item)
        {
            var lay = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            var err = item.api_msg.GetErr();
            var msg = item.api_msg.GetMsg();
            var img = new ImageView
            {
                Size = new Size(16, 16)
            };
            // A null or empty error counts as success, giving the WsOn icon and the normal message
            // in the tooltip.
            if (String.IsNullOrEmpty(err))
            {
                img.Image = PrilatixForm.WsOn;
                lay.ToolTip = item.Text + "\n\n" + msg;
            }
            else
            {
                img.Image = PrilatixForm.WsOff;
                lay.ToolTip = item.Text + "\n\n" + err;
            }
            lay.Items.Add(img);
            // Texts over 50 characters show their first 48 plus "...", so a 60-character text
            // becomes 51 characters, while one of exactly 50 is shown whole.
            var text = item.Text.Length > 50 ? item.Text.Substring(0, 48) + "..." : item.Text;
            lay.Items.Add(new StackLayoutItem { Control = new Label { Text = text, TextColor = ColorHelper.CdeskDark }, Expand = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top });
            ContentLayout.Items.Add(new StackLayoutItem { Control = lay, Expand = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top });
        }

        /// <summary>
        /// Each task is created cold, then started and awaited one at a time, so rows are added
        /// strictly in dataset order.
        /// </summary>
        async Task ProcessDataset()
        {
            // Taken before any row is added and passed to PostSave as the start of the run.
            var started = DateTime.UtcNow;
            List<Task> tasks = new List<Task>();
            foreach (var item in dataSet)
            {
                // Each task only marshals AddRow onto the UI thread, because Eto controls must be
                // changed there.
                tasks.Add(new Task(() => Application.Instance.Invoke(() => AddRow(item))));
            }
            foreach (var task in tasks)
            {
                task.Start();
                await task;
            }
            if (typeof(T) == typeof(CmdbCi))
            {
                CmdbCi.PostSave(started);
            }

            // The buttons appear only after every row is in place, so neither action can run while
            // rows are still being added.
            Application.Instance.Invoke(() =>
            {
                ProgressBar.Visible = false;
                PositiveButtons.Add(new Button((sender, e) =>
                {
                    if (ContinueAction != null)
                    {
                        ContinueAction.Invoke();
                    }

                    // Both actions are cleared before closing, so neither can run again through
                    // this instance.
                    FinishAction = null;
                    ContinueAction = null;
                    Close();
                })
                {
                    Text = Language.Translate("cdesk_continueEditing"),
                    BackgroundColor = ColorHelper.CdeskOrange,
                    TextColor = ColorHelper.White,
                    Style = "rounded",
                    MinimumSize = new Size(150, 30),
                    Font = FormHelper.SansProRegular
                });

                // Mirrors the positive button but runs FinishAction.
                NegativeButtons.Add(new Button((sender, e) =>
                {
                    if (FinishAction != null)
                    {
                        FinishAction.Invoke();
                    }

                    FinishAction = null;
                    ContinueAction = null;
                    Close();
                })
                {
                    Text = Language.Translate("cdesk_endEditing"),
                    BackgroundColor = ColorHelper.PrilatixCyan,
                    TextColor = ColorHelper.White,
                    Style = "rounded",
                    MinimumSize = new Size(150, 30),
                    Font = FormHelper.SansProRegular
                });
            });
        }
    }
}
