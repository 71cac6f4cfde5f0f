using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.IStyle;
using System;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Form field text box that shows its text read-only until editing starts (Enter, a typed
    /// character or a click) and goes back to read-only when editing ends, unless StaysEditable is
    /// set. While editing it uses EnabledBackgroudnColor, otherwise DisabledBackgroundColor.
    /// </summary>
    public abstract class TextControl : Panel
    {
        private Font font;
        private Font placeholderFont;
        private Color? enabledBackgroundColor;
        private Color? disabledBackgroundColor;
        private bool valueHasFocus;
        private int cornerRadius;

        /// <summary>
        /// The text when editing started, put back by Escape.
        /// </summary>
        protected string orignalText;

        public event EventHandler<EventArgs> TextChanged;

        public event EventHandler<EventArgs> ValueHasFocusChanged;

        /// <summary>
        /// Bindings that the owner removes again before it reuses the control for another value.
        /// </summary>
        public BindingCollection TempBindings { get; } = new BindingCollection();

        protected Eto.Forms.TextControl textBox { get; set; }

        public abstract bool ReadOnly { get; set; }

        /// <summary>
        /// Keeps the box editable after editing ends.
        /// </summary>
        public bool StaysEditable { get; set; }

        /// <summary>
        /// Fades the control in when it is shown.
        /// </summary>
        public bool IsFadeInPanel { get; set; }

        public string Text
        {
            get => textBox.Text;
            set => textBox.Text = value;
        }

        public Color TextColor
        {
            get => textBox.TextColor;
            set => textBox.TextColor = value;
        }

        public Font Font
        {
            get => font;
            set
            {
                font = value;
                UpdateFont();
            }
        }

        /// <summary>
        /// Font used while the box is empty, so the placeholder is drawn in it.
        /// </summary>
        public Font PlaceholderFont
        {
            get => placeholderFont;
            set
            {
                placeholderFont = value;
                UpdateFont();
            }
        }

        public Color EnabledBackgroudnColor
        {
            get => enabledBackgroundColor ?? BackgroundColor;
            set
            {
                enabledBackgroundColor = value;
                UpdateBackground();
            }
        }

        public Color DisabledBackgroundColor
        {
            get => disabledBackgroundColor ?? BackgroundColor;
            set
            {
                disabledBackgroundColor = value;
                UpdateBackground();
            }
        }

        public int CornerRadius
        {
            get => cornerRadius;
            set
            {
                cornerRadius = value;
                this.Rounded(value);
            }
        }

        /// <summary>
        /// Colour of the border that SetDefaultBorder draws.
        /// </summary>
        public Color DefaultBorderColor { get; set; }

        /// <summary>
        /// True while the text box has the keyboard focus.
        /// </summary>
        public bool ValueHasFocus
        {
            get => valueHasFocus;
            private set
            {
                if (valueHasFocus != value)
                {
                    valueHasFocus = value;
                    ValueHasFocusChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public override bool HasFocus => textBox.HasFocus;

        protected TextControl()
        {
            placeholderFont = FormHelper.PoppinsItalic;
            textBox = CreateControl();
            font = textBox.Font;
            Content = textBox;
        }

        protected abstract Eto.Forms.TextControl CreateControl();

        /// <summary>
        /// Draws a one-pixel border in DefaultBorderColor with the control's corner radius.
        /// </summary>
        public void SetDefaultBorder()
        {
            this.SetBorder(DefaultBorderColor, 1, CornerRadius);
        }

        public override void Focus()
        {
            textBox.Focus();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            textBox.KeyDown += TextBox_KeyDown;
            textBox.TextChanged += TextBox_TextChanged;
            textBox.GotFocus += TextBox_GotFocus;
            textBox.LostFocus += TextBox_LostFocus;
            textBox.MouseDown += TextBox_MouseDown;
            if (IsFadeInPanel)
            {
                this.FadeInPanel();
            }
            UpdateBackground();
        }

        protected override void OnUnLoad(EventArgs e)
        {
            textBox.KeyDown -= TextBox_KeyDown;
            textBox.TextChanged -= TextBox_TextChanged;
            textBox.GotFocus -= TextBox_GotFocus;
            textBox.LostFocus -= TextBox_LostFocus;
            textBox.MouseDown -= TextBox_MouseDown;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Shared key handling: a character typed while read-only starts editing with that
        /// character.
        /// </summary>
        protected virtual void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (ReadOnly && !e.Handled && e.IsChar && !char.IsControl(e.KeyChar))
            {
                OnEditStart(e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts editing. A key that started it replaces the text, as in a spreadsheet cell.
        /// </summary>
        protected virtual void OnEditStart(EventArgs e)
        {
            if (!Enabled)
                return;

            orignalText = Text;
            ReadOnly = false;
            if (e is KeyEventArgs key && key.IsChar)
            {
                Text = key.KeyChar.ToString();
            }
            textBox.Focus();
        }

        protected virtual void OnEditEnd()
        {
            if (!StaysEditable)
            {
                ReadOnly = true;
            }
        }

        protected virtual void OnReadOnlyChanged()
        {
            UpdateBackground();
        }

        private void TextBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (ReadOnly)
            {
                OnEditStart(e);
            }
        }

        private void TextBox_TextChanged(object sender, EventArgs e)
        {
            UpdateFont();
            TextChanged?.Invoke(this, e);
        }

        private void TextBox_GotFocus(object sender, EventArgs e)
        {
            ValueHasFocus = true;
        }

        private void TextBox_LostFocus(object sender, EventArgs e)
        {
            ValueHasFocus = false;
            if (!ReadOnly)
            {
                OnEditEnd();
            }
        }

        private void UpdateFont()
        {
            var current = string.IsNullOrEmpty(textBox.Text) && placeholderFont != null ? placeholderFont : font;
            if (current != null)
            {
                textBox.Font = current;
            }
        }

        private void UpdateBackground()
        {
            var color = ReadOnly ? disabledBackgroundColor : enabledBackgroundColor;
            if (color != null)
            {
                BackgroundColor = color.Value;
            }
        }
    }
}
