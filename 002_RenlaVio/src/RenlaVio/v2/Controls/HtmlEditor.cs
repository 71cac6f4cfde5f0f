using Eto;
using Eto.Forms;
using Prilatix;
using System;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Rich text editor hosted by the platform handler. The handler keeps the HTML and reports
    /// what happens in the editor through the On… methods, which raise the matching events.
    /// </summary>
    [Handler(typeof(IHandler))]
    public class HtmlEditor : Control
    {
        public event EventHandler ContentChanged;
        public event EventHandler ExpandClicked;
        public event EventHandler FullscreenClicked;
        public event EventHandler SaveShortcutPressed;
        public event EventHandler FocusCleared;
        public event EventHandler<Attachment> ImageUploaded;
        public event EventHandler<string> ImageRemoved;

        public new IHandler Handler => (IHandler)base.Handler;

        public string Html
        {
            get => Handler.Html;
            set => Handler.Html = value;
        }

        public void ClearFocus()
        {
            Handler.ClearFocus();
        }

        public void OnContentChanged()
        {
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        public void OnExpandClicked()
        {
            ExpandClicked?.Invoke(this, EventArgs.Empty);
        }

        public void OnFullscreenClicked()
        {
            FullscreenClicked?.Invoke(this, EventArgs.Empty);
        }

        public void OnSaveShortcutPressed()
        {
            SaveShortcutPressed?.Invoke(this, EventArgs.Empty);
        }

        public void OnFroalaFocusClerad()
        {
            FocusCleared?.Invoke(this, EventArgs.Empty);
        }

        public void OnImageUplaoded(Attachment attachment)
        {
            ImageUploaded?.Invoke(this, attachment);
        }

        public void OnImageRemoved(string attachmentId)
        {
            ImageRemoved?.Invoke(this, attachmentId);
        }

        /// <summary>
        /// Called when a scroll container above the editor scrolls. Once the editor has left the
        /// visible part of that container, it gives up the keyboard focus.
        /// </summary>
        public void OnParentScrolled()
        {
            var parent = Parent;
            while (parent != null && !(parent.Handler is IHtmlEditorScrollable))
            {
                parent = parent.Parent;
            }

            if (parent?.Handler is IHtmlEditorScrollable scrollable && !scrollable.CheckVisibility(this))
            {
                ClearFocus();
            }
        }

        public new interface IHandler : Control.IHandler
        {
            string Html { get; set; }
            void ClearFocus();
        }
    }
}
