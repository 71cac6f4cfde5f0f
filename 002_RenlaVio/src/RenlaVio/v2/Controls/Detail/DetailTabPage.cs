/*
 * Shows one database object as a tab page and pairs it with a hidden companion PreviewForm that
 * gives the page its own taskbar entry while another tab is selected. The constructor creates,
 * shows and minimizes the form. Its events are attached on load, and either OnRemove or OnUnLoad
 * detaches them and closes the form. When the window is restored to Normal, the page asks its
 * owning DetailTabForm to come forward and reopen the object. Closing the window reports the page
 * back to that owner through TabVirtualFormClosed. Setting Object updates both the tab text and
 * the window title on the UI thread.
 */
using Prilatix;
using Eto.Forms;

namespace RenlaVio.v2.Controls.Detail
{
    public class DetailTabPage<T> : PrilatixTabPage
        where T : IDatabaseObject, IOfflineObject, IListItem
    {
        /// <summary>
        /// Set to null after OnRemove or OnUnLoad; the setter and both cleanup paths check for
        /// that.
        /// </summary>
        private PreviewForm form;  

        private T obj;
        public T Object
        {
            get { return obj; }
            set
            {
                obj = value;
                // Runs through Application.Instance.Invoke so the title update happens on the UI
                // thread even if the setter is called from another thread.
                Application.Instance.Invoke(() =>
                {
                    this.Text = Object.GetObjectTitle();
                    if (form != null)
                    {
                        form.Title = Object.GetObjectTitle();
                    }
                });
            }
        }
        public DetailTabPage(T obj)
        {
            Style = "prilatix";
            // Runs before form exists, so the setter's null check skips the window title here and
            // the constructor sets it below.
            this.Object = obj;

            form = new PreviewForm();
            form.Title = Object.GetObjectTitle();
            // Discussion objects get a distinct window icon, and every other type uses the square
            // logo.
            if (obj is Discussion)
            {
                form.Icon = new Eto.Drawing.Icon(1, (Eto.Drawing.Bitmap)ResourcesManager.GetImage("prilatix_notification_orange"));
            }
            else
            {
                form.Icon = new Eto.Drawing.Icon(1, ResourcesManager.GetBitmapFromResource("logo-square.png"));
            }
            form.Style = "prilatix2";
            // The form is shown and then minimized straight away, so it gets a taskbar entry
            // without appearing over the main window.
            form.Show();
            form.Minimize();
        }



        public override void OnSelectedChanged()
        {
            // The companion window is hidden while its own tab is selected, so only unselected
            // pages keep a taskbar entry.
            form.Visible = !IsSelected;

        }
        /// <summary>
        /// Does the same teardown as OnUnLoad; whichever runs second finds form null and does
        /// nothing.
        /// </summary>
        public void OnRemove()
        {
            if (form != null)
            {
                form.Closed -= Form_Closed;
                form.WindowStateChanged -= Form_WindowStateChanged;
                form.Close();
                form = null;
            }
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);

            // Attached here rather than in the constructor, so the constructor's Minimize call
            // never reaches Form_WindowStateChanged.
            form.WindowStateChanged += Form_WindowStateChanged;
            form.Closed += Form_Closed;
        }
        private void Form_Closed(object sender, System.EventArgs e)
        {
            // Only an owner of type DetailTabForm<T> is told; under any other parent window the
            // close goes unreported.
            if (ParentWindow is Views.DetailTabForm<T> virtualTab)
            {
                virtualTab.TabVirtualFormClosed(this);
            }
        }
        protected override void OnUnLoad(System.EventArgs e)
        {
            if (form != null)
            {

                form.Closed -= Form_Closed;
                form.WindowStateChanged -= Form_WindowStateChanged;
                form.Close();
                form = null;
            }
            base.OnUnLoad(e);
        }
        private void Form_WindowStateChanged(object sender, System.EventArgs e)
        {
            switch (form.WindowState)
            {

                case WindowState.Maximized:
                case WindowState.Minimized:
                default:
                    break;
                // Only a restore to Normal brings the owner forward and reopens this object;
                // maximize, minimize and other states are ignored.
                case WindowState.Normal:
                    {
                        if (ParentWindow is Views.DetailTabForm<T> virtualTab)
                        {
                            virtualTab.Focus();
                            virtualTab.BringToFront();

                            virtualTab.OpenPage(Object);
                        }
                    }
                    break;
            }
        }
    }

    public class PreviewForm : Form
    {
        public PreviewForm()
        {
            // Borderless, without maximize or minimize buttons, and not activated on show, so
            // creating it does not take focus from the main window.
            WindowStyle = WindowStyle.None;
            Maximizable = false;
            Minimizable = false;

            ShowActivated = false;

            ShowInTaskbar = true;

            // A zero size and a location far above the screen keep the window out of sight while
            // its taskbar entry remains.
            ClientSize = new Eto.Drawing.Size(000, 000);
            Size = new Eto.Drawing.Size(000, 000);
            AutoSize = false;

            Location = new Eto.Drawing.Point(000, -10000);
        }
        /// <summary>
        /// Minimizing on both gaining and losing focus sends the window straight back to the
        /// taskbar whenever it is activated or left.
        /// </summary>
        protected override void OnGotFocus(System.EventArgs e)
        {
            base.OnGotFocus(e);

            Minimize();
        }
        protected override void OnLostFocus(System.EventArgs e)
        {

            base.OnLostFocus(e);

            Minimize();
        }
    }
}
