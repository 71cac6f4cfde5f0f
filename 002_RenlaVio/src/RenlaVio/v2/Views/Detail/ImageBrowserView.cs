/*
 * Shows image attachments as a strip of thumbnails with a large preview of the focused one, plus a
 * title, a file-name caption, arrow buttons, a size toggle and a close button. Assigning
 * Attachments sorts a copy of the list and calls LoadData, which rebuilds the strip on the UI
 * thread after a short delay. Focus drives the preview: any thumbnail that gains focus calls
 * ShowImage, which downloads its bytes. The arrows, clicks and the optional preselected attachment
 * all work by moving focus. Delete notifications edit the held list and then rebuild the strip;
 * unloading or closing clears everything.
 */
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenlaVio.v2.Controls;

namespace RenlaVio.v2.Views.Detail
{
    public class ImageBrowserView : GridPanel
    {

        /// <summary>
        /// Sorted copy of the list given to Attachments; delete notifications change this copy, not
        /// the caller's list.
        /// </summary>
        List<Prilatix.Attachment> _attachments;
        Panel border;
        ImageView closeBtn;
        DynamicLayout dynamicLayout;
        ImageView imageView;
        Panel imageViewBorder;
        ImageView left;
        ImageView right;
        Panel sizeBorder;
        ImageView sizeBtn;
        StackLayout stackLayout;
        Label subTitleLbl;
        Label titleLbl;
        /// <summary>
        /// Stands in for the thumbnail strip inside stackLayoutBorder while LoadData waits.
        /// </summary>
        Label loadingLbl;
        Panel stackLayoutBorder;

        public ImageBrowserView()
        {
            InitLayout();
        }

        /// <summary>
        /// Occurs when [close clicked].
        /// </summary>
        public event EventHandler CloseClicked;

        public event EventHandler SizeClicked;

        /// <summary>
        /// A null value clears the list, and LoadData then only hides the arrows.
        /// </summary>
        public List<Prilatix.Attachment> Attachments
        {
            get
            {
                return _attachments;
            }
            set
            {
                if (value != null)
                {
                    // Sorts on the file-name part only, so "x/b.png" comes after "y/a.png"; equal
                    // names keep their input order.
                    _attachments = value.OrderBy(arg =>
                                                 System.IO.Path.GetFileName(arg.filename)).ToList();
                }
                else
                {
                    _attachments = null;
                }
                LoadData();
            }
        }
        public bool CanDelete { get; set; }

        public bool Fullscreen { get; private set; }

        public bool HardDelete { get; set; }

        public string Title
        {
            get
            {
                return titleLbl.Text;
            }
            set
            {
                titleLbl.Text = value;
            }
        }

        /// <summary>
        /// Write-only; shows or hides both arrow buttons together.
        /// </summary>
        private bool NavigationVisible
        {
            set
            {
                left.Visible = value;
                right.Visible = value;
            }
        }

        /// <summary>
        /// Attachment to focus after the next rebuild; Select clears it, so it applies to one load
        /// only.
        /// </summary>
        public Prilatix.Attachment SelectAttachmnent { protected get; set; }

        /// <summary>
        /// Matches a thumbnail by reference, or by filehash when the wanted filehash is not empty.
        /// It runs after LoadData has shown the first item, so a match replaces that default
        /// preview.
        /// </summary>
        void Select()
        {
            if (SelectAttachmnent != null)
            {
                var item = stackLayout.Items.FirstOrDefault(arg => arg.Control is AttachmentView c &&
                                                       (c.Attachment == SelectAttachmnent || !string.IsNullOrEmpty(SelectAttachmnent.filehash) && c.Attachment.filehash == SelectAttachmnent.filehash));
                if (item?.Control is AttachmentView attachmentView)
                {
                    ShowImage(attachmentView);
                    attachmentView.Focus();
                }
                SelectAttachmnent = null;
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);

            // Escape closes the browser the same way the close button does.
            if (e.Key == Keys.Escape)
            {
                close();
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Handlers are attached here and detached in OnUnLoad so the pairs stay balanced
            // across repeated load and unload.
            imageViewBorder.MouseDoubleClick += ImageView_MouseDoubleClick;
            left.MouseUp += Left_MouseUp;
            right.MouseUp += Right_MouseUp;
            closeBtn.MouseUp += CloseBtn_MouseUp;
            sizeBorder.MouseUp += SizeBorder_MouseUp;

            // Subscribe to events
            Prilatix.NotificationManager.OnDeleteAttachment += OnDeleteAttachment;
            // The static notification event would keep a reference to this view until OnUnLoad
            // removes the handler.
            base.OnLoad(e);
        }

        protected override void OnUnLoad(EventArgs e)
        {
            // Clears Attachments before unsubscribing, so a notification that still arrives finds
            // a null list and returns.
            UnloadData();
            imageViewBorder.MouseDoubleClick -= ImageView_MouseDoubleClick;
            left.MouseUp -= Left_MouseUp;
            right.MouseUp -= Right_MouseUp;
            closeBtn.MouseUp -= CloseBtn_MouseUp;
            sizeBorder.MouseUp -= SizeBorder_MouseUp;

            Prilatix.NotificationManager.OnDeleteAttachment -= OnDeleteAttachment;
            base.OnUnLoad(e);
        }

        void close()
        {
            // State is cleared before CloseClicked is raised, so handlers see an empty browser.
            UnloadData();
            CloseClicked?.Invoke(this, EventArgs.Empty);
        }

        void CloseBtn_MouseUp(object sender, MouseEventArgs e)
        {
            close();
        }

        void ImageView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // The preview area has no item of its own; it opens the file of whichever thumbnail
            // has focus.
            if (stackLayout.Items.FirstOrDefault(arg => arg.Control.HasFocus)?.Control is AttachmentView attachmentView)
            {
                attachmentView.OpenFile();
            }
        }

        void InitLayout()
        {
            // Builds all controls once; the later methods only change their content, images and
            // visibility.
            border = new Panel
            {
                Style = "DropDownPanel",
                BackgroundColor = PrilatixColors.DefaultBackground
            };
            border.Margin(2, 2, 2, 2);

            closeBtn = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-button-close"),
                Cursor = Cursors.Pointer,
            };
            sizeBtn = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-maximize"),
                Cursor = Cursors.Pointer,
            };
            sizeBorder = new Panel
            {
                Content = sizeBtn
            };

            stackLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                BackgroundColor = PrilatixColors.DefaultBackground
            };
            stackLayout.Rounded(4);
            stackLayout.Margin(10, 2, 10, 5);
            stackLayout.Style = "cycleFocus";

            imageView = new ImageView();
            imageViewBorder = new Panel
            {
                Content = imageView,
            };

            left = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-arrow-left2"),
                Cursor = Cursors.Pointer,
            };
            right = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-arrow-right2"),
                Cursor = Cursors.Pointer,
            };

            titleLbl = new Label
            {
                Font = FormHelper.PoppinsSemiBold11,
                TextColor = PrilatixColors.Text1
            };
            subTitleLbl = new Label
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.Text1,
            };
            dynamicLayout = new DynamicLayout
            {
                Padding = new Padding(10)
            };
            dynamicLayout.Margin(1, 1, 1, 1);
            // The layout has four vertical sections: a header row, an image area that grows both
            // ways, a centered caption, and the navigation row.
            dynamicLayout.BeginVertical(spacing: new Size(10, 0));
            dynamicLayout.BeginHorizontal();
            // The title grows, and the spacer pushes the size and close buttons to the right edge.
            dynamicLayout.Add(titleLbl, true, false);
            dynamicLayout.AddSpace(true, false);

            dynamicLayout.Add(sizeBorder, false, false);
            dynamicLayout.Add(closeBtn, false, false);
            dynamicLayout.EndHorizontal();
            dynamicLayout.EndVertical();

            dynamicLayout.BeginVertical(xscale: true, yscale: true);
            dynamicLayout.Add(imageViewBorder, true, true);
            dynamicLayout.EndVertical();

            dynamicLayout.BeginVertical();
            dynamicLayout.AddCentered(subTitleLbl, xscale: false, yscale: false, horizontalCenter: true, verticalCenter: false);
            dynamicLayout.EndVertical();

            dynamicLayout.BeginVertical();
            dynamicLayout.BeginHorizontal();
            dynamicLayout.Add(left, false, false);
            stackLayoutBorder = new Panel
            {
                Content = stackLayout
            };
            // Only the thumbnail strip scrolls horizontally; the arrows at either side stay fixed.
            dynamicLayout.BeginScrollable(BorderType.None, xscale: true);
            dynamicLayout.Add(stackLayoutBorder, true, false);
            dynamicLayout.EndScrollable();
            dynamicLayout.Add(right, false, false);
            dynamicLayout.EndHorizontal();
            dynamicLayout.EndVertical();

            // The border panel goes to Panel1 and the layout to Panel2 of the base GridPanel.
            Panel1 = border;
            Panel2 = dynamicLayout;

            loadingLbl = new Label
            {
                Font = FormHelper.PoppinsRegular11,
                Text = Prilatix.Language.Translate("prilatix_loading_lbl"),
                TextColor = PrilatixColors.DefaultForeground,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// With nothing focused, the first thumbnail gets focus, even for the left arrow. Otherwise
        /// focus moves to the previous control, and its GotFocus handler loads the preview.
        /// </summary>
        void Left_MouseUp(object sender, MouseEventArgs e)
        {
            var item = stackLayout.Items.FirstOrDefault(arg => arg.Control.HasFocus);
            if (item == null)
            {
                if (stackLayout.Items.Count == 0)
                {
                    return;
                }
                item = stackLayout.Items[0];
                item.Control.Focus();
            }
            else if (item?.Control is AttachmentView view)
            {
                view.MoveFocus(MoveFocus.Prev);
            }
        }

        /// <summary>
        /// showProgressBar controls only whether the loading label replaces the strip during the
        /// wait. Pass false when the row has just been cleared and should rebuild in place.
        /// </summary>
        private void LoadData(bool showProgressBar = true)
        {
            if (Attachments != null)
            {
                // The work is queued on the UI thread and awaits a 200 ms delay before it builds
                // controls.
                Application.Instance.AsyncInvoke(async () =>
                {
                    if (showProgressBar)
                    {
                        stackLayout.Detach();
                        stackLayoutBorder.Content = loadingLbl;
                    }

                    await Task.Delay(200);

                    // The panel may have been closed during the delay; restore the row and stop.
                    if (Attachments == null)
                    {
                        if (showProgressBar)
                        {
                            loadingLbl.Detach();
                            stackLayoutBorder.Content = stackLayout;
                        }
                        return;
                    }

                    // Thumbnails from an earlier list are removed before the row is rebuilt.
                    stackLayout.Items.Clear();
                    imageView.Image = null;
                    subTitleLbl.Text = "";

                    // Counts every attachment, not only images: three attachments with one image
                    // still show the arrows.
                    NavigationVisible = (Attachments.Count > 1);
                    foreach (var attachment in Attachments)
                    {
                        // Attachments that are not images get no thumbnail and cannot be browsed.
                        if (attachment.IsImage)
                        {
                            var view = new AttachmentView
                            {
                                Attachment = attachment,
                                DeleteButton = CanDelete,
                                Style = "FocusableSelect2"
                            };
                            // Each thumbnail gets both handlers; focus loads the preview, and a
                            // click only moves focus.
                            view.GotFocus += View_GotFocus;
                            view.MouseUp += View_MouseUp;
                            stackLayout.Items.Add(view);
                        }
                    }

                    if (stackLayout.Items.Count > 0)
                    {
                        // ShowImage is started before Focus, so when its download completes the
                        // first thumbnail normally has focus and its image is shown.
                        if (stackLayout.Items[0].Control is AttachmentView attachmentView)
                        {
                            ShowImage(attachmentView);
                            attachmentView.Focus();
                        }
                    }

                    // Runs after the default selection so a preselected attachment can replace it.
                    Select();

                    if (showProgressBar)
                    {
                        loadingLbl.Detach();
                        stackLayoutBorder.Content = stackLayout;
                    }
                });
            }
            else
            {
                NavigationVisible = false;
            }
        }

        /// <summary>
        /// Updates the held list when an attachment is deleted elsewhere, then rebuilds the strip.
        /// </summary>
        private void OnDeleteAttachment(object sender, Prilatix.Attachment attachment)
        {
            if (Attachments == null) { return; }
            if (attachment == null) { return; }

            // Matches by hash when one is given, otherwise by filename. FindIndex updates only the
            // first match.
            if (!string.IsNullOrEmpty(attachment.hash))
            {
                int pos = Attachments.FindIndex(arg => arg.hash == attachment.hash);
                if (pos >= 0)
                {
                    // HardDelete removes the entry; otherwise it stays in the list with its delete
                    // flag set.
                    if (HardDelete)
                    {
                        Attachments.RemoveAt(pos);
                    }
                    else
                    {
                        Attachments[pos].delete = true;
                    }
                }
            }
            else
            {
                int pos = Attachments.FindIndex(arg => arg.filename == attachment.filename);
                if (pos >= 0)
                {
                    if (HardDelete)
                    {
                        Attachments.RemoveAt(pos);
                    }
                    else
                    {
                        Attachments[pos].delete = true;
                    }
                }
            }
            // The row and preview are cleared at once; passing false rebuilds in place without the
            // loading label.
            Application.Instance.Invoke(() =>
            {
                stackLayout.Items.Clear();
                imageView.Image = null;
                subTitleLbl.Text = "";
                LoadData(false);
            });
        }

        /// <summary>
        /// Mirrors Left_MouseUp: with nothing focused it focuses the first thumbnail, otherwise it
        /// moves focus forward.
        /// </summary>
        void Right_MouseUp(object sender, MouseEventArgs e)
        {
            var item = stackLayout.Items.FirstOrDefault(arg => arg.Control.HasFocus);
            if (item == null)
            {
                if (stackLayout.Items.Count == 0)
                {
                    return;
                }
                item = stackLayout.Items[0];
                item.Control.Focus();
            }
            else if (item?.Control is AttachmentView view)
            {
                view.MoveFocus(MoveFocus.Next);
            }

        }

        /// <summary>
        /// async void, so callers continue before the download ends and several calls can overlap.
        /// </summary>
        private async void ShowImage(AttachmentView attachmentView)
        {
            imageView.Image = null;
            subTitleLbl.Text = "";
            // Marks this thumbnail as loading until DownloadFile returns.
            attachmentView.IsLoading = true;
            var fileBytes = await Prilatix.Attachment.DownloadFile(attachmentView.Attachment);
            attachmentView.IsLoading = false;
            Bitmap bitmap = null;
            if (fileBytes != null)
            {
                try
                {
                    // Bytes that cannot be decoded leave bitmap null, so the preview stays empty
                    // and no error is raised.
                    bitmap = new Bitmap(fileBytes);
                }
                catch
                { }
            }
            // Only applied if this thumbnail still has focus, so a slow download for an item the
            // user has already left cannot replace the current preview.
            if (attachmentView.HasFocus)
            {
                imageView.Image = bitmap;
                subTitleLbl.Text = System.IO.Path.GetFileName(attachmentView.Attachment.filename);
            }
        }

        /// <summary>
        /// Only flips the flag and the icon, then raises SizeClicked; the view does not resize
        /// itself.
        /// </summary>
        void SizeBorder_MouseUp(object sender, MouseEventArgs e)
        {
            Fullscreen = !Fullscreen;
            sizeBtn.Image = Fullscreen ? ResourcesManager.GetImage("ico-minimize") : ResourcesManager.GetImage("ico-maximize");
            SizeClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Setting Attachments to null at the end goes through the setter, which calls LoadData and
        /// hides the arrows.
        /// </summary>
        void UnloadData()
        {
            foreach (StackLayoutItem item in stackLayout.Items)
            {
                stackLayout.GotFocus -= View_GotFocus;
                stackLayout.MouseUp -= View_MouseUp;
            }
            stackLayout.Items.Clear();
            imageView.Image = null;

            Attachments = null;
            subTitleLbl.Text = "";
        }

        /// <summary>
        /// Preview updates follow focus, so keyboard movement, arrows and clicks all show the image
        /// in the same way.
        /// </summary>
        private void View_GotFocus(object sender, EventArgs e)
        {
            if (sender is AttachmentView view)
            {
                ShowImage(view);
            }
        }
        /// <summary>
        /// A click focuses the thumbnail, and the resulting GotFocus loads its image.
        /// </summary>
        private void View_MouseUp(object sender, MouseEventArgs e)
        {
            if (sender is AttachmentView view)
            {
                view.Focus();
            }
        }
    }
}
