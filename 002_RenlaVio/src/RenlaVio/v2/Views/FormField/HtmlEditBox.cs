/*
 * Shows an HTML value as its tag-free text in a label and swaps that label for a rich text editor
 * held in a separate panel. IsFroalaHidden is the switch between the two: opening copies Html into
 * the editor, shows editorPanel, hides the box itself and focuses the editor, and closing reverses
 * this. The value flows both ways: the Html setter pushes into the editor only while it is closed,
 * and the editor's ContentChanged writes back into the stored value and reports Html. Event
 * handlers are attached in OnLoad and removed in OnUnLoad, so clicks and editor events only act
 * while the box is loaded.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Controls;

namespace RenlaVio.v2.Views.FormField
{
    /// <summary>
    /// HTML value of a form: shown as plain text in a rounded box, edited in the rich text editor.
    /// A click on the text (or on HtmlBtn) opens the editor in HtmlEditorPanel, which the form
    /// places above the field; the editor closes again when it loses the focus.
    /// </summary>
    public class HtmlEditBox : Panel, INotifyPropertyChanged
    {
        /// <summary>
        /// The editor height in its normal and expanded state; ExpandBtn_MouseUp switches between
        /// the two.
        /// </summary>
        private const int EditorHeight = 250;
        private const int ExpandedEditorHeight = 500;

        private readonly Controls.HtmlEditor editor;
        private readonly Panel editorPanel;
        private readonly Label preview;
        /// <summary>
        /// The disabled colour is used whenever the box is not both enabled and focused, so it is
        /// also the normal resting background.
        /// </summary>
        private Color _disabledBackgroundColor = PrilatixColors.FieldBackground;
        private Color _enabledBackgroundColor = PrilatixColors.HighlightColor;
        private string _html;
        /// <summary>
        /// Starts true, matching editorPanel, which starts invisible.
        /// </summary>
        private bool _isFroalaHidden = true;
        private string _placeholder;
        private bool _valueHasFocus;
        /// <summary>
        /// Toggled only by the expand handler and never reset on closing, so reopening the editor
        /// keeps the last height.
        /// </summary>
        private bool expanded;

        public event PropertyChangedEventHandler PropertyChanged;

        public HtmlEditBox()
        {
            preview = new Label
            {
                Style = "HtmlEditBox",
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                Wrap = WrapMode.Word,
                Cursor = Cursors.Pointer
            };
            editor = new Controls.HtmlEditor
            {
                Height = EditorHeight
            };
            editorPanel = new Panel
            {
                Content = editor,
                Visible = false
            };
            // The two buttons are not part of Content, so they appear only where other code places
            // them; their MouseUp handlers are attached in OnLoad.
            HtmlBtn = new ImageView { Image = ResourcesManager.GetImage("ico-line-text"), Cursor = Cursors.Pointer };
            ExpandBtn = new ImageView { Image = ResourcesManager.GetImage("ico-maximize"), Cursor = Cursors.Pointer };

            Style = "rounded";
            Padding = new Padding(0, 5);
            MinimumSize = new Size(0, 35);
            Content = preview;
            // ValueHasFocus is still false here, so the box starts with the disabled background.
            SetBackground();
            // No value or placeholder is set yet, so the preview starts empty; the Placeholder and
            // Html setters refresh it later.
            ShowPreview();
        }

        /// <summary>
        /// Holds the editor while the value is edited; the form places it above the field.
        /// </summary>
        public Panel HtmlEditorPanel => editorPanel;

        /// <summary>
        /// Starts editing.
        /// </summary>
        public ImageView HtmlBtn { get; }

        /// <summary>
        /// Makes the open editor taller, or small again.
        /// </summary>
        public ImageView ExpandBtn { get; }

        /// <summary>
        /// Key of the form field, kept to tell the editor of one field from another.
        /// </summary>
        public string Key { get; set; }

        public Action<Attachment> ImageUploadedAction { get; set; }

        public Action<string> ImageRemovedAction { get; set; }

        public string Html
        {
            get => _html;
            set
            {
                // Assigning an equal string changes nothing and raises no event.
                if (_html != value)
                {
                    _html = value;
                    // While the editor is open, the value is not pushed into it, so what is being
                    // typed is not replaced; opening copies Html in anyway.
                    if (IsFroalaHidden)
                    {
                        editor.Html = value;
                    }
                    ShowPreview();
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// True while the editor is closed and only the text is shown.
        /// </summary>
        public bool IsFroalaHidden
        {
            get => _isFroalaHidden;
            set
            {
                if (_isFroalaHidden != value)
                {
                    // editorPanel and the box swap visibility: exactly one of the two is visible
                    // while the value stays unchanged.
                    _isFroalaHidden = value;
                    editorPanel.Visible = !value;
                    Visible = value;
                    ValueHasFocus = !value;
                    if (value)
                    {
                        editor.ClearFocus();
                    }
                    else
                    {
                        // The current value is copied in before the focus so the editor opens on
                        // the latest Html.
                        editor.Html = Html;
                        editor.Focus();
                    }
                    OnPropertyChanged();
                }
            }
        }

        public string Placeholder
        {
            get => _placeholder;
            set
            {
                // No equality check and no change event; the preview is simply redrawn.
                _placeholder = value;
                ShowPreview();
            }
        }

        /// <summary>
        /// Read only by ShowPreview, so a new colour shows on the next preview update, not at once.
        /// </summary>
        public Color TextColor { get; set; } = PrilatixColors.DefaultForeground;

        public Font Font
        {
            get => preview.Font;
            set => preview.Font = value;
        }

        /// <summary>
        /// Background while the value is edited.
        /// </summary>
        public Color EnabledBackgroudnColor
        {
            get => _enabledBackgroundColor;
            set
            {
                _enabledBackgroundColor = value;
                SetBackground();
            }
        }

        public Color DisabledBackgroundColor
        {
            get => _disabledBackgroundColor;
            set
            {
                _disabledBackgroundColor = value;
                SetBackground();
            }
        }

        public bool ValueHasFocus
        {
            get => _valueHasFocus;
            set
            {
                if (_valueHasFocus != value)
                {
                    _valueHasFocus = value;
                    SetBackground();
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Bindings of the form field that uses this box; they are removed when another field
        /// takes the box over.
        /// </summary>
        public BindingCollection TempBindings { get; } = new BindingCollection();

        /// <summary>
        /// Hides the base Width with new, so editorPanel follows only when the width is set through
        /// an HtmlEditBox reference.
        /// </summary>
        public new int Width
        {
            get => base.Width;
            set
            {
                base.Width = value;
                editorPanel.Width = value;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            preview.MouseUp += StartEditing;
            HtmlBtn.MouseUp += StartEditing;
            ExpandBtn.MouseUp += ExpandBtn_MouseUp;
            editor.ContentChanged += Editor_ContentChanged;
            editor.FocusCleared += Editor_FocusCleared;
            // The editor's own expand command shares the handler of ExpandBtn, so both toggle the
            // same flag.
            editor.ExpandClicked += ExpandBtn_MouseUp;
            editor.ImageUploaded += Editor_ImageUploaded;
            editor.ImageRemoved += Editor_ImageRemoved;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            preview.MouseUp -= StartEditing;
            HtmlBtn.MouseUp -= StartEditing;
            ExpandBtn.MouseUp -= ExpandBtn_MouseUp;
            editor.ContentChanged -= Editor_ContentChanged;
            editor.FocusCleared -= Editor_FocusCleared;
            editor.ExpandClicked -= ExpandBtn_MouseUp;
            editor.ImageUploaded -= Editor_ImageUploaded;
            editor.ImageRemoved -= Editor_ImageRemoved;
            base.OnUnLoad(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Disabling closes an open editor; enabling again does not reopen it.
            if (!Enabled)
            {
                IsFroalaHidden = true;
            }
            SetBackground();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Editor_ContentChanged(object sender, EventArgs e)
        {
            var html = editor.Html;
            // The field is written directly instead of through Html, so the value is not pushed
            // back into the editor that produced it; the event is raised with the Html name
            // explicitly.
            if (_html != html)
            {
                _html = html;
                ShowPreview();
                OnPropertyChanged(nameof(Html));
            }
        }

        private void Editor_FocusCleared(object sender, EventArgs e)
        {
            // Losing the focus only closes the editor; the value is already stored, since each
            // edit arrives through ContentChanged.
            IsFroalaHidden = true;
        }

        private void Editor_ImageRemoved(object sender, string e)
        {
            ImageRemovedAction?.Invoke(e);
        }

        private void Editor_ImageUploaded(object sender, Attachment e)
        {
            ImageUploadedAction?.Invoke(e);
        }

        private void ExpandBtn_MouseUp(object sender, EventArgs e)
        {
            // Example: at 250 a click gives 500, a second click 250 again.
            expanded = !expanded;
            editor.Height = expanded ? ExpandedEditorHeight : EditorHeight;
            // A click on a closed box also opens the editor; on an open one it only changes the
            // height.
            if (IsFroalaHidden)
            {
                IsFroalaHidden = false;
            }
        }

        private void SetBackground()
        {
            // Example: enabled but not focused gives DisabledBackgroundColor; only enabled and
            // focused gives the enabled colour.
            BackgroundColor = Enabled && ValueHasFocus ? EnabledBackgroudnColor : DisabledBackgroundColor;
        }

        /// <summary>
        /// The text of the HTML without its tags; the placeholder while there is none.
        /// </summary>
        private void ShowPreview()
        {
            // Converted text that is empty or only whitespace counts as no text, so the
            // placeholder is shown.
            var text = string.IsNullOrEmpty(_html) ? null : StringUtils.HtmlConvert(_html)?.Trim();
            // The label update is queued on the UI thread, so it happens after this method
            // returns, and Placeholder and TextColor are read when it runs.
            Application.Instance.AsyncInvoke(() =>
            {
                preview.Text = string.IsNullOrEmpty(text) ? Placeholder : text;
                preview.TextColor = string.IsNullOrEmpty(text) ? PrilatixColors.PlaceholderForeground : TextColor;
            });
        }

        private void StartEditing(object sender, MouseEventArgs e)
        {
            // Clicks on a disabled box are ignored.
            if (Enabled)
            {
                IsFroalaHidden = false;
            }
        }
    }
}
