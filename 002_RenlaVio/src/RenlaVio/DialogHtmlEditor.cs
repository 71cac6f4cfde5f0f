/*
 * Shows a caller-supplied editing control in a modal dialog that sits centred over a container.
 * The constructor stores its inputs and calls InitView, which sizes and places the dialog and sets
 * the parent window's style to "movableFalse"; OnClosed sets it back to "movableTrue". Closing
 * takes two passes. The first pass of OnClosing reads the edited text through getContent, sets
 * saved, cancels the close and starts a closing animation. After 300 ms it sets forceClose and
 * calls Close again, and the second pass lets the close go through.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;



namespace RenlaVio
{
    public class DialogHtmlEditor : Dialog
    {
        #region Fields

        /// <summary>
        /// Set to true only after getContent has returned without throwing, so callers can read it
        /// after the dialog closes to see whether the content was read.
        /// </summary>
        public bool saved = false;
        Container container;
        /// <summary>
        /// Stays false until just before the delayed second Close, so only that final pass skips
        /// reading the content and the animation.
        /// </summary>
        private bool forceClose = false;
        /// <summary>
        /// Turns the hosted control into text. It is called once per first closing pass, with the
        /// same control that InitView placed in Content.
        /// </summary>
        Func<Control, string> getContent;
        String originalText;
        RichTextArea resultControl;

        #endregion

        #region Constructors

        

        public DialogHtmlEditor(Container container, Control content, RichTextArea resultControl, Func<Control, string> getContent, string originalText)
        {
            // The style string is replaced later, by "modal" in InitView and by the animation
            // styles, so it only holds until then.
            this.Style = "clearOpacity";


            // Must be assigned before InitView runs, because InitView puts this control into
            // Content.
            this.content = content;
            this.container = container;
            this.resultControl = resultControl;
            this.getContent = getContent;
            this.originalText = originalText;

            InitView();
        }

        #endregion

        #region overrides

        private Control content { get; set; }

        /// <summary>
        /// Undoes the "movableFalse" style set in InitView, then detaches and disposes this dialog,
        /// so it cannot be shown again.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            ((Window)container.ParentWindow).Style = "movableTrue";
            
            FormHelper.DetachAndDispose(this);

            this.Dispose();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Second pass, reached from the delayed Close below: no reading, no animation, just
            // the normal close.
            if (forceClose)
            {
                e.Cancel = false;
                base.OnClosing(e);
                return;
            }

            try
            {
                var newText = getContent.Invoke(content);
                
                if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
                {
                    // Only on Mac is the edited text copied into resultControl here. Clearing
                    // Style before setting "richtext" makes the assignment a real change even if
                    // the style was already "richtext".
                    resultControl.Text = newText;
                    resultControl.Style = "";
                    resultControl.Style = "richtext";
                }

                
                saved = true;

                // Cancelling keeps the window open while the closing animation plays; the real
                // close happens in the delayed callback.
                e.Cancel = true;
                
                Style = "animateDialogCloseToBottom";

                // Waits on a worker thread so the UI thread stays free, then marshals back to it
                // because Close and the base handler must run there.
                Task.Factory.StartNew(() =>
                {
                        Thread.Sleep(300);

                        Application.Instance.Invoke(() =>
                        {
                            // forceClose must be true before Close is called, so the re-entered
                            // OnClosing takes the early branch and does not start the animation
                            // again.
                            base.OnClosing(e);
                            forceClose = true;
                            this.Close();
                        });


                });


            }
            catch (Exception exception)
            {
                // If getContent throws, the error is logged under "Type/Method" and e.Cancel is
                // left as it was, so saved stays false.
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, exception);
            }

            
        }

        protected override void OnLoad(EventArgs e)
        {

            base.OnLoad(e);

            // Windows gets the opening animation at load; Mac gets it in OnShown instead.
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
            {
                Style = "animateDialogOpenFromBottom";
            }


        }

        protected override void OnShown(EventArgs e)
        {
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
            {
                Style = "animateDialogOpenFromBottom";
            }
            base.OnShown(e);
            
        }


        #endregion
 

        #region Methods

        void InitView()
        {
            BackgroundColor = ColorHelper.White;


            var width = 500;
            var height = 800;

            // The size is capped at 500x800 and kept 100 px smaller than the container. For
            // example, a 450x700 container gives 350x600, while a 1400x1000 container gives
            // 500x800.
            width = (int)Math.Min(width, container.Width - 100);
            height = (int)Math.Min(height, container.Height - 100);
            ClientSize = new Size(width, height);

            var screenY = Screen.WorkingArea.Height;

            PointF parentPosition;

            // With no logical parent, the container's Location is used as it is; otherwise it is
            // converted to screen coordinates through the parent.
            if (container.LogicalParent == null)
            {
                parentPosition = container.Location;
            }
            else
            {
                parentPosition = ((Control)container.LogicalParent).PointToScreen(container.Location);
            }
           

            try
            {
                // Centres the dialog horizontally: a 1200-wide container and a 500-wide dialog
                // give X += 350. If this throws, a fixed 50 px offset is used instead.
                parentPosition.X += (container.Width - width) / 2;
            }
            catch
            {
                parentPosition.X += 50;
            }

            try
            {
                // Same centring on the vertical axis, with the same 50 px fallback.
                parentPosition.Y += (container.Height - height) / 2;
            }
            catch
            {
                parentPosition.Y += 50;
            }
            
            Style = "modal";
            Location = new Point((int) parentPosition.X, (int)parentPosition.Y);
            Content = content;

            ((Window)container.ParentWindow).Style = "movableFalse";

        }

        #endregion
    }
}
