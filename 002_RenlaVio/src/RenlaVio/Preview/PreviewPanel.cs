using System;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.Preview
{
    public abstract class PreviewPanel<T> : StackLayout where T : class, IDatabaseObject, IOfflineObject, new()
    {
        protected const int CancelationTimeout = 300;
        /// <summary>
        /// The cancellation token source
        /// </summary>
        protected CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// The preview content
        /// </summary>
        protected Panel previewContent;

        /// <summary>
        /// The title, e.g: Request id
        /// </summary>
        protected Label titleLbl1;

        /// <summary>
        /// The title, e.g: Request subject
        /// </summary>
        protected Label titleLbl2;

        /// <summary>
        /// The toolbar bottom
        /// </summary>
        protected Panel toolbarBottom;

        /// <summary>
        /// The toolbar top
        /// </summary>
        protected Panel toolbarTop;

        ImageView expandIcon;
        ProgressBar progressBar;

        /// <summary>
        /// Occurs when [close clicked].
        /// </summary>
        public event EventHandler CloseClicked;

        /// <summary>
        /// Occurs when [expand clicked].
        /// </summary>
        public event EventHandler<T> ExpandClicked;

        /// <summary>
        /// Occurs when [object saved].
        /// </summary>
        public abstract event EventHandler<T> ObjectSaved;

        /// <summary>
        /// Gets or sets the object.
        /// </summary>
        /// <value>
        /// The object.
        /// </value>
        public T Object { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PreviewPanel{T}"/> class.
        /// </summary>
        public PreviewPanel()
        {
            InitView();
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        protected void Close()
        {
            CloseClicked?.Invoke(this, new EventArgs());
        }

        /// <inheritdoc />
        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Each control is checked for disposal first, so Dispose can run more than once. The
            // expand handler is removed before its control is disposed.
            if (expandIcon != null && !expandIcon.IsDisposed)
            {
                expandIcon.MouseUp -= ExpandIcon_MouseUp;
                expandIcon?.Dispose();
            }

            if (titleLbl1 != null && !titleLbl1.IsDisposed)
            {
                titleLbl1?.Dispose();
            }

            if (titleLbl2 != null && !titleLbl2.IsDisposed)
            {
                titleLbl2.Dispose();
            }

            if (progressBar != null && !progressBar.IsDisposed)
            {
                progressBar?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Expands the content.
        /// </summary>
        protected void ExpandContent()
        {
            ExpandClicked?.Invoke(this, Object);
        }

        /// <summary>
        /// A new load replaces the stored source and cancels the previous one, so only the newest
        /// InitAsync survives. Cancelling the old source after the swap means the old load sees its
        /// token cancelled at its own checks.
        /// </summary>
        protected async Task<CancellationTokenSource> HandleToken(CancellationToken cancelToken)
        {
            CancellationTokenSource oldCts = cancellationTokenSource;
            CancellationTokenSource linkedCts =
                CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
            cancellationTokenSource = linkedCts;
            oldCts?.Cancel();
            linkedCts.Token.ThrowIfCancellationRequested();
            // The 300 ms pause debounces rapid selection changes. Any newer call made during the
            // wait cancels this token, and the second check then throws.
            await Task.Delay(CancelationTimeout); // dirty, but we have no other opportunity. :(
            linkedCts.Token.ThrowIfCancellationRequested();
            // The caller receives the linked source, whose token is cancelled by the caller's
            // token or by the next HandleToken call.
            return linkedCts;
        }

        protected void StartProgress()
        {
            progressBar.Enabled = true;
            progressBar.Visible = true;
        }

        protected void StopProgress()
        {
            progressBar.Enabled = false;
            progressBar.Visible = false;
        }

        /// <summary>
        /// Handles the MouseUp event of the expandIcon control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        private void ExpandIcon_MouseUp(object sender, MouseEventArgs e)
        {
            ExpandContent();
        }

        private void InitView()
        {
            expandIcon = new ImageView
            {
                Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.arrow-circle-left.png")
            };
            expandIcon.MouseUp += ExpandIcon_MouseUp;
            // The progress bar starts hidden and disabled. StartProgress and StopProgress toggle
            // both together.
            progressBar = new ProgressBar
            {
                Style = "unified",
                Indeterminate = true,
                Height = 4,
                Enabled = false,
                Visible = false
            };
            titleLbl1 = new Label
            {
                Font = FormHelper.VerdanaFont11Bold,
                TextColor = PrilatixColors.Text1
            };
            titleLbl2 = new Label
            {
                Font = FormHelper.VerdanaFont11,
                TextColor = PrilatixColors.Text1
            };
            previewContent = new Panel();
            toolbarBottom = new Panel();
            toolbarTop = new Panel();

            Orientation = Orientation.Vertical;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            Spacing = 10;
            Padding = new Padding(5, 10, 5, 10);
            BackgroundColor = Colors.White;
            Items.Add(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Items =
                {
                    titleLbl1,
                    titleLbl2
                }
            });
            Items.Add(toolbarTop);
            Items.Add(progressBar);
            // Only the preview content expands, so the titles, toolbars and progress bar keep
            // their natural heights.
            Items.Add(new StackLayoutItem
            {
                Control = previewContent,
                Expand = true
            });
            Items.Add(toolbarBottom);

            // InitControls runs from the base constructor, so derived overrides run before derived
            // field initializers and constructor bodies.
            InitControls();
        }

        protected abstract void InitControls();

        /// <summary>
        /// Initializes the asynchronous.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public abstract Task InitAsync(T obj, CancellationToken cancelToken);
    }
}
