/*
 * Registers named Eto styles for WPF dialog and form handlers. They set colours and borders, close
 * a dialog when it loses activation, make a window background almost transparent, and slide
 * windows on or off screen. Each slide style builds a DoubleAnimation on the window's Top or Left.
 * The animation runs between the current position and one just past an edge of the working area of
 * PrilatixForm2.CurrentScreen, in one direction or the other, and its duration in seconds comes
 * from the widget's Tag. The animations only move the window; closing it is left to the caller. A
 * failure while reading the screen or starting an animation is caught, and the window stays where
 * it was.
 */
using Eto;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RenlaVio.Win
{
    public static class DialogHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<Eto.Wpf.Forms.DialogHandler>("LinkRequestDialog", (h) =>
            {
                // Only the window fill is cleared; the dialog's content keeps its own colours.
                h.Control.Background = System.Windows.Media.Brushes.Transparent;
            });

            Eto.Style.Add<Eto.Wpf.Forms.DialogHandler>("closeOnOutside", (h) =>
             {

                 // Deactivated fires when another window becomes active, for example after a click
                 // outside the dialog, and the handler then closes it. Each application of this
                 // style adds one more handler.
                 h.Control.Deactivated += (sender, e) =>
                {
                    h.Close();

                };


             });



            Eto.Style.Add<Eto.Wpf.Forms.DialogHandler>("modal", (h) =>
            {
                // Border and background share the same dark grey (58,58,58), so the edge does not
                // stand out from the fill.
                h.Control.BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 58));
                h.Control.Background = new SolidColorBrush(Color.FromRgb(58, 58, 58));

            });


            Eto.Style.Add<Eto.Wpf.Forms.DialogHandler>("border", (h) =>
            {
                // A thickness of 0.8 is in device-independent units on all four sides. The brush
                // set next is the same grey as "modal".
                h.Control.BorderThickness = new Thickness(0.8, 0.8, 0.8, 0.8);
                h.Control.BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 58));

            });

            Eto.Style.Add<Eto.Wpf.Forms.DialogHandler>("animateDialogOpenFromTop", (h) =>
            {
                try
                {

                    double timespan = 0.5;

                    try
                    {
                        timespan = Convert.ToDouble(h.Widget.Tag);
                        if (timespan == 0)
                        {
                            timespan = 0.5;
                        }
                    }
                    catch
                    {
                    }
                    // Starting at minus the working-area height puts the window fully above the
                    // screen; with a height of 1040 it slides from Top -1040 down to its current
                    // Top. AccelerationRatio 0.1 spends the first tenth of the time speeding up.
                    var animation = new DoubleAnimation
                    {
                        From = (RenlaVio.v2.Views.PrilatixForm2.CurrentScreen.WorkingArea.Height * -1),
                        To = h.Control.Top,
                        AccelerationRatio = 0.1,
                        Duration = TimeSpan.FromSeconds(timespan),
                        FillBehavior = FillBehavior.HoldEnd
                    };

                    // BeginAnimation replaces any animation already running on Top, so a close
                    // style applied later takes over from an open one.
                    h.Control.BeginAnimation(System.Windows.Window.TopProperty, animation);
                }
                catch
                {

                }
            });

            Eto.Style.Add<Eto.Wpf.Forms.DialogHandler>("animateDialogCloseToTop", (h) =>
            {
                try
                {
                    double timespan = 0.5;

                    try
                    {
                        timespan = Convert.ToDouble(h.Widget.Tag);
                        if (timespan == 0)
                        {
                            timespan = 0.5;
                        }

                    }
                    catch
                    {
                    }

                    // Mirror of the opening slide: from the current Top to minus the working-area
                    // height. HoldEnd keeps the window parked above the screen once the slide
                    // ends.
                    var animation = new DoubleAnimation
                    {

                        From = h.Control.Top,
                        To = RenlaVio.v2.Views.PrilatixForm2.CurrentScreen.WorkingArea.Height * -1,
                        AccelerationRatio = 0.1,
                        Duration = TimeSpan.FromSeconds(timespan),
                        FillBehavior = FillBehavior.HoldEnd
                    };

                    h.Control.BeginAnimation(System.Windows.Window.TopProperty, animation);
                }
                catch
                {

                }
            });

            Eto.Style.Add<Eto.Wpf.Forms.DialogHandler>("animateDialogOpenFromBottom", (h) =>
            {

                try
                {
                    double timespan = 0.5;

                    try
                    {
                        timespan = Convert.ToDouble(h.Widget.Tag);
                        if (timespan == 0)
                        {
                            timespan = 0.5;
                        }
                    }
                    catch
                    {
                    }

                    // Starts at a Top equal to the working-area height, just below the bottom
                    // edge, and rises to the current Top.
                    var animation = new DoubleAnimation
                    {
                        From = RenlaVio.v2.Views.PrilatixForm2.CurrentScreen.WorkingArea.Height,
                        To = h.Control.Top,
                        AccelerationRatio = 0.1,
                        Duration = TimeSpan.FromSeconds(timespan),
                        FillBehavior = FillBehavior.HoldEnd
                    };

                    h.Control.BeginAnimation(System.Windows.Window.TopProperty, animation);
                }
                catch
                {

                }
            });
            
            Eto.Style.Add<Eto.Wpf.Forms.DialogHandler>("animateDialogCloseToBottom", (h) =>
            {
                try
                {
                    double timespan = 0.5;

                    try
                    {
                        timespan = Convert.ToDouble(h.Widget.Tag);
                        if (timespan == 0)
                        {
                            timespan = 0.5;
                        }
                    }
                    catch
                    {
                    }

                    // Slides down until Top reaches the working-area height, which leaves the
                    // window below the visible area.
                    var animation = new DoubleAnimation
                    {

                        From = h.Control.Top,
                        To = RenlaVio.v2.Views.PrilatixForm2.CurrentScreen.WorkingArea.Height,
                        AccelerationRatio = 0.1,
                        Duration = TimeSpan.FromSeconds(timespan),
                        FillBehavior = FillBehavior.HoldEnd
                    };

                    h.Control.BeginAnimation(System.Windows.Window.TopProperty, animation);
                }
                catch
                {

                }
            });

            Eto.Style.Add<Eto.Wpf.Forms.DialogHandler>("animateDialogCloseToRight", (h) =>
            {
                try
                {

                    // The starting value here is 0.4 seconds, but a Tag of 0 or null resets it to
                    // 0.5. The 0.4 only holds when Tag fails to convert.
                    double timespan = 0.4;

                    try
                    {
                        timespan = Convert.ToDouble(h.Widget.Tag);
                        if (timespan == 0)
                        {
                            timespan = 0.5;
                        }
                    }
                    catch
                    {
                    }
                    // Horizontal slide on Left, from the current position to the working-area
                    // width, just past the right edge.
                    var animation = new DoubleAnimation
                    {

                        From = h.Control.Left,
                        To = RenlaVio.v2.Views.PrilatixForm2.CurrentScreen.WorkingArea.Width,
                        AccelerationRatio = 0.1,
                        Duration = TimeSpan.FromSeconds(timespan),
                        FillBehavior = FillBehavior.HoldEnd
                    };

                    h.Control.BeginAnimation(System.Windows.Window.LeftProperty, animation);
                }
                catch
                {

                }
            });

            Eto.Style.Add<Eto.Wpf.Forms.DialogHandler>("animateDialogOpenFromRight", (h) =>
            {
                try
                {
                    double timespan = 0.5;

                    try
                    {
                        timespan = Convert.ToDouble(h.Widget.Tag);
                        if (timespan == 0)
                        {
                            timespan = 0.5;
                        }
                    }
                    catch
                    {
                    }

                    // Starts with Left at the working-area width and slides left to the window's
                    // current Left.
                    var animation = new DoubleAnimation
                    {
                        From = RenlaVio.v2.Views.PrilatixForm2.CurrentScreen.WorkingArea.Width,
                        To = h.Control.Left,
                        AccelerationRatio = 0.1,
                        Duration = TimeSpan.FromSeconds(timespan),
                        FillBehavior = FillBehavior.HoldEnd
                    };

                    h.Control.BeginAnimation(System.Windows.Window.LeftProperty, animation);
                }
                catch
                {

                }
            });

            // This style changes nothing; applying "dark" to a dialog only matches the name.
            Eto.Style.Add<Eto.Wpf.Forms.DialogHandler>("dark", (h) =>
            {
            });

            Eto.Style.Add<Eto.Forms.Panel>("hideTitleBar", control =>
            {
                // The cast needs the panel's native control to be a WPF Window. Anything else
                // throws InvalidCastException, which nothing here catches.
                var win = (System.Windows.Window)control.ControlObject;
                TextOptions.SetTextRenderingMode(win, TextRenderingMode.Auto);

                // AllowsTransparency lets the window draw with per-pixel alpha, so the nearly
                // clear background below is actually see-through.
                win.AllowsTransparency = true;

                var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                // Opacity 0.01 rather than 0 keeps the background nearly invisible while its
                // pixels still take mouse input; fully clear pixels of a transparent window let
                // clicks fall through. Freeze makes the brush immutable, so WPF need not track
                // changes to it.
                brush.Opacity = 0.01;

                brush.Freeze();
                win.Background = brush;

            });

            Eto.Style.Add<Eto.Wpf.Forms.FormHandler>("animateDialogCloseSplashxx", (h) =>
            {
                try
                {
                    // The default is 0.7 seconds, and Tag is read the same way as for the dialog
                    // slides; a Tag of 0 or null falls back to 0.7.
                    double timespan = 0.7;

                    try
                    {
                        timespan = Convert.ToDouble(h.Widget.Tag);
                        if (timespan == 0)
                        {
                            timespan = 0.7;
                        }
                    }
                    catch
                    {
                    }

                    // Moves the form toward the lower right: Left goes to 200 less than the
                    // working-area width and Top to 100 less than its height. A 1920x1040 area
                    // gives 1720 and 940.
                    var animationX = new DoubleAnimation
                    {
                        From = h.Control.Left,
                        To = RenlaVio.v2.Views.PrilatixForm2.CurrentScreen.WorkingArea.Width - 200,
                        Duration = TimeSpan.FromSeconds(timespan),
                        FillBehavior = FillBehavior.HoldEnd
                    };

                    var animationY = new DoubleAnimation
                    {
                        From = h.Control.Top,
                        To = RenlaVio.v2.Views.PrilatixForm2.CurrentScreen.WorkingArea.Height - 100,
                        Duration = TimeSpan.FromSeconds(timespan),
                        FillBehavior = FillBehavior.HoldEnd
                    };

                    // Fades from fully opaque to invisible. Timeline's default FillBehavior is
                    // also HoldEnd, so the form stays at opacity 0.
                    var animationOpacity = new DoubleAnimation
                    {

                        From = 1,
                        To = 0,       
                        Duration = TimeSpan.FromSeconds(timespan)                 
                    };




                    // All three animations start together with the same duration, so the move and
                    // the fade finish at the same moment.
                    h.Control.BeginAnimation(System.Windows.Window.LeftProperty, animationX);
                    h.Control.BeginAnimation(System.Windows.Window.TopProperty, animationY);
                    h.Control.BeginAnimation(System.Windows.Window.OpacityProperty, animationOpacity);
                }
                catch
                {

                }
            });


        }
    }

}
