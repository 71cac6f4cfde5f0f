/*
 * Hosts one object's detail view in its own window, with an attachment browser that can be laid
 * over it. The abstract DetailForm holds the shared pieces: a PixelLayout with three children, the
 * detail view, a translucent overlay panel and the image browser. All three are placed at the
 * origin and added in that order, and DetailForm also holds the logic to open and close the
 * browser. DetailForm<T> builds an empty layout in its constructor but creates the detail view
 * only when the window is first shown, and from then on keeps all three children sized to the
 * content on every resize. While the browser is open, the overlay is visible and the detail view
 * is disabled.
 */
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;
using RenlaVio.v2.Views.Detail;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views
{
    /// <summary>
    /// Base for detail windows: subclasses create the three layout children and override
    /// PositionImageBrowser, since the base version does nothing.
    /// </summary>
    public abstract class DetailForm : Form
    {
        protected DetailView detailView;
        protected ImageBrowserView imageBrowserView;
        /// <summary>
        /// Panel sized to the whole content and shown together with the browser, dimming the detail
        /// view behind it while attachments are displayed.
        /// </summary>
        protected Panel opacityBorder;
        protected PixelLayout pixelLayout;

        /// <summary>
        /// Zugriff auf das DetailView
        /// </summary>
        public DetailView DetailView => detailView;

        /// <summary>
        /// Zeigt die Anhangsansicht an
        /// </summary>
        public void ShowImageBrowser(List<Attachment> attachments, Attachment attachment, bool hardDelete,
            bool canDelete, string title)
        {
            // Removing and re-adding the browser makes it the layout's last child again, after the
            // detail view and the overlay.
            pixelLayout.Remove(imageBrowserView);
            pixelLayout.Add(imageBrowserView, 0, 0);
            // Sizing goes through the subclass override and happens before the browser is made
            // visible.
            PositionImageBrowser();
            imageBrowserView.Visible = true;
            opacityBorder.Visible = true;
            imageBrowserView.Title = title;
            imageBrowserView.HardDelete = hardDelete;
            imageBrowserView.CanDelete = canDelete;
            (imageBrowserView.SelectAttachmnent, imageBrowserView.Attachments) = (attachment, attachments);
            // The detail view may not exist yet, because DetailForm<T> creates it only on first
            // show.
            if (detailView != null)
                detailView.Enabled = false;
        }

        /// <summary>
        /// Blendet eine geöffnete Anhangsansicht aus
        /// </summary>
        protected void HideImageBrowser(object sender, EventArgs e)
        {
            imageBrowserView.Visible = false;
            opacityBorder.Visible = false;
            if (detailView != null)
                detailView.Enabled = true;
        }

        protected virtual void PositionImageBrowser()
        {
            
        }
    }

    /// <summary>
    /// Per-object window: the constructor stores the object and builds an empty layout, and Init
    /// fills that layout once the window is on screen.
    /// </summary>
    public class DetailForm<T> : DetailForm where T : IDatabaseObject, IOfflineObject, IListItem
    {
        private const int Delay = 100;
        private T obj;

        public DetailForm(T obj)
        {
            Style = "prilatix";
            BackgroundColor = PrilatixColors.DefaultBackground;
            ShowActivated = true;
            ShowInTaskbar = true;

            this.obj = obj;

            SetLocation();
            InitLayout();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Init();
        }

        private void Init()
        {
            // Keeps the view from being built twice if OnShown runs again.
            if (detailView == null)
            {
                Width -= 1;
                detailView = Services.NavigationService.CreateContent(obj);
                Icon = new Icon(1f, (Bitmap)ResourcesManager.GetImage("s16." + detailView.IconRef));
                // The window title follows the view's WindowTitle in one direction only.
                this.Bind(c => c.Title, detailView, m => m.WindowTitle, DualBindingMode.OneWay);
                detailView.SetFormStyle();
                detailView.CloseClicked += DetailView_CloseClicked;
                pixelLayout.Add(detailView, 0, 0);
                pixelLayout.Add(opacityBorder, 0, 0);
                pixelLayout.Add(imageBrowserView, 0, 0);
                // Overlay and view take the full content size, while the browser gets its inset
                // box from PositionImageBrowser.
                opacityBorder.Size = Content.Size;
                detailView.Size = Content.Size;
                PositionImageBrowser();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            detailView?.Dispose();
            base.OnClosed(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            imageBrowserView.CloseClicked += HideImageBrowser;
            imageBrowserView.SizeClicked += ImageBrowserView_SizeChanged;
        }

        private void ImageBrowserView_SizeChanged(object sender, EventArgs e)
        {
            PositionImageBrowser();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Resize events can arrive before Init has created the view, and nothing is laid out
            // then.
            if (detailView != null)
            {
                detailView.Size = Content.Size;
                opacityBorder.Size = Content.Size;
                PositionImageBrowser();
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            if (detailView != null)
                detailView.CloseClicked -= DetailView_CloseClicked;
            imageBrowserView.CloseClicked -= HideImageBrowser;
            imageBrowserView.SizeClicked -= ImageBrowserView_SizeChanged;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Switches to the closing animation style and waits 600 ms before closing, so the
        /// animation can run first.
        /// </summary>
        private async void DetailView_CloseClicked(object sender, EventArgs e)
        {
            Style = "animateDialogCloseToBottom";
            await Task.Delay(600);
            Close();
        }

        /// <summary>
        /// Sets the Layout.
        /// </summary>
        private void InitLayout()
        {
            pixelLayout = new PixelLayout();

            imageBrowserView = new ImageBrowserView
            {
                Visible = false
            };

            opacityBorder = new Panel
            {
                Visible = false,
                BackgroundColor = PrilatixColors.DefaultBorder
            };
            opacityBorder.SetOpacity(0.8);

            Content = pixelLayout;
        }

        /// <summary>
        /// Overrides the base method, so the calls in this class and the base ShowImageBrowser
        /// both reach this version.
        /// </summary>
        protected override void PositionImageBrowser()
        {
            // Outside fullscreen the browser is inset by 100 px on each side: with content of
            // 1000x800 it becomes 800x600 at (100,100). In fullscreen it fills the content from
            // (0,0). Math.Max keeps the sizes at zero when the content is smaller than 200.
            var offset = imageBrowserView.Fullscreen ? 0 : 200;
            imageBrowserView.Width = Math.Max(0, Content.Width - offset);
            imageBrowserView.Height = Math.Max(0, Content.Height - offset);
            pixelLayout.Move(imageBrowserView, offset / 2, offset / 2);
        }

        private void SetLocation()
        {
            PrilatixForm2.SetModalOnScreen(this);
        }
    }
}
