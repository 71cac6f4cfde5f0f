/*
 * Gives the selected page, when it implements IDetailScrollable, jump-to-top and jump-to-bottom
 * scrolling through the Up and Down keys or two clickable arrow icons, and sends Ctrl+C to the
 * enclosing DetailView as a file copy. The icons are created here and exposed through properties
 * so that a surrounding layout can place them. Their click handlers are attached on load and
 * removed on unload. Changing the tab shows or hides both icons to match the new page's
 * ScrollbarVisible. A mouse press focuses the control, which the key handling requires.
 */
using Eto.Forms;
using System;
using System.Threading.Tasks;

namespace RenlaVio.v2.Controls.Detail
{
    public class DetailTabControl : TabControl
    {
 
        /// <summary>
        /// Both icons start hidden and appear only once a scrollable page with a visible scrollbar
        /// is selected.
        /// </summary>
        private ImageView downIcon = new ImageView() { Image = ResourcesManager.GetImage("ico-arrow-d"), Visible = false };
        private ImageView upIcon = new ImageView() { Image = ResourcesManager.GetImage("ico-arrow-u"), Visible = false };

        /// <summary>
        /// Nothing in this class adds the icons to a layout, so a containing view has to place them
        /// through these properties.
        /// </summary>
        public ImageView DownIcon => downIcon;
        public ImageView UpIcon => upIcon;
        /// <summary>
        /// Sets both icons in one call so that the up and down arrows always show or hide together.
        /// </summary>
        public void SetScrollableIcons(bool visible)
        {
            if (upIcon != null)
            {
                upIcon.Visible = visible;
            }

            if (downIcon != null)
            {
                downIcon.Visible = visible;
            }
        }
        /// <summary>
        /// Keys act on release, and only when the selected page implements IDetailScrollable and
        /// this control has focus; other pages ignore all three keys.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);

            IDetailScrollable pageToScroll = this.SelectedPage as IDetailScrollable;

            if (pageToScroll != null)
            {
                if (e.Key == Keys.Up && this.HasFocus)
                {
                    pageToScroll.ScrollToTop();
                }

                if (e.Key == Keys.Down && this.HasFocus)
                {
                    pageToScroll.ScrollToBottom();
                }
                // The event is marked handled before the copy so Ctrl+C goes no further; with no
                // DetailView ancestor, the null-conditional call does nothing.
                if (e.Key == Keys.C && e.Control && this.HasFocus)
                {
                    e.Handled = true;
                    this.FindParent<Views.Detail.DetailView>(null)?.HandleFileCopy();
                }
            }
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Paired with the removals in OnUnLoad so the handlers do not stay attached after the
            // control is unloaded.
            this.upIcon.MouseUp += UpIcon_MouseUp;
            this.downIcon.MouseUp += DownIcon_MouseUp;
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Taking focus on a click is what lets the HasFocus checks in OnKeyUp pass after the
            // user clicks a tab.
            this.Focus();
        }
        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);

            IDetailScrollable pageToScroll = this.SelectedPage as IDetailScrollable;

            if (pageToScroll != null)
            {
                // When the new page is not scrollable, the icons keep whatever visibility they had
                // before.
                this.SetScrollableIcons(pageToScroll.ScrollbarVisible);
            }

            Task.Run(() =>
            {
                var currentSelectedIndexAfterAction = -1;

                currentSelectedIndexAfterAction = this.SelectedIndex;

            });
        }
        protected override void OnUnLoad(EventArgs e)
        {
            this.upIcon.MouseUp -= UpIcon_MouseUp;
            this.downIcon.MouseUp -= DownIcon_MouseUp;

            base.OnUnLoad(e);
        }
        /// <summary>
        /// The down arrow jumps straight to the bottom rather than scrolling by a step, and the up
        /// arrow mirrors this toward the top.
        /// </summary>
        private void DownIcon_MouseUp(object sender, MouseEventArgs e)
        {
            IDetailScrollable pageToScroll = this.SelectedPage as IDetailScrollable;

            if (pageToScroll != null)
            {
                pageToScroll.ScrollToBottom();
            }
        }
        private void UpIcon_MouseUp(object sender, MouseEventArgs e)
        {
            IDetailScrollable pageToScroll = this.SelectedPage as IDetailScrollable;

            if (pageToScroll != null)
            {
                pageToScroll.ScrollToTop();
            }
        }
    }
}
