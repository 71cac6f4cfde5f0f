/*
 * Shows one attachment as a file name label above a thumbnail, and provides the static helpers
 * used to open, reveal or download attachments. GetPath resolves a local path, downloading the
 * file first when the attachment has a hash but no cached download path. OpenFile and ShowFile
 * call GetPath on a worker task and hand the result to the application on the UI thread. LoadData
 * loads the thumbnail in the background behind a spinner. FileMenu shows a context menu whose
 * delete entry, when allowed, raises ValueChanged with the attachment.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Prilatix.EventArgs;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class CellFile : Cell
    {
        private ImageView _imageView;

        private Spinner _spinner;

        private Label _value;

        /// <summary>
        /// Whether the file menu includes a delete entry; set by the constructor and by the Enabled
        /// setter.
        /// </summary>
        private bool canDelete;

        /// <summary>
        /// Last value passed to ViewTitle; LoadData shortens it to its file name.
        /// </summary>
        private string title = "";

        public override object Data { get; set; }

        /// <summary>
        /// Reading Enabled always yields true; assigning it only switches the delete entry on or
        /// off.
        /// </summary>
        public override bool Enabled 
        { 
            get {  return true;  }
            set 
            {
                canDelete = value;
            } 
        }

        public override EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        /// <summary>
        /// Clicking the name opens the file menu for the attachment held in Data, with a delete
        /// entry only when canDelete is set.
        /// </summary>
        public Label ValueView
        {
            get
            {
                if (_value == null)
                {
                    _value = new Label
                    {
                        TextColor = titleColor,
                        Font = FormHelper.CelltitleFont
                    };
                    _value.MouseUp += delegate (object sender, MouseEventArgs e)
                    {
                        FileMenu(Data as Attachment, GetDeleteAction());
                        e.Handled = true;
                    };
                }
                return _value;
            }
        }

        public override string ViewTitle
        {
            set
            {
                title = value;
                ValueView.Text = value;
            }
        }

        /// <summary>
        /// Starts hidden at 128 x 128. LoadData makes it visible once a thumbnail or fallback icon
        /// is set, and that visibility also marks the thumbnail as loaded.
        /// </summary>
        private ImageView ImageView
        {
            get
            {
                if (_imageView == null)
                {
                    _imageView = new ImageView
                    {
                        Size = new Size(128, 128),
                        Visible = false
                    };
                    _imageView.MouseUp += delegate (object sender, MouseEventArgs e)
                    {
                        FileMenu(Data as Attachment, GetDeleteAction());
                        e.Handled = true;
                    };
                }
                return _imageView;
            }
        }

        /// <summary>
        /// Shown while LoadData is fetching the thumbnail.
        /// </summary>
        private Spinner Spinner
        {
            get
            {
                if (_spinner == null)
                {
                    _spinner = new Spinner
                    {
                        Size = new Eto.Drawing.Size(64, 64),
                        Visible = false
                    };
                }
                return _spinner;
            }
        }
        public CellFile(Panel context, StackLayout parent, bool canDelete = true) : base(context, parent)
        {
            this.canDelete = canDelete;
        }

        /// <summary>
        /// Builds a context menu that starts with the file name, disabled so it acts as a heading,
        /// followed by open and show entries. A delete entry is added only when removeAction is
        /// non-null.
        /// </summary>
        public static void FileMenu(Attachment item, Action removeAction)
        {
            var menu = new ContextMenu();
            menu.Items.Add(new Command
            {
                MenuText = Path.GetFileName(item.filename),
                Enabled = false
            });
            menu.Items.Add(new Command((s2, e2) => OpenFile(item))
            {
                MenuText = Language.Translate("cdesk_default_open")
            });
            menu.Items.Add(new Command((s2, e2) => ShowFile(item))
            {
                MenuText = Language.Translate("cdesk_btn_show_lbl")
            });
            if (removeAction != null)
            {
                menu.Items.Add(new Command((s2, e2) =>
                {
                    if (removeAction != null)
                    {
                        removeAction();
                    }
                })
                {
                    MenuText = Language.Translate("server_conflict_deleteBtn_lbl")
                });
            }
            menu.Show();
        }

        /// <summary>
        /// Resolves a local path in three cases. With a hash and no download path, it downloads the
        /// file and stores the result in downloadPath, so later calls reuse it. With neither a hash
        /// nor a download path, filename is returned as is. Otherwise the cached downloadPath is
        /// returned. The call blocks during the download, and the dialog is created and closed
        /// through Application.Instance.Invoke.
        /// </summary>
        public static string GetPath(Attachment attachment, bool showProgressBar = true)
        {
            DialogProgressBar dialog = null;
            string result;
            if (!string.IsNullOrEmpty(attachment.filehash) && string.IsNullOrEmpty(attachment.downloadPath))
            {
                if (showProgressBar)
                {
                    // The progress dialog is created on the UI thread; ShowModalAsync is not
                    // awaited, so the download starts while the dialog is on screen.
                    Application.Instance.Invoke(() =>
                    {
                        dialog = new DialogProgressBar(Language.Translate("cdesk_download_started"));
                        dialog.ShowModalAsync();
                    });
                }
                string result2 = ApiPortal.DownloadFile(attachment.filehash, Path.GetFileName(attachment.filename));
                attachment.downloadPath = result2;
                result = result2;
                if (showProgressBar)
                {
                    // Keeps the progress dialog up for half a second after the download ends.
                    System.Threading.Thread.Sleep(500);
                }
            }
            else if (string.IsNullOrEmpty(attachment.downloadPath))
            {
                result = attachment.filename;
            }
            else
            {
                result = attachment.downloadPath;
            }
            // Closes the dialog if one was opened; on the cached and local branches dialog stays
            // null and nothing happens.
            Application.Instance.Invoke(() =>
            {
                if (dialog != null)
                {
                    dialog.Close();
                }
            });
            return result;
        }

        /// <summary>
        /// Returns an empty string for anything IsImage rejects. Otherwise it returns the file path
        /// without a progress dialog, so a remote image is downloaded silently.
        /// </summary>
        public static string GetThumbnail(Attachment attachment)
        {
            if (!IsImage(attachment))
            {
                return "";
            }
            return GetPath(attachment, showProgressBar: false);
        }

        /// <summary>
        /// Resolves the path on a worker task, which may download and show progress, then asks the
        /// application to open it on the UI thread.
        /// </summary>
        public static void OpenFile(Attachment attachment)
        {
            Task.Factory.StartNew(delegate
            {
                string path = GetPath(attachment);
                Application.Instance.Invoke(() =>
                {
                    PrilatixApplication.PrilatixInstance.OpenFile(path);
                });
            });
        }

        /// <summary>
        /// Same flow as OpenFile, but hands the path to the application's ShowFile.
        /// </summary>
        public static void ShowFile(Attachment attachment)
        {
            Task.Factory.StartNew(delegate
            {
                string path = GetPath(attachment);
                Application.Instance.Invoke(() =>
                {
                    PrilatixApplication.PrilatixInstance.ShowFile(path);
                });
            });
        }

        public override void InitView()
        {
            Layout.BeginHorizontal();
            Layout.AddCentered(ValueView, null, null, null, null, true, true);
            Layout.EndHorizontal();
            Layout.BeginVertical();
            Layout.AddCentered(Spinner, null, null, false, false, true, true);
            Layout.AddCentered(ImageView, null, null, false, false, true, true);
        }

        /// <summary>
        /// Skipped in bulk mode. Reduces the title to its file name, e.g. "/tmp/a/b.png" to
        /// "b.png". Loading starts only while ImageView is still hidden, so once an image or icon
        /// is shown, later calls do not reload it.
        /// </summary>
        public override void LoadData()
        {
            if (bulkMode)
            {
                return;
            }
            ViewTitle = Path.GetFileName(title);
            if (!ImageView.Visible)
            {
                Task.Factory.StartNew(delegate
                {
                    Application.Instance.Invoke(() =>
                    {
                        Spinner.Visible = true;
                        Spinner.Enabled = true;
                    });
                    // Attachments without a hash get a local file path from GetThumbnail, which is
                    // empty for non-images. Attachments with a hash use the thumbnail string
                    // stored on them, which is read below as a data URI.
                    string base64 = string.IsNullOrEmpty((Data as Attachment).filehash) ? GetThumbnail(Data as Attachment) : (Data as Attachment).thumbnail;
                    Application.Instance.Invoke(() =>
                    {
                        if (!string.IsNullOrEmpty(base64))
                        {
                            if(string.IsNullOrEmpty((Data as Attachment).filehash))
                            {
                                // On this branch base64 holds a local file path, which Bitmap
                                // loads from disk.
                                ImageView.Image = new Bitmap(base64);
                            }
                            else
                            {
                                // The data group captures everything after the first comma that
                                // follows "data:image/", and that text is decoded as the Base64
                                // payload.
                                var Match = System.Text.RegularExpressions.Regex.Match(base64, "data:image/(?<type>.+?),(?<data>.+)");
                                var DataString = Match.Groups["data"].Value;

                                var RawData = Convert.FromBase64String(DataString);
                                ImageView.Image = new Bitmap(RawData);
                            }
                            Spinner.Visible = false;
                            Spinner.Enabled = false;
                            ImageView.Visible = true;
                        }
                        else
                        {
                            // With no thumbnail, falls back to the application's icon for the file
                            // name and shrinks the view to 32 x 32.
                            ImageView.Image = PrilatixApplication.PrilatixInstance.GetIcon((Data as Attachment).filename);
                            Spinner.Visible = false;
                            Spinner.Enabled = false;
                            ImageView.Visible = true;
                            ImageView.Size = new Size(32, 32);
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Case-insensitive extension check: "photo.JPG" yields ".jpg" and passes, while ".gif" or
        /// a missing extension fails.
        /// </summary>
        private static bool IsImage(Attachment attachment)
        {
            string text = Path.GetExtension(attachment.filename).ToLower();
            if (text == ".jpg" || text == ".png" || text == ".jpeg")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when deletion is off, which makes FileMenu leave out the delete entry.
        /// Otherwise it returns an action that raises ValueChanged with Data, leaving the removal
        /// to whoever handles the event.
        /// </summary>
        private Action GetDeleteAction()
        {
            if(canDelete)
            {
                return delegate
                {
                    ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(Data));
                };
            }

            return null;
        }
    }
}
