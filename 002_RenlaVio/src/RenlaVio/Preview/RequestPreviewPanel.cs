/*
 * Shows a request's values in a fixed pool of boxes that are made once and reused for each
 * request. InitAsync reads the column configuration off the UI thread, fills one box per usable
 * column in column order and hides the rest. The panel listens for local saves only while it is
 * loaded, and passes a save of the shown request on to OnChange on the UI thread.
 */
using Prilatix;
using RenlaVio.Controls;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Preview
{
    /// <summary>
    /// Preview of a request: one box per enabled column of the request listing, showing the
    /// column's value for the request. OnChange is raised when the shown request is saved locally,
    /// so the preview around it can reload.
    /// </summary>
    public class RequestPreviewPanel : Panel
    {
        /// <summary>
        /// Size of the box pool; columns beyond this count are not shown.
        /// </summary>
        public const int CacheSize = 50;

        private DynamicWrapLayout dynamicWrapLayout;
        private Scrollable scrollable;

        public event EventHandler OnChange;

        public Request Request { get; private set; }

        public RequestPreviewPanel()
        {
            InitControls();
        }

        public async Task InitAsync(Request request, CancellationToken cancelToken)
        {
            Request = request;

            // Only enabled columns that the ACL allows and that can read a value are shown, sorted
            // by Order; a missing configuration gives null.
            var columns = await Task.Run(() => ColumnsConfig.GetConfig(MenuManager.Section.Request)?.Columns
                .Where(arg => arg.Enabled && !arg.DisabledByAcl && arg.GetData != null)
                .OrderBy(arg => arg.Order)
                .ToList());
            // A cancelled call stops here, before any box is changed.
            cancelToken.ThrowIfCancellationRequested();

            var i = 0;
            if (request != null && columns != null)
            {
                foreach (var column in columns)
                {
                    // The loop also stops when the pool runs out, since ElementAtOrDefault gives
                    // null past the end.
                    if (!(dynamicWrapLayout.Items.ElementAtOrDefault(i) is GroupBox parent))
                        break;

                    object value = null;
                    try
                    {
                        // A column that throws while reading shows an empty box instead of
                        // stopping the preview.
                        value = column.GetData(request);
                    }
                    catch
                    {
                    }

                    parent.Visible = true;
                    parent.Text = column.Title;
                    if (parent.Content is GridLabel label)
                        label.Text = value?.ToString();
                    i++;
                }
            }

            // Hides every box that was not filled: with 12 shown columns, boxes 12 to 49 are
            // hidden; with no request, all 50 are hidden.
            for (var j = i; j < CacheSize; j++)
            {
                dynamicWrapLayout.Items.ElementAtOrDefault(j).Visible = false;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            NotificationManager.ObjectSavedLocal += NotificationManager_ObjectSavedLocal;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            NotificationManager.ObjectSavedLocal -= NotificationManager_ObjectSavedLocal;
            base.OnUnLoad(e);
        }

        private void NotificationManager_ObjectSavedLocal(object sender, IDatabaseObject e)
        {
            if (Request != null && e is Request request && request.id == Request.id)
            {
                // OnChange is raised later on the UI thread through AsyncInvoke, not inside the
                // save notification.
                Application.Instance.AsyncInvoke(() => OnChange?.Invoke(this, EventArgs.Empty));
            }
        }

        private void InitControls()
        {
            dynamicWrapLayout = new DynamicWrapLayout(150)
            {
                Spacing = new Size(5, 5)
            };

            scrollable = new Scrollable
            {
                Style = "preview",
                Content = dynamicWrapLayout
            };

            Content = scrollable;

            for (var i = 0; i < CacheSize; i++)
            {
                var groupBox = new GroupBox
                {
                    Style = "preview",
                    Font = FormHelper.SansProRegular,
                    Content = new GridLabel(30)
                    {
                        Font = FormHelper.VerdanaFont9
                    }
                };

                dynamicWrapLayout.Items.Add(groupBox);
            }
        }
    }
}
