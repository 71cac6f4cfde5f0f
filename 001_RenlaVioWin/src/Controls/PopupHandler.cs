/*
 * Backs a cross-platform popup widget with a WPF Popup subclass, so Eto code can open, place and
 * style it. The constructor builds the EtoPopup. Initialize attaches AutoRepositionPopupBehavior
 * and a ScrollTrigger whose action closes the popup, and the PlacementTarget setter moves that
 * trigger onto each new target. EtoPopup reports its opens and closes to the application handler,
 * which closes the previously recorded popup when another opens unless that popup has StaysOpen
 * set. The background colour is kept in a field so content supplied later still receives it.
 */
using RenlaVio.v2;
using RenlaVio.v2.Controls;
using Eto.Drawing;
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms;
using Microsoft.Xaml.Behaviors;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using WpfBinding = System.Windows.Data.Binding;

namespace RenlaVio.Win.Controls
{
    public class PopupHandler : WpfPanel<System.Windows.Controls.Primitives.Popup, RenlaVio.v2.Controls.Popup, Eto.Forms.Control.ICallback>, RenlaVio.v2.Controls.Popup.IHandler, RenlaVio.v2.IStyle.IPopupStyle
    {
        private Color _backgroundColor;
        private ScrollTrigger trigger;

        /// <summary>
        /// StaysOpen false lets WPF close the popup when the user clicks outside it.
        /// AllowsTransparency must be true for the slide animation to play.
        /// </summary>
        public PopupHandler()
        {
            // Handler = this routes EtoPopup.MeasureOverride through this handler.
            Control = new EtoPopup()
            {
                Handler = this,
                Focusable = false,
                PopupAnimation = PopupAnimation.Slide,
                StaysOpen = false,
                AllowsTransparency = true,
                Placement = PlacementMode.Bottom
            };

            PrilatixApplication.SetDpiScale(Control);
        }

        protected override void Initialize()
        {
            base.Initialize();

            // While the popup is open, the behavior nudges HorizontalOffset whenever the placement
            // target's layout updates or its window receives WM_MOVING, so the popup follows the
            // target.
            Interaction.GetBehaviors(Control).Add(new AutoRepositionPopupBehavior());

            // The trigger is not attached here. The PlacementTarget setter attaches it to the
            // target's container. Once attached, any scroll of a ScrollViewer at or above that
            // container runs the command below, which closes the popup.
            this.trigger = new ScrollTrigger();
            this.trigger.Actions.Add(new Microsoft.Xaml.Behaviors.InvokeCommandAction() { Command = new v2.Command() { ExecuteCmd = obj => {

                Control.IsOpen = false;

            } } });

        }

        public override Color BackgroundColor
        {
            get => this._backgroundColor;
            // The colour is always stored. It is applied to the current child only when that child
            // is a Control; panels and other element types have no Background to set here.
            set
            {
                _backgroundColor = value;
                if(Control?.Child is System.Windows.Controls.Control c){
                    c.Background = (System.Windows.Media.Brush)value.ToWpfBrush();
                }
            }
        }
        /// <summary>
        /// The Popup subclass Eto sees as this handler's Control. It delegates measuring to its
        /// handler and reports open and close to both the application and the Eto widget.
        /// </summary>
        public class EtoPopup : System.Windows.Controls.Primitives.Popup
        {
            public IWpfFrameworkElement Handler { get; set; }

            protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
            {
                // Handler?.MeasureOverride yields a nullable Size, which is null only when Handler
                // is null; in that case the popup measures itself.
                return Handler?.MeasureOverride(constraint, base.MeasureOverride) ?? base.MeasureOverride(constraint);
            }

            protected override void OnOpened(EventArgs e)
            {
                base.OnOpened(e);

                // The application handler records the popup it last saw opened. Opening this one
                // closes that one first, unless it is this same popup or its StaysOpen is true.
                if (Eto.Forms.Application.Instance.Handler is PrilatixApplicationHandler h)
                {
                    if (h.Popup != null && h.Popup != this && !h.Popup.StaysOpen)
                    {
                        h.Popup.IsOpen = false;
                    }
                    // Even a previous popup with StaysOpen true stops being the recorded one, so
                    // its own OnClosed will later leave the field untouched.
                    h.Popup = this;
                }

                if (Handler is PopupHandler wpfpopuphandler)
                {
                    // Mirrors the WPF open state onto the Eto widget so both sides report the same
                    // value.
                    wpfpopuphandler.Widget.IsOpen = true;
                }
            }
            protected override void OnClosed(EventArgs e)
            {
                base.OnClosed(e);

                if (Eto.Forms.Application.Instance.Handler is PrilatixApplicationHandler h)
                {
                    // Clears the app-wide popup only when the stored popup is this one.
                    if (h.Popup == this)
                    {
                        h.Popup = null;
                    }
                }

                if (Handler is PopupHandler wpfpopuphandler)
                {
                    // Covers closes that WPF starts, such as an outside click with StaysOpen
                    // false, as well as closes the widget requests.
                    wpfpopuphandler.Widget.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// The getter converts the WPF target back to an Eto control; a target that is not a
        /// FrameworkElement reads as null.
        /// </summary>
        public Eto.Forms.Control PlacementTarget { get => Control.PlacementTarget is FrameworkElement f ? f.ToEto() : null; set

            {

                // A null value, or a control with no WPF element, leaves the current target and
                // its trigger unchanged.
                var ef = value?.GetWpfFrameworkElement();
                if (ef != null)
                {
                    // The popup is placed against the element's ContainerControl, not the inner
                    // element, and the trigger is attached to that container too.
                    var fe = ef.ContainerControl;
                    if (Control.PlacementTarget != null)
                    {
                        Interaction.GetTriggers(Control.PlacementTarget).Remove(this.trigger);
                    }
                    Control.PlacementTarget = fe;
                    // Each assignment moves the same trigger to the new target. The previous
                    // target no longer keeps it.
                    Interaction.GetTriggers(fe).Add(this.trigger);
                }


            }

        }

        public bool IsOpen { get => Control.IsOpen; set => Control.IsOpen = value; }

        public double VerticalOffset { get => Control.VerticalOffset; set => Control.VerticalOffset = value; }

        public double HorizontalOffset { get => Control.HorizontalOffset; set => Control.HorizontalOffset = value; }

        public bool StaysOpen { get => Control.StaysOpen; set => Control.StaysOpen = value; }

        /// <summary>
        /// Called with new popup content. The stored background is applied here so a colour set
        /// before the content existed is not lost.
        /// </summary>
        public override void SetContainerContent(FrameworkElement content)
        {
            Control.Child = content;
            if(content is System.Windows.Controls.Control c)
            {
                c.Background = (System.Windows.Media.Brush)_backgroundColor.ToWpfBrush();
            }
        }
        /// <summary>
        /// Switches placement from Bottom to the mouse pointer. No member here switches it back.
        /// </summary>
        public void SetPlacementMouse()
        {
            Control.Placement = PlacementMode.MousePoint;
        }

        void ClosePopup(object obj)
        {
            this.Control.IsOpen = false;
        }
    }

}
