/*
 * Adds WPF-specific behavior to labels: an awaitable fade-out animation and presets that lay out
 * the label's text for form fields. FadeAway starts a storyboard and waits on a semaphore that the
 * storyboard's Completed handler releases. The semaphore is kept in a field, so a new fade
 * releases the wait of any earlier one before replacing it. The layout presets change settings
 * only when the label content is AccessText and do nothing otherwise.
 */
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Views.FormField;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace RenlaVio.Win.Controls {
    public class PrilatixLabelHandler : Eto.Wpf.Forms.Controls.LabelHandler, IFadeAwayControl, ILabelStyle {
        /// <summary>
        /// Created with count 0 and maximum 1, so WaitAsync blocks until a single Release.
        /// </summary>
        private SemaphoreSlim signal;

        public async Task FadeAway()
        {
            Storyboard theStoryboard = new Storyboard();

            // Runs from 100 ms to 300 ms, so it ends together with the opacity animation. The
            // ScaleY path resolves only if the control's RenderTransform exposes ScaleY.
            DoubleAnimation animation = new DoubleAnimation() { FillBehavior = FillBehavior.Stop, BeginTime = TimeSpan.FromMilliseconds(100), From = Control.Opacity, To = 0, Duration = TimeSpan.FromMilliseconds(200) };
            // FillBehavior.Stop returns the property to its base value once the animation
            // finishes.
            DoubleAnimation opacityAnimation = new DoubleAnimation() { FillBehavior = FillBehavior.Stop, From = Control.Opacity, To = 0, Duration = TimeSpan.FromMilliseconds(300) };
            try
            {
                // Lets an earlier FadeAway still waiting on the old semaphore return before it is
                // replaced.
                signal?.Release();
                signal = new SemaphoreSlim(0, 1);
                theStoryboard.Completed += Animation_Completed;

                theStoryboard.Children.Add(animation);
                theStoryboard.Children.Add(opacityAnimation);

                Storyboard.SetTargetProperty(animation, new PropertyPath("RenderTransform.ScaleY"));
                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

                Storyboard.SetTarget(animation, Control);
                Storyboard.SetTarget(opacityAnimation, Control);

                theStoryboard.Begin();

                // Completes only after Animation_Completed releases this semaphore.
                await signal.WaitAsync();
            }
            catch
            {
                // Any exception ends the fade quietly instead of reaching the caller.
                return;
            }
            finally
            {
                animation.Completed -= Animation_Completed;
            }
        }
        /// <summary>
        /// Reads the field when it runs, so it releases whichever semaphore is current then.
        /// </summary>
        private void Animation_Completed(object sender, EventArgs e)
        {
            try
            {
                signal.Release();
            }
            catch
            {
            }
        }

        public void FormFieldTitle()
        {
            if (Control.Content is AccessText c)
            {
                c.TextWrapping = TextWrapping.WrapWithOverflow;
                c.TextTrimming = TextTrimming.CharacterEllipsis;
                c.VerticalAlignment = VerticalAlignment.Top;
                c.HorizontalAlignment = HorizontalAlignment.Right;
                // The negative bottom margin pulls the content below up by 6 units.
                c.Margin = new Thickness(0, 8, 10, -6);
            }
        }
        public void FormFieldPlaceholder()
        {
            if (Control.Content is AccessText c)
            {
                c.TextWrapping = TextWrapping.WrapWithOverflow;
                c.TextTrimming = TextTrimming.CharacterEllipsis;
                c.VerticalAlignment = VerticalAlignment.Top;
                c.HorizontalAlignment = HorizontalAlignment.Left;
                c.Margin = new Thickness(0, 7, 0, 0);
            }
        }
        public void FormFieldCheckBox()
        {
            if (Control.Content is AccessText c)
            {
                c.TextWrapping = TextWrapping.WrapWithOverflow;
                c.TextTrimming = TextTrimming.CharacterEllipsis;
                c.VerticalAlignment = VerticalAlignment.Top;
                c.HorizontalAlignment = HorizontalAlignment.Left;
                c.Margin = new Thickness(0, 2, 0, 0);
            }
        }
        public void SingleLine() {
            if (Control.Content is AccessText c)
            {
                c.TextWrapping = TextWrapping.NoWrap;
                c.TextTrimming = TextTrimming.CharacterEllipsis;
            }
        }

        public void FadeInLabel() {
            // If the resource isn't a Style, `as` yields null and the label's style is cleared.
            Control.Style = System.Windows.Application.Current.Resources["FadeInLabel"] as System.Windows.Style;
        }
    }
}
