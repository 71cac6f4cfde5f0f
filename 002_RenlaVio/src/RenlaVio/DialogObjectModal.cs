/*
 * Hosts a MainDetailPanel<T> for one database object in a resizable modal dialog placed near its
 * container. A close first goes through the panel's OnBackPressed, if one is set, and is cancelled
 * while cancelClose is true. The panel's CloseAction clears cancelClose and closes again, which
 * plays a slide-out animation and after 600 ms closes for real with forceClose. Resizing is
 * debounced with two 300 ms timers. BeforeResize runs at the start of a burst of size changes, and
 * AfterResize runs once the changes stop for 300 ms. OnClosed raises Saved with the object's id.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class DialogObjectModal<T> : Dialog where T : class, IDatabaseObject, IOfflineObject, new()
    {
        #region Fields

        /// <summary>
        /// Raised from OnClosed on every close that reaches it, not only after a save, and carries
        /// content.Object.id.
        /// </summary>
        public event EventHandler<int> Saved;

        private Container container;
        private MainDetailPanel<T> content;
        private bool forceClose = false;

        /// <summary>
        /// After AfterResize runs, this timer keeps shouldResize false for 300 ms, so the size
        /// changes that AfterResize itself causes do not trigger BeforeResize again.
        /// </summary>
        private System.Timers.Timer ignoreTimer;

        /// <summary>
        /// True while OnBackPressed runs inside OnClosing. It stops CloseAction from starting a
        /// nested Close when the panel calls it synchronously.
        /// </summary>
        private bool isClosing = false;

        /// <summary>
        /// Restarted on every SizeChanged, so it fires only 300 ms after the last size change of a
        /// burst.
        /// </summary>
        private System.Timers.Timer resizeTimer;

        private bool shouldResize = true;

        #endregion

        #region Constructors

        public DialogObjectModal(MainDetailPanel<T> content, Container container)
        {
            this.Style = "clearOpacity";

            this.content = content;
            this.container = container;
            BackgroundColor = ColorHelper.White;
            Resizable = true;
            Title = content.InitTitle();

            resizeTimer = new System.Timers.Timer(300) {Enabled = false};

            ignoreTimer = new System.Timers.Timer(300) {Enabled = false};

            resizeTimer.Elapsed += ResizingDone;
            ignoreTimer.Elapsed += IgnoreDone;

            // The panel calls this to approve the close. If it is called from inside OnBackPressed
            // during OnClosing, isClosing is true and the pending close simply continues with
            // cancelClose now false. If it is called later, it starts a new Close.
            content.CloseAction = () =>
                                  {
                                      Application.Instance.Invoke(() =>
                                                                  {
                                                                      cancelClose = false;
                                                                      if (!isClosing)
                                                                      {
                                                                          Close();
                                                                      }

                                                                  });



                                  };

            InitView();



            SizeChanged += Resize;
        }

        #endregion

        #region overrides

        /// <summary>
        /// Starts as true, so the first close asks the panel. Once CloseAction has cleared it,
        /// later closes skip OnBackPressed.
        /// </summary>
        private bool cancelClose = true;

        /// <summary>
        /// Refreshes the panel before the blocking ShowModal call, so the data is current when the
        /// dialog appears.
        /// </summary>
        public void Show()
        {
            ShowInTaskbar = true;
            content.RefreshContent();
            this.ShowModal();
        }

        /// <summary>
        /// Timers from System.Timers repeat by default, so Stop keeps this from firing again.
        /// BeforeResize is allowed again after this.
        /// </summary>
        protected void IgnoreDone(object sender, System.Timers.ElapsedEventArgs e)
        {
            ignoreTimer.Stop();
            shouldResize = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            Saved?.Invoke(this, content.Object.id);

            base.OnClosed(e);


            SizeChanged -= Resize;

            FormHelper.DetachAndDispose(this);

            this.Dispose();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (forceClose)
            {
                e.Cancel = false;
                base.OnClosing(e);
                return;
            }
            isClosing = true;
            // Lets the panel intercept the close, for example to ask about unsaved changes. The
            // close stays cancelled unless the panel called CloseAction during this call.
            if (content.OnBackPressed != null && cancelClose)
            {
                content.OnBackPressed.Invoke();
                isClosing = false;

                if (cancelClose)
                {
                    e.Cancel = cancelClose;
                }

            }

            if (!e.Cancel)
            {
                // The close is cancelled so the animation can play; the 600 ms delay then calls
                // Close with forceClose set, which takes the first branch.
                e.Cancel = true;

                Style = "animateDialogCloseToRight";

                Task.Factory.StartNew(() =>
                {

                    Thread.Sleep(600);

                    Application.Instance.Invoke(() =>
                    {

                          forceClose = true;
                          Close();

                    });



                });


                return;
            }


            try
            {
                // Reached only when the close stays cancelled, so the base handler sees the
                // cancelled args.
                base.OnClosing(e);
            }
            catch (Exception exception)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, exception);
            }

        }

        protected override void OnLoad(EventArgs e)
        {

            base.OnLoad(e);
            // On Windows, the dialog stays topmost while it slides in for about 550 ms. Then it
            // drops topmost, sends the container's parent window back (errors ignored), comes to
            // the front and focuses its content.
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
            {
                Topmost = true;

                Style = "animateDialogOpenFromRight";

                Task.Factory.StartNew(() =>
                                     {

                                         Thread.Sleep(550);
                                         Application.Instance.Invoke(() =>
                                         {
                                     
                                             this.Topmost = false;
                                             try
                                             {
                                                 ((Control)container.LogicalParent).ParentWindow.SendToBack();
                                             }
                                             catch
                                             {
                                            
                                             }

                                             this.BringToFront();

                                             Content.Focus();
                                         });

                                     });

            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // On Mac the opening animation starts at OnShown rather than OnLoad.
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
            {
                Style = "animateDialogOpenFromRight";
            }
        }

        // Event handlers

        protected void ResizingDone(object sender, System.Timers.ElapsedEventArgs e)
        {
            // This handler runs on a timer thread, so panel work is marshalled to the UI thread
            // and any exception from it is swallowed.
            resizeTimer.Stop();

            Application.Instance.Invoke(() =>
            {

                try
                {
                    if (content != null)
                    {
                        content.Visible = true;
                        content.AfterResize();
                    }

                }
                catch
                {
                }

            });


            // These run right after the synchronous Invoke and start the ignore window that
            // IgnoreDone ends.
            shouldResize = false;
            ignoreTimer.Stop();
            ignoreTimer.Start();
        }

        #endregion

        #region Methods

        private void InitView()
        {
            try
            {
                // Makes the dialog 100 px narrower and 50 px shorter than the container, e.g.
                // 1280x800 becomes 1180x750. It falls back to 1024x768 if this throws.
                ClientSize = new Size(container.Width - 100, container.Height - 50);
            }
            catch
            {
                ClientSize = new Size(1024, 768);
            }

            MinimumSize = new Size(400, 400);

            SetLocation();

            Style = "modal";

            Content = content;

        }

        private void Resize(object sender, EventArgs e)
        {
            // Only the first change of a burst, outside the ignore window, calls BeforeResize;
            // AfterResize in ResizingDone makes the panel visible again.
            if (shouldResize)
            {
                content.BeforeResize();
            }


            resizeTimer.Stop();
            resizeTimer.Start();
        }

        /// <summary>
        /// Places this dialog slightly offset from the parent container's location
        /// </summary>
        private void SetLocation()
        {
            if (container != null)
            {
                PointF parentPosition;

                if (container.LogicalParent == null)
                {
                    parentPosition = container.Location;
                }
                else
                {
                    // The parent's Location is used without converting it to screen coordinates.
                    // With a parent at (200,100), the dialog goes to (250,125). A null container
                    // leaves Location unchanged.
                    parentPosition = ((Control)container.LogicalParent).Location;
                }

                parentPosition.X += 50;
                parentPosition.Y += 25;
                Location = new Point((int)parentPosition.X, (int)parentPosition.Y);
            }
        }



        #endregion
    }
}
