/*
 * Shows a horizontal strip with an attachment icon, a link-styled label and a dropdown arrow for a
 * list of attachments. The constructor builds the controls, and InitAsync, which must come after
 * it, fills the label from how many attachments there are and shows the arrow only when there are
 * several. A click opens a single attachment directly or pops up a menu with one entry per
 * attachment. The click handler is attached only between OnLoad and OnUnLoad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using RenlaVio.Controls;
using Eto.Drawing;
using Eto.Forms;
using Color = Eto.Drawing.Color;
using Label = Eto.Forms.Label;
using Size = Eto.Drawing.Size;
using TextArea = Eto.Forms.TextArea;

namespace RenlaVio.Preview
{
    public class AttachmentPreviewPanel : StackLayout
    {
        private ImageView expandIconImageView;
        private ImageView fileIconImageView;
        private LinkButton linkButton;

        /// <summary>
        /// Holds the list passed to the latest InitAsync call and may be null; the click handler
        /// reads it, so clicks always act on the last list given.
        /// </summary>
        public List<Attachment> Attachments { get; private set; }

        public AttachmentPreviewPanel()
        {
            Orientation = Orientation.Horizontal;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            Spacing = 8;
            Padding = 3;
            Style = "AttachmentPreviewPanel";

            InitControls();
        }

        /// <summary>
        /// Completes synchronously because nothing is awaited. For three attachments the label
        /// reads the translated title followed by " (3)".
        /// </summary>
        public async Task InitAsync(List<Attachment> attachments)
        {
            Attachments = attachments;

            if(attachments == null || attachments.Count == 0)
            {
                linkButton.Text = Language.Translate("no_attachements");
            }
            else if(attachments.Count == 1)
            {
                // With exactly one element, FirstOrDefault returns that attachment, so its file
                // name becomes the label.
                linkButton.Text = attachments.FirstOrDefault().filename;
            }
            else
            {
                linkButton.Text = Language.Translate("fileselecter_title") + " (" + attachments.Count.ToString() + ")";
            }

            // The arrow signals that a click opens a choice menu, which happens only for more than
            // one attachment.
            expandIconImageView.Visible = attachments != null && attachments.Count > 1;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Paired with the removal in OnUnLoad so repeated load and unload cycles never stack
            // duplicate handlers.
            linkButton.Click += LinkButton_Click;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            linkButton.Click -= LinkButton_Click;

            base.OnUnLoad(e);
        }

        private void InitControls()
        {
            fileIconImageView = new ImageView { Image = ResourcesManager.GetImage("ico-attachment") };
            expandIconImageView = new ImageView { Image = Bitmap.FromResource("RenlaVio.Resources.fa_gray.small.dropdown.png") };
            linkButton = new LinkButton { TextColor = PrilatixColors.LinkButton };

            Items.Add(fileIconImageView);
            Items.Add(new StackLayoutItem { Control = linkButton, Expand = true });
            Items.Add(new Panel { Content = expandIconImageView, Padding = 3 });
        }

        private void LinkButton_Click(object sender, EventArgs e)
        {
            // A null or empty list makes the click do nothing.
            if (Attachments != null && Attachments.Count > 0)
            {
                if (Attachments.Count == 1)
                {
                    CellFile.ShowFile(Attachments.FirstOrDefault());
                }
                else
                {
                    var popupMenu = new ContextMenu { Style = "AttachmentPreviewPanel"};

                    foreach (var attachment in Attachments)
                    {
                        // Each menu item's lambda captures that iteration's own attachment, so
                        // every entry opens its own file.
                        var menuItem = new ButtonMenuItem((s, o) =>
                            {
                                CellFile.ShowFile(attachment);
                            }) { Text = attachment.filename, Image = PrilatixApplication.PrilatixInstance.GetIcon(attachment.filename) };

                        menuItem.Style = "AttachmentPreviewPanel";
                        popupMenu.Items.Add(menuItem);
                    }

                    popupMenu.Show();
                }
            }
        }
    }
}
