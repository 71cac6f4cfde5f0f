/*
 * A vertical column of three rounded buttons: send, delete and cancel. Each click is re-raised as
 * the panel's SendClicked, DeleteClicked or CancelClicked event, with the original sender and
 * arguments. The constructor builds the controls. Button handlers are attached on load and removed
 * on unload, so the events fire only while the panel is loaded.
 */
using RenlaVio.Controls;
using RenlaVio.v2.IStyle;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Reflection;

namespace RenlaVio.v2.Views.Minimized
{
    public class SendDiscussionMinimizedPanel : StackLayout
    {
        private RoundedImageButton sendButton;
        private RoundedImageButton deleteButton;
        private RoundedImageButton cancelButton;
        public event EventHandler SendClicked;
        public event EventHandler CancelClicked;
        public event EventHandler DeleteClicked;

        /// <summary>
        /// Exposed so the owner can recolour the send button for each discussion type.
        /// </summary>
        public RoundedImageButton SendButton
        {
            get
            {
                return this.sendButton;
            }
        }

        public SendDiscussionMinimizedPanel()
        {
            this.InitLayout();
        }

        private void InitLayout()
        {
            sendButton = new RoundedImageButton(4, false)
            {
                Image = Bitmap.FromResource("RenlaVio.Resources.fa.small22.paper-plane.png"),
                ToolTip = Language.Translate("req_discussion_send"),
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
                Size = new Size(30, 25),
                Padding = new Padding(4,2,8, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer
            };
            this.sendButton.ImageBorder.Padding = new Padding(4);
            // Send rounds one pair of corners and cancel the opposite pair, while delete between
            // them is left square; with Spacing 1 the three read as one block.
            this.sendButton.Rounded(6,6,0,0);

            // Unlike the other two buttons, delete shows a translated text label rather than only
            // a tooltip.
            deleteButton = new RoundedImageButton(4, false)
            {
                Image = ResourcesManager.GetImage("ico-trash1"),
                Text = Prilatix.Language.Translate("server_conflict_deleteBtn_lbl"),
                BackgroundColor = PrilatixColors.NotificationBoxError,
                TextColor = Colors.White,
                Size = new Size(30, 25),
                Padding = new Padding(4, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer
            };
            this.deleteButton.ImageBorder.Padding = new Padding(4);

            cancelButton = new RoundedImageButton(4, false)
            {
                Image = ResourcesManager.GetImage("ico-button-close"),
                ToolTip = Language.Translate("prilatix_default_close"),
                BackgroundColor = PrilatixColors.ButtonBackground1,
                TextColor = PrilatixColors.DefaultForeground,
                Size = new Size(30, 25),
                Padding = new Padding(4, 2, 8, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer
            };
            this.cancelButton.ImageBorder.Padding = new Padding(4);
            this.cancelButton.Rounded(0,0,6,6);
            

            // Same top padding of 20 as the toolbar in the minimized panels.
            this.Orientation = Orientation.Vertical;
            this.HorizontalContentAlignment = HorizontalAlignment.Center;
            this.VerticalContentAlignment = VerticalAlignment.Stretch;
            this.Spacing = 1;
            this.Padding = new Padding(0, 20, 0, 0);
            this.Items.Add(this.sendButton);
            this.Items.Add(this.deleteButton);
            this.Items.Add(this.cancelButton);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.sendButton.Clicked += this.SendButton_Clicked;
            this.deleteButton.Clicked += this.DeleteButton_Clicked;
            this.cancelButton.Clicked += this.CancelButton_Clicked;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            this.sendButton.Clicked -= this.SendButton_Clicked;
            this.deleteButton.Clicked -= this.DeleteButton_Clicked;
            this.cancelButton.Clicked -= this.CancelButton_Clicked;

            base.OnUnLoad(e);
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            // With no subscriber, the null-conditional makes the click a no-op.
            this.CancelClicked?.Invoke(sender, e);
        }

        private void DeleteButton_Clicked(object sender, EventArgs e)
        {
            this.DeleteClicked?.Invoke(sender, e);
        }

        private void SendButton_Clicked(object sender, EventArgs e)
        {
            this.SendClicked?.Invoke(sender, e);
        }
    }
}
