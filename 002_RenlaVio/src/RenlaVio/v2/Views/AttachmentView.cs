/*
 * Displays one attachment as a card with its file name, size, a file-type icon or downloaded image
 * thumbnail, and a row of show, open and delete buttons that appears on hover. Setting Attachment
 * runs LoadView. LoadView fills the labels and decides whether delete is visible. For images it
 * uses the shared image cache or downloads in the background, and it starts an upload when the
 * attachment has no hash. Button handlers are attached in OnLoad and detached in OnUnLoad. Each
 * LoadView cancels the previous one's linked token source, so an earlier load's image is dropped
 * once a newer load has started. IsLoading marshals spinner changes to the UI thread, so
 * background tasks may set it.
 */
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Views
{
    public class AttachmentView : GridPanel
    {
        /// <summary>
        /// Shared by the spinner, the open and show buttons, and the panel that wraps the delete
        /// button.
        /// </summary>
        private Size btnSize = new Size(16, 16);
        public const int ViewWidth = 180;
        private Size size = new Size(ViewWidth, 120);

        private Attachment _attachment;
        private bool _isBold;
        /// <summary>
        /// Caller's preference only; LoadView combines it with the browser's enabled state and
        /// connectivity before showing the button.
        /// </summary>
        private bool deleteButton = true;

        private ImageView deleteBtn;
        private DynamicLayout dynamicLayout;
        private ImageView imageView;
        private Panel imageViewPanel;
        private Label name;
        private ImageView openBtn;
        /// <summary>
        /// Source belonging to the latest LoadView; it is cancelled when the next LoadView starts.
        /// </summary>
        private CancellationTokenSource prevCancellationTokenSource;
        private ProgressBar progressBar;
        private ImageView showBtn;
        private Label sizeLbl;
        private TableLayout tableLayout;

        public AttachmentView()
        {
            InitLayout();
        }

        /// <summary>
        /// The setter reloads the whole view on every assignment, even when the same instance is
        /// assigned again.
        /// </summary>
        public Attachment Attachment
        {
            get
            {
                return _attachment;
            }
            set
            {
                _attachment = value;
                LoadView();
            }
        }

        public AttachmentBrowser Browser { get; set; }

        /// <summary>
        /// The setter shows or hides the button directly, skipping the offline and enabled checks
        /// until the next LoadView.
        /// </summary>
        public bool DeleteButton
        {
            get
            {
                return deleteButton;
            }
            set
            {
                deleteButton = value;
                deleteBtn.Visible = value;
            }
        }

        /// <summary>
        /// Write-only, and the font changes only when the value differs; _isBold starts false,
        /// which matches the regular font set in InitLayout.
        /// </summary>
        public bool IsBold
        {
            set
            {
                if (_isBold != value)
                {
                    _isBold = value;
                    if (value)
                    {
                        name.Font = FormHelper.PoppinsBold;
                    }
                    else
                    {
                        name.Font = FormHelper.PoppinsRegular8;
                    }
                }
            }
        }

        /// <summary>
        /// The setter runs synchronously on the UI thread through Invoke, so thread-pool code can
        /// call it; the getter reads the control directly.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return progressBar.Visible;
            }
            set
            {
                Application.Instance.Invoke(() =>
                {
                    progressBar.Visible = value;
                    progressBar.Enabled = value;
                });
            }
        }

        /// <summary>
        /// The hash is captured before the await, and the file is opened only if the attachment
        /// still has that hash afterwards; a null byte result skips opening. The file is opened
        /// from downloadPath, not from the returned bytes.
        /// </summary>
        public async void OpenFile()
        {
            var hash = Attachment.hash;
            IsLoading = true;
            var c = await Attachment.DownloadFile(Attachment);
            IsLoading = false;
            if (c != null && hash == Attachment.hash)
            {
                PrilatixApplication.PrilatixInstance.OpenFile(Attachment.downloadPath);
            }
        }

        /// <summary>
        /// Handlers are attached here and removed in OnUnLoad, so repeated load and unload cycles
        /// do not stack duplicate subscriptions.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            openBtn.MouseUp += OpenBtn_MouseUp;
            deleteBtn.MouseUp += DeleteBtn_MouseUp;
            showBtn.MouseUp += ShowBtn_MouseUp;
            imageViewPanel.MouseUp += ImageView_Click;
        }

        /// <summary>
        /// The action row built in InitLayout is visible only while the pointer is over the card.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            tableLayout.Visible = true;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            tableLayout.Visible = false;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            openBtn.MouseUp -= OpenBtn_MouseUp;
            deleteBtn.MouseUp -= DeleteBtn_MouseUp;
            showBtn.MouseUp -= ShowBtn_MouseUp;
            imageViewPanel.MouseUp -= ImageView_Click;
            base.OnUnLoad(e);
        }

        private async void DeleteBtn_MouseUp(object sender, MouseEventArgs e)
        {
            await Attachment.Delete(true);
        }

        /// <summary>
        /// Downloads through the static DownloadFile with the spinner shown, and returns null when
        /// no bytes come back.
        /// </summary>
        private async Task<Bitmap> GetImage(Attachment attachment)
        {
            Bitmap result = null;
            IsLoading = true;
            var c = await Attachment.DownloadFile(attachment);
            IsLoading = false;
            if (c != null)
            {
                result = new Bitmap(c);
            }
            return result;
        }

        /// <summary>
        /// Links a new source to the given token and stores it as current before cancelling the
        /// previous one, so the older load's pending work sees cancellation. With the default token
        /// passed by LoadView, ThrowIfCancellationRequested cannot throw here.
        /// </summary>
        private CancellationTokenSource HandleCancelationToken(CancellationToken cancelToken)
        {
            var tmp = prevCancellationTokenSource;
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
            prevCancellationTokenSource = linkedCts;
            tmp?.Cancel();
            linkedCts.Token.ThrowIfCancellationRequested();
            return linkedCts;
        }

        /// <summary>
        /// Does nothing unless a browser is found, either as a parent or through the Browser
        /// property. Images try the image browser first and fall back to opening the file when the
        /// window type is not supported.
        /// </summary>
        private void ImageView_Click(object sender, MouseEventArgs e)
        {
            var attB = FindParent<AttachmentBrowser>();
            if (attB == null)
                attB = Browser;
            if (attB == null)
                return;

            if (Attachment.IsImage && OpenImageBrowser())
                return;

            OpenFile();
        }

        private void InitLayout()
        {
            Size = size;
            this.Rounded(8);
            this.Margin(10, 10, 10, 10);
            dynamicLayout = new DynamicLayout
            {
                BackgroundColor = Colors.Transparent
            };
            dynamicLayout.Margin(2, 2, 2, 2);

            progressBar = new ProgressBar
            {
                Indeterminate = true,
                Style = "MaterialCircularProgressBar",
                MaxValue = 100,
                Visible = false,
                Size = btnSize,
            };

            name = new Label
            {
                Font = FormHelper.PoppinsRegular8,
                TextColor = PrilatixColors.DefaultForeground,
                TextAlignment = TextAlignment.Center
            };
            sizeLbl = new Label
            {
                Font = FormHelper.PoppinsSemi8,
                TextColor = PrilatixColors.DefaultForeground,
                TextAlignment = TextAlignment.Left
            };

            imageView = new ImageView();
            imageViewPanel = new Panel
            {
                Content = imageView,
                Cursor = Cursors.Pointer
            };
            openBtn = new ImageView
            {
                Image = ResourcesManager.GetImage("link-more"),
                Size = btnSize,
                Cursor = Cursors.Pointer,
                ToolTip = Language.Translate("prilatix_default_open"),

            };
            showBtn = new ImageView
            {
                Image = ResourcesManager.GetImage("link-less"),
                Size = btnSize,
                Cursor = Cursors.Pointer,
                ToolTip = Language.Translate("show_or_save_to_my_docs"),
            };

            deleteBtn = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-delete"),
                Cursor = Cursors.Pointer,
                ToolTip = Language.Translate("delete_attachment ")
            };

            // The layout has three vertical sections: the name, then the image with a centered
            // spinner, then the action row.
            dynamicLayout.BeginVertical(new Padding(5, 2));
            dynamicLayout.Add(name, true, true);
            dynamicLayout.EndVertical();
            dynamicLayout.BeginVertical(new Padding(0, 5), xscale: true, yscale: true);
            dynamicLayout.Add(imageViewPanel, true, true);
            dynamicLayout.AddCentered(progressBar, xscale: false, yscale: false);
            dynamicLayout.EndVertical();
            // This section's table is kept so that the mouse enter and leave handlers can toggle
            // the whole action row.
            var dt = dynamicLayout.BeginVertical(new Padding(5, 0, 5, 5), new Size(5, 0));
            dynamicLayout.BeginHorizontal();
            dynamicLayout.Add(sizeLbl, true, true);
            dynamicLayout.Add(showBtn, false, false);
            dynamicLayout.Add(openBtn, false, false);
            // The delete icon sits inside a 16x16 panel with 2 pixels of padding, so it draws
            // smaller than the other buttons.
            dynamicLayout.Add(new Panel
            {
                Content = deleteBtn,
                Padding = 2,
                Size = btnSize
            }, false, false);
            dynamicLayout.EndHorizontal();
            dynamicLayout.EndVertical();
            dynamicLayout.Create();
            tableLayout = dt.Table;
            tableLayout.Visible = false;
            // Fills the grid panel's two slots with a styled background panel and the content
            // layout.
            Panel1 = new Panel
            {
                BackgroundColor = PrilatixColors.DefaultBackground,
                Style = "DropDownPanel"
            };
            Panel2 = dynamicLayout;
        }

        private async void LoadView()
        {
            try
            {
                // Clears any spinner left over from a previous load.
                IsLoading = false;
                // Replacing the token here cancels image work still pending from the previous
                // attachment.
                var linkedCts = HandleCancelationToken(default(CancellationToken));
                if (Attachment == null)
                {
                    imageView.Image = null;
                    name.Text = "";
                    name.ToolTip = null;
                    sizeLbl.Text = "";
                    return;
                }

                sizeLbl.Text = StringUtils.SizeSuffix(Attachment.filesize);

                name.Text = Path.GetFileName(Attachment.filename);
                name.ToolTip = Attachment.filename;
                // Without an enclosing browser, isEnabled stays true.
                var atachBrw = this.FindParent<AttachmentBrowser>();
                var isEnabled = true;
                if (atachBrw != null) isEnabled = atachBrw.Enabled;
                // An attachment with a filehash hides delete while offline. Otherwise both flags
                // must hold; for example, DeleteButton true inside a disabled browser gives a
                // hidden button.
                if (!string.IsNullOrEmpty(Attachment.filehash) && !InternetAccess.HasInternetAccess)
                {
                    deleteBtn.Visible = false;
                }
                else
                {
                    deleteBtn.Visible = DeleteButton & isEnabled;
                }
                // The file-type icon is a placeholder, replaced later when an image finishes
                // loading.
                imageView.Image = PrilatixApplication.PrilatixInstance.GetIcon(Attachment.filename);
                if (Attachment.IsImage)
                { 
                    // The cache key joins hash and size; hash "ab" with size 1024 gives "ab_1024".
                    // With an empty hash the cache is not consulted and the image is always
                    // downloaded.
                    if (!string.IsNullOrEmpty(Attachment.hash) && PrilatixApplication.PrilatixInstance.ImageCache.TryGetValue(Attachment.hash + "_" + Attachment.filesize.ToString(), out Bitmap cachedImg))
                    {
                        imageView.Image = cachedImg;
                    }
                    else
                    {
                        // Runs on the thread pool without being awaited. If cancellation is found
                        // right after the download, the task ends with that exception and the icon
                        // stays.
                        _ = Task.Run(async () =>
                          {
                              IsLoading = true;
                              var bytes = await Attachment.DownloadFile(Attachment);
                              IsLoading = false;
                              linkedCts.Token.ThrowIfCancellationRequested();
                              Bitmap img = null;
                              if (bytes != null)
                              {
                                  try
                                  {
                                      // Bytes that fail to decode are ignored, leaving img null so
                                      // the icon remains.
                                      img = new Bitmap(bytes);
                                      // TryAdd keeps whichever bitmap was cached first for a key.
                                      PrilatixApplication.PrilatixInstance.ImageCache.TryAdd(Attachment.hash + "_" + Attachment.filesize.ToString(), img);
                                  }
                                  catch { }
                              }

                              // The token is checked again on the UI thread, because a newer load
                              // may start between the download and the posted callback.
                              Application.Instance.AsyncInvoke(async () =>
                              {
                                  try
                                  {
                                      linkedCts.Token.ThrowIfCancellationRequested();
                                      if (img != null)
                                          imageView.Image = img;
                                  }
                                  catch (OperationCanceledException)
                                  {

                                  }
                              });
                          });
                    }

                }

                // When hash is empty, UploadFile is awaited after the view is filled; it uploads
                // only if its own conditions hold.
                if (string.IsNullOrEmpty(Attachment.hash))
                {
                    await UploadFile(Attachment);
                }
            }
            catch (OperationCanceledException)
            {
                IsLoading = false;
            }
        }

        private void OpenBtn_MouseUp(object sender, MouseEventArgs e)
        {
            OpenFile();
        }

        /// <summary>
        /// Returns true only when the browser's window is a PrilatixForm2 or a DetailForm and the
        /// image browser was shown.
        /// </summary>
        private bool OpenImageBrowser()
        {
            var atachBrw = this.FindParent<AttachmentBrowser>();
            if (atachBrw == null)
                atachBrw = Browser;
            if (atachBrw != null)
            {
                // PrilatixForm2 is checked before DetailForm. The current delete visibility is
                // passed on, so the image browser offers delete only when this card does.
                if (atachBrw.ParentWindow is PrilatixForm2 f)
                {
                    f.ShowImageBrowser(atachBrw.GetFilteredAttachments(), Attachment, atachBrw.HardDelete, deleteBtn.Visible, atachBrw.BrowserTitle);
                    return true;
                }
            }
            if (atachBrw != null)
            {
                if (atachBrw.ParentWindow is DetailForm df)
                {
                    df.ShowImageBrowser(atachBrw.GetFilteredAttachments(), Attachment, atachBrw.HardDelete, deleteBtn.Visible, atachBrw.BrowserTitle);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same hash guard as OpenFile, so a download that finishes after the attachment
        /// changed is ignored.
        /// </summary>
        private async void ShowBtn_MouseUp(object sender, MouseEventArgs e)
        {
            var hash = Attachment.hash;

            IsLoading = true;
            var c = await Attachment.DownloadFile(Attachment);
            IsLoading = false;
            if (c != null && hash == Attachment.hash)
            {
                // If downloadPath contains a folder named after the hash, for example "\ab\" for
                // hash "ab", the bytes are written to the path from GetDownloadFileName.
                // downloadPath is updated to that path before ShowFile.
                if (!string.IsNullOrEmpty(Attachment.downloadPath) && Attachment.downloadPath.Contains("\\" + Attachment.hash + "\\"))
                {
                    Attachment.downloadPath = Attachment.GetDownloadFileName(Attachment.filename);
                    File.WriteAllBytes(Attachment.downloadPath, c);
                }
                PrilatixApplication.PrilatixInstance.ShowFile(Attachment.downloadPath);
            }
        }

        /// <summary>
        /// Runs on the thread pool, and uploads only when online, with no filehash yet, and with no
        /// upload already flagged on this attachment. The whole local file at filename is read and
        /// sent. On success the returned hash is stored as filehash. Failures are swallowed, and
        /// finally clears the flag and spinner, so a later load can try again.
        /// </summary>
        private Task UploadFile(Attachment attachment) => Task.Run(() =>
        {

            if (InternetAccess.HasInternetAccess && string.IsNullOrEmpty(attachment.filehash) && !attachment.IsUploading)
            {
                try
                {
                    IsLoading = true;
                    attachment.IsUploading = true;
                    var res = ApiPortal.UploadFile(Path.GetFileName(attachment.filename), File.ReadAllBytes(attachment.filename));
                    if (res.Data != null)
                    {
                        attachment.filehash = res.Data.hash;
                    }
                }
                catch
                {
                }
                finally
                {
                    attachment.IsUploading = false;
                    IsLoading = false;
                }
            }
        });
    }
}
