/*
 * A WebView2 subclass that records in the application handler which editor view holds focus and
 * adjusts keyboard handling. On gaining focus it clears the previously recorded view's focus and
 * records itself, and on losing focus it clears the record and raises FroalaFocusCleared. Ctrl+S
 * is swallowed on key-down and raised as SaveShortcutPressed on key-up. Tab moves focus into the
 * browser, and navigation keys skip base handling.
 */
using Prilatix;
using Eto.Forms;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Windows;

namespace RenlaVio.Win.Controls
{
    public class HtmlEditorWebView: WebView2
    {
        public event EventHandler FroalaFocusCleared;
        public event EventHandler SaveShortcutPressed;

        protected override void OnGotFocus(System.Windows.RoutedEventArgs e)
        {
            var app = Eto.Forms.Application.Instance.Handler as PrilatixApplicationHandler;
            if(app != null)
            {
                app.HtmlEditorWebView?.ClearInnerFocus();
                app.HtmlEditorWebView = this;
            }
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            var app = Eto.Forms.Application.Instance.Handler as PrilatixApplicationHandler;
            if (app != null)
            {
                app.HtmlEditorWebView = null;
            }

            this.FroalaFocusCleared?.Invoke(this, EventArgs.Empty);

            base.OnLostFocus(e);
        }

        public void ClearInnerFocus()
        {
            var app = Eto.Forms.Application.Instance.Handler as PrilatixApplicationHandler;
            if (app != null)
            {
                app.HtmlEditorWebView = null;
            }
            // Moves WPF focus to the previous element, wrapping at the ends.
            this.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Previous) { Wrapped = true });
        }

        /// <summary>
        /// Clears the record and raises FroalaFocusCleared without moving focus.
        /// </summary>
        public void ClearInnerFocus2()
        {
            var app = Eto.Forms.Application.Instance.Handler as PrilatixApplicationHandler;
            if (app != null)
            {
                app.HtmlEditorWebView = null;
            }
            this.FroalaFocusCleared?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPreviewKeyUp(System.Windows.Input.KeyEventArgs e)
        {
            // Key-down already swallows this combination, so the event fires once per press, on
            // release.
            if(e.Key == System.Windows.Input.Key.S && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                this.SaveShortcutPressed?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }

            base.OnPreviewKeyUp(e);
        }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.S && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                e.Handled = true;
                return;
            }

            switch (e.Key)
            {
                case System.Windows.Input.Key.Tab:
                    // Tab is passed into the browser through TabIntoCore, without wrapping,
                    // instead of WPF traversal.
                    this.TabIntoCore(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Up) { Wrapped = false });
                    return;

                case System.Windows.Input.Key.PageUp:
                // These keys return without calling the base override and without being marked
                // handled.
                case System.Windows.Input.Key.PageDown:
                case System.Windows.Input.Key.End:
                case System.Windows.Input.Key.Home:
                case System.Windows.Input.Key.Left:
                case System.Windows.Input.Key.Up:
                case System.Windows.Input.Key.Right:
                case System.Windows.Input.Key.Down:
                    return;
            }

            base.OnPreviewKeyDown(e);

        }
    }
}
