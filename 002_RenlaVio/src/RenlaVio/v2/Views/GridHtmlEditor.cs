using System;
using Eto.Forms;
using RenlaVio.v2.Controls;

namespace RenlaVio.v2.Views
{
    /// <summary>
    /// Rich text editor that the main window shows over a grid cell. Leaving the editor commits
    /// the cell, which reads the content from the window, and closes the editor.
    /// </summary>
    public class GridHtmlEditor : Panel
    {
        private readonly Controls.HtmlEditor editor;

        public GridHtmlEditor()
        {
            editor = new Controls.HtmlEditor();
            Style = "NotificationDropShadow";
            BackgroundColor = PrilatixColors.DefaultBackground;
            Content = editor;
        }

        /// <summary>
        /// The cell being edited; null while the editor is closed.
        /// </summary>
        public CellEventArgs CellEventArgs { get; set; }

        public string Html
        {
            get => editor.Html;
            set => editor.Html = value;
        }

        public override void Focus()
        {
            editor.Focus();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            editor.FocusCleared += Editor_Done;
            editor.SaveShortcutPressed += Editor_Done;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            editor.FocusCleared -= Editor_Done;
            editor.SaveShortcutPressed -= Editor_Done;
            base.OnUnLoad(e);
        }

        private void Editor_Done(object sender, EventArgs e)
        {
            if (!Visible)
            {
                return;
            }
            // The commit saves the content the window hands out, so it runs before the editor is
            // emptied by HideHtmlEditor.
            CellEventArgs?.Grid?.CommitEdit();
            PrilatixApplication.PrilatixInstance?.Main?.HideHtmlEditor();
        }
    }
}
