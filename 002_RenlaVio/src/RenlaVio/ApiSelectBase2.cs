/*
 * Implements a search-as-you-type picker that turns chosen results into tokens shown ahead of a
 * text box. Typing in or focusing the text box calls the abstract PerformSearch, which derived
 * classes use to fill the combo box and VisibleItems, and the combo box is opened as a dropdown
 * through the application instance. Handle turns the current choice into a Token, and any change
 * to Tokens triggers Recreate, which rebuilds the layout. Multiple decides whether tokens pile up
 * or a new choice replaces the single one. Event wiring happens in OnLoad, so Tokens, the text box
 * and the combo box must exist by then.
 */
using RenlaVio.Cells.Grid;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using RenlaVio.v2.Controls;

namespace RenlaVio
{
    /// <summary>
    /// Derived classes supply Value and PerformSearch; this base handles tokens, layout, focus and
    /// keyboard navigation.
    /// </summary>
    public abstract class ApiSelectBase2 : RenlaVio.v2.Controls.GridPanel
    {
        public abstract object Value { get; set; }

        public event EventHandler ItemAdded;
        public event EventHandler ItemRemoved;
        public Color? DisabledTextColor { get; set; }
        public Color? EnabledTextColor { get; set; }

        /// <summary>
        /// Write-only: true swaps the panel content for the spinner, false empties the content
        /// entirely.
        /// </summary>
        public bool IsLoading
        {
            set
            {
                if (value)
                {
                    // The spinner is built once and reused until OnUnLoad drops it.
                    if (spinner == null) { spinner = new ApiSelectSpinner(); }
                    Content = spinner;
                } else
                {
                    Content = null;
                }
            }
        }
        protected string lastQuery;

        public int ItemSpacing { get; set; }
        public int ItemWidth { get; set; }
        public bool Multiple { get; set; }
        public int RowSpacing { get; set; }
        public string Text { get => textBox.Text; set => textBox.Text = value; }
        public int CaretIndex
        {
            get => textBox.CaretIndex; set => textBox.CaretIndex = value;
        }
        public Color TextColor { get => textBox.TextColor; set => textBox.TextColor = value; }
        protected ObservableCollection<Token> Tokens { get; set; }
        protected List<InovaObject> VisibleItems { get; set; }
        private StackLayout CurrentRow { get; set; }

        protected Eto.Forms.ComboBox comboBox;
        private int currentRowWidth;
        private int lastRootWidth;
        protected int limit;
        protected int limitOffset;
        protected int totalRecords;

        private Eto.Forms.StackLayout stackLayout;
        private ApiSelectSpinner spinner;
        private Eto.Forms.TextBox textBox;

        ~ApiSelectBase2()
        {

        }

        public void Clear()
        {
            // Clearing a subscribed Tokens collection already raises CollectionChanged, so
            // Recreate can run twice here.
            Tokens?.Clear();
            Recreate();
        }

        /// <summary>
        /// Commits the highlighted dropdown entry as a token, or the sole remaining match if text
        /// was typed, then empties the text box.
        /// </summary>
        public void Handle()
        {
            if (comboBox.SelectedIndex >= 0)
            {
                if (!Multiple) { Tokens.Clear(); }
                // Assumes VisibleItems lines up index for index with the combo box items.
                InovaObject io = VisibleItems[comboBox.SelectedIndex];

                // Each token gets the current ItemWidth and colors; adding it raises
                // CollectionChanged, which runs Recreate.
                Tokens.Add(new Token(io, ItemWidth) { EnabledTextColor = EnabledTextColor, TextColor = TextColor, DisabledTextColor = DisabledTextColor });

                ItemAdded?.Invoke(this, new EventArgs());
            } else if (!string.IsNullOrEmpty(textBox.Text) && VisibleItems.Count == 1)
            {
                // With nothing highlighted, typed text that leaves exactly one visible item picks
                // that item.
                if (!Multiple) { Tokens.Clear(); }
                InovaObject io = VisibleItems[0];
                Tokens.Add(new Token(io, ItemWidth) { EnabledTextColor = EnabledTextColor, TextColor = TextColor, DisabledTextColor = DisabledTextColor });
                ItemAdded?.Invoke(this, new EventArgs());
            }

            // In single mode a focused box keeps its one token highlighted, matching
            // ComboBox_GotFocus.
            if (textBox.HasFocus && !Multiple && Tokens.Count > 0)
            {
                Tokens[0].Label.BackgroundColor = PrilatixColors.TextHighlightColor;
            }

            // Once OnLoad has wired events, clearing the text runs PerformSearch with an empty
            // string but does not reopen the dropdown.
            textBox.Text = "";
        }

        /// <summary>
        /// Rebuilds the vertical layout from Tokens, keeping the text box right after the last
        /// token.
        /// </summary>
        public void Recreate()
        {
            lastRootWidth = Width;
            stackLayout.Items.Clear();
            Invalidate();
            // With tokens A, B, C: A and B become their own expanded items, then one horizontal
            // row holds C followed by the text box.
            Token lastToken = Tokens.LastOrDefault();
            foreach (Token token in Tokens)
            {
                if (lastToken == token)
                {
                    CreateRow();
                    CurrentRow.Items.Add(new StackLayoutItem { Control = token, Expand = false, HorizontalAlignment = Eto.Forms.HorizontalAlignment.Stretch });
                    CurrentRow.Items.Add(new StackLayoutItem { Control = textBox, Expand = false, HorizontalAlignment = Eto.Forms.HorizontalAlignment.Center });
                } else
                {
                    stackLayout.Items.Add(new StackLayoutItem { Control = token, Expand = true, HorizontalAlignment = Eto.Forms.HorizontalAlignment.Center });
                }
            }
            // With no tokens, the text box alone fills the layout.
            if (lastToken == null)
            {
                stackLayout.Items.Add(new StackLayoutItem { Control = textBox, Expand = true, HorizontalAlignment = Eto.Forms.HorizontalAlignment.Stretch });
            }
        }

        public void RequestFocus()
        {
            textBox.Focus();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            textBox.Focus();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            Tokens.CollectionChanged += Controls_CollectionChanged;
            textBox.TextChanged += ComboBox_TextChanged;
            textBox.GotFocus += ComboBox_GotFocus;
            textBox.KeyUp += TextBox_KeyUp;
            textBox.LostFocus += TextBox_LostFocus;
            comboBox.MouseUp += ComboBox_DropDownClosed;
        }

        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
        }

        /// <summary>
        /// A first click only focuses the text box, whose GotFocus handler searches and opens the
        /// dropdown; a click while focused opens the dropdown directly. The base handler is not
        /// called.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (!textBox.HasFocus)
            {
                textBox.Focus();
            } else
            {
                PrilatixApplication.PrilatixInstance.OpenDropdown(comboBox);
            }
        }

        protected override void OnPreLoad(EventArgs e)
        {
            base.OnPreLoad(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
        }

        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
            Tokens.CollectionChanged -= Controls_CollectionChanged;
            textBox.TextChanged -= ComboBox_TextChanged;
            textBox.GotFocus -= ComboBox_GotFocus;
            textBox.KeyUp -= TextBox_KeyUp;
            // Dropping the spinner means the next IsLoading = true builds a fresh one.
            spinner = null;
            comboBox.MouseUp -= ComboBox_DropDownClosed;
        }

        protected abstract void PerformSearch(string text);

        /// <summary>
        /// Runs on combo box MouseUp and waits 50 ms, then Handle reads whatever selection the
        /// combo box holds by then.
        /// </summary>
        private async void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            await Task.Delay(50);
            Handle();
        }

        private void TextBox_LostFocus(object sender, EventArgs e)
        {
            if (!Multiple)
            {
                foreach (Token t in Tokens)
                {
                    t.Label.BackgroundColor = Colors.Transparent;
                }
            }
        }

        /// <summary>
        /// Attached to the text box's GotFocus: searches with the current text, opens the dropdown
        /// and, in single mode, highlights the existing token.
        /// </summary>
        private void ComboBox_GotFocus(object sender, EventArgs e)
        {
            PerformSearch(textBox.Text);
            PrilatixApplication.PrilatixInstance.OpenDropdown(comboBox);

            if (!Multiple)
            {
                foreach (Token t in Tokens)
                {
                    t.Label.BackgroundColor = PrilatixColors.TextHighlightColor;
                }
            }
        }

        /// <summary>
        /// Every edit searches again, but only non-empty text opens the dropdown.
        /// </summary>
        private void ComboBox_TextChanged(object sender, EventArgs e)
        {
            PerformSearch(textBox.Text);
            if (!string.IsNullOrEmpty(textBox.Text))
            {
                PrilatixApplication.PrilatixInstance.OpenDropdown(comboBox);
            }
        }

        private void Controls_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Recreate();
        }

        /// <summary>
        /// Starts a horizontal row, adds it to the main layout and makes it CurrentRow.
        /// </summary>
        private void CreateRow()
        {
            CurrentRow = new StackLayout { Orientation = Eto.Forms.Orientation.Horizontal, Spacing = ItemSpacing, HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch, VerticalContentAlignment = Eto.Forms.VerticalAlignment.Stretch };
            stackLayout.Items.Add(new StackLayoutItem { Expand = true, Control = CurrentRow, HorizontalAlignment = Eto.Forms.HorizontalAlignment.Stretch });
            currentRowWidth = 0;
        }

        /// <summary>
        /// Keys that return early are fully handled; any case that breaks, and every other key,
        /// falls to the single-mode replacement below.
        /// </summary>
        private async void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Keys.Down:
                    if (!PrilatixApplication.PrilatixInstance.IsDropdownOpen(comboBox))
                    {
                        PrilatixApplication.PrilatixInstance.OpenDropdown(comboBox);
                    }
                    // From no selection (-1) this moves to the first item and stops at the last
                    // one.
                    if (comboBox.SelectedIndex < comboBox.Items.Count - 1) { comboBox.SelectedIndex++; }
                    return;
                case Keys.Enter:
                case Keys.Tab:
                    // Enter or Tab commits only if an entry is highlighted or the text is blank;
                    // otherwise the key falls through.
                    if (comboBox.SelectedIndex >= 0 || string.IsNullOrWhiteSpace(textBox.Text))
                    {
                        Handle();
                        // Inside a grid cell, editing is switched off and restarted on the same
                        // selected cell.
                        if (Parent is CellRootView)
                        {
                            CellRootView v = (CellRootView)Parent;
                            v.Grid.EditMode = false;
                            v.Grid.BeginEdit(v.Grid.SelectedRow, v.Grid.SelectedColumn);
                        }
                        e.Handled = true;
                        return;
                    }
                    break;
                case Keys.Up:
                    if (comboBox.SelectedIndex >= 0)
                    {
                        // From the first item this goes back to -1, meaning no selection.
                        comboBox.SelectedIndex--;
                        return;
                    }
                    break;
                case Keys.Escape:
                    // Escape still commits any highlighted entry before marking the key handled.
                    Handle();
                    e.Handled = true;
                    return;
                case Keys.Backspace:
                    // Backspace on empty text deletes the last token instead of a character.
                    if (string.IsNullOrEmpty(textBox.Text) && Tokens.Count > 0)
                    {
                        comboBox.SelectedIndex = -1;
                        Tokens.RemoveAt(Tokens.Count - 1);
                        e.Handled = true;
                        // After the 50 ms wait the dropdown is closed and reopened, then
                        // ItemRemoved is raised.
                        await Task.Delay(50);
                        PrilatixApplication.PrilatixInstance.CloseDropdown(comboBox);
                        PrilatixApplication.PrilatixInstance.OpenDropdown(comboBox);
                        ItemRemoved?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    break;
            }

            // In single mode any other key, such as a typed letter, removes the existing token so
            // new input replaces it.
            if (!Multiple && Tokens.Count > 0)
            {
                Tokens.RemoveAt(Tokens.Count - 1);
                ItemRemoved?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
