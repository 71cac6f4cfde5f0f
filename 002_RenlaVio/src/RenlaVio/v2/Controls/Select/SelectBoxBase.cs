/*
 * Builds a header that shows the value, a cross and an arrow, and a popup with a search line, a
 * result list and paging controls. AttachViewModel, which each derived constructor calls, binds
 * the list to the view model's Items, the search text to SearchText, and the popup's IsOpen to
 * IsDropDownOpen. The view model's notifications are marshalled to the UI thread, where they
 * update the header, the list highlight and paging, and are then handed to
 * OnViewModelPropertyChanged. User input flows back through OnItemPicked, ClearValue,
 * OnSearchEnter and the page calls, whose effect on the value is defined by the derived boxes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.ViewModels.Select;

namespace RenlaVio.v2.Controls.Select
{
    /// <summary>
    /// Shared part of the select boxes: a box that shows the chosen value, and a drop-down with a
    /// search line, one page of matching entries and the paging buttons. The view model does the
    /// searching and paging; the box shows its state and hands the user's choice to it.
    /// </summary>
    public abstract class SelectBoxBase : Panel, INotifyPropertyChanged
    {
        /// <summary>
        /// The popup has a fixed height, while its width follows the box in OnSizeChanged.
        /// </summary>
        private const int DropDownHeight = 330;
        private const int IconSize = 16;

        private Color _isClosedBackgroundColor = PrilatixColors.FieldBackground;
        private Color _isOpenBackgroundColor = PrilatixColors.HighlightColor;
        private string _placeholder;
        private bool _valueHasFocus;
        /// <summary>
        /// True while the code itself moves the list highlight, so ListBox_SelectedIndexChanged
        /// does not treat the move as a user pick.
        /// </summary>
        private bool listUpdating;

        protected readonly ImageView arrowIcon;
        protected readonly ImageView clearIcon;
        protected readonly DynamicLayout dropDownLayout;
        protected readonly StackLayout header;
        protected readonly ListBox listBox;
        protected readonly ImageView nextBtn;
        protected readonly Label paginationLbl;
        protected readonly Popup popup;
        protected readonly ImageView prevBtn;
        protected readonly Eto.Forms.TextBox searchBox;
        protected readonly Label valueLbl;

        public event PropertyChangedEventHandler PropertyChanged;

        protected SelectBoxBase()
        {
            valueLbl = new Label
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                VerticalAlignment = VerticalAlignment.Center,
                Wrap = WrapMode.None
            };
            clearIcon = new ImageView { Image = ResourcesManager.GetImage("ico-close"), Size = new Size(IconSize, IconSize), Cursor = Cursors.Pointer, Visible = false };
            arrowIcon = new ImageView { Image = ResourcesManager.GetImage("ico-caret-down"), Size = new Size(IconSize, IconSize), Cursor = Cursors.Pointer };

            header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Padding(10, 0, 5, 0),
                Spacing = 5,
                Cursor = Cursors.Pointer,
                Items =
                {
                    new StackLayoutItem(valueLbl, true),
                    clearIcon,
                    arrowIcon
                }
            };

            searchBox = new Eto.Forms.TextBox
            {
                Font = FormHelper.PoppinsRegular,
                PlaceholderText = Prilatix.Language.Translate("prilatix_type_to_search_lbl")
            };
            listBox = new ListBox
            {
                Font = FormHelper.PoppinsRegular,
                Style = "DropDownPanel"
            };
            paginationLbl = new Label
            {
                Font = FormHelper.PoppinsRegular8,
                TextColor = PrilatixColors.Text2,
                VerticalAlignment = VerticalAlignment.Center
            };
            prevBtn = new ImageView { Image = ResourcesManager.GetImage("ico-arrow-left3"), Cursor = Cursors.Pointer };
            nextBtn = new ImageView { Image = ResourcesManager.GetImage("ico-arrow-right3"), Cursor = Cursors.Pointer };

            dropDownLayout = new DynamicLayout
            {
                Padding = new Padding(5),
                Spacing = new Size(5, 5),
                BackgroundColor = PrilatixColors.DefaultBackground
            };
            // Virtual call from the constructor. MultiSelectBoxBase's override uses its own field,
            // which C# initialises before this base constructor runs.
            InitDropDownLayout();

            popup = new Popup
            {
                PlacementTarget = this,
                Content = dropDownLayout,
                Height = DropDownHeight
            };

            // The header is the only content of the box itself; the drop-down lives in the popup.
            Style = "rounded";
            Content = header;
            SetHeaderColor();
        }

        #region Look

        public Color TextColor
        {
            get => valueLbl.TextColor;
            set
            {
                valueLbl.TextColor = value;
                // Re-runs ShowValue so the label is repainted.
                ShowValue();
            }
        }

        public Font Font
        {
            get => valueLbl.Font;
            set
            {
                // The placeholder font is left as it is.
                valueLbl.Font = value;
                searchBox.Font = value;
                listBox.Font = value;
            }
        }

        public Font PlaceholderFont { get; set; } = FormHelper.PoppinsItalic;

        public Color PlaceholderTextColor { get; set; } = PrilatixColors.PlaceholderForeground;

        public string Placeholder
        {
            get => _placeholder;
            set
            {
                // Equal values are ignored, so setting the same placeholder raises nothing.
                if (_placeholder != value)
                {
                    _placeholder = value;
                    ShowValue();
                    OnPropertyChanged();
                }
            }
        }

        public Color IsOpenBackgroudnColor
        {
            get => _isOpenBackgroundColor;
            set
            {
                // Repaints at once, so the new colour shows even while the state stays the same.
                _isOpenBackgroundColor = value;
                SetHeaderColor();
            }
        }

        public Color IsClosedBackgroundColor
        {
            get => _isClosedBackgroundColor;
            set
            {
                _isClosedBackgroundColor = value;
                SetHeaderColor();
            }
        }

        /// <summary>
        /// Shows the cross that empties the box.
        /// </summary>
        public bool Clearable { get; set; } = true;

        #endregion Look

        #region State

        public bool IsDropDownOpen
        {
            get => ViewModel.IsDropDownOpen;
            set
            {
                // Opening a disabled box is refused, while closing is always allowed. A platform
                // close of the popup comes back through the two-way IsOpen binding.
                if (value && !Enabled)
                {
                    return;
                }
                ViewModel.IsDropDownOpen = value;
            }
        }

        /// <summary>
        /// True while the drop-down is open, that is while the user is choosing.
        /// </summary>
        public bool ValueHasFocus
        {
            get => _valueHasFocus;
            set
            {
                if (_valueHasFocus != value)
                {
                    _valueHasFocus = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The shown value as text.
        /// </summary>
        public string StringValue
        {
            get => DisplayText;
            set
            {
            }
        }

        /// <summary>
        /// Bindings of the form field that uses this box; they are removed when another field
        /// takes the box over.
        /// </summary>
        public BindingCollection TempBindings { get; } = new BindingCollection();

        #endregion State

        protected abstract SelectBaseViewModel ViewModel { get; }

        /// <summary>
        /// Text of the chosen value or values; empty when nothing is chosen.
        /// </summary>
        protected abstract string DisplayText { get; }

        public void UnbindTempBindings()
        {
            // Walks a copy, removing each binding from Bindings as well, and then empties
            // TempBindings.
            foreach (var binding in TempBindings.ToList())
            {
                binding.Unbind();
                Bindings.Remove(binding);
            }
            TempBindings.Clear();
        }

        protected virtual void InitDropDownLayout()
        {
            dropDownLayout.BeginVertical();
            // The list takes all spare height (the last argument true), so the paging row stays at
            // the bottom.
            dropDownLayout.Add(searchBox, true, false);
            dropDownLayout.Add(listBox, true, true);
            dropDownLayout.EndVertical();

            dropDownLayout.BeginVertical(spacing: new Size(10, 0));
            dropDownLayout.BeginHorizontal();
            // The label stretches, which pushes the two arrow buttons to the right edge.
            dropDownLayout.Add(paginationLbl, true, false);
            dropDownLayout.Add(prevBtn, false, false);
            dropDownLayout.Add(nextBtn, false, false);
            dropDownLayout.EndHorizontal();
            dropDownLayout.EndVertical();
        }

        /// <summary>
        /// Takes the entry the user picked in the list.
        /// </summary>
        protected abstract void OnItemPicked(IListItem item);

        /// <summary>
        /// Empties the box after a click on the cross.
        /// </summary>
        protected abstract void ClearValue();

        /// <summary>
        /// Called when the view model reports a change; the derived boxes raise their own value
        /// properties from here.
        /// </summary>
        protected virtual void OnViewModelPropertyChanged(string propertyName)
        {
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Connects the box to its view model; called by each derived box once it is created.
        /// </summary>
        protected void AttachViewModel()
        {
            // The list shows the view model's own Items collection, so search and paging results
            // appear without further copying.
            listBox.DataStore = ViewModel.Items;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            // Two-way: opening the popup follows IsDropDownOpen, and a close by the platform
            // writes false back.
            popup.Bind(c => c.IsOpen, this, m => m.IsDropDownOpen, DualBindingMode.TwoWay);
            // One way to the view model: typing updates SearchText, and the clear on close also
            // resets SearchText.
            searchBox.Bind(c => c.Text, ViewModel, m => m.SearchText, DualBindingMode.OneWayToSource);
        }

        /// <summary>
        /// Shows the chosen value, or the placeholder in its own font while nothing is chosen.
        /// </summary>
        protected void ShowValue()
        {
            // Queued on the UI thread so it can be called from any thread. DisplayText is read
            // when the queued action runs, so the latest choice is shown.
            Application.Instance.AsyncInvoke(() =>
            {
                var text = DisplayText;
                var empty = string.IsNullOrEmpty(text);
                valueLbl.Text = empty ? Placeholder : text;
                valueLbl.TextColor = empty ? PlaceholderTextColor : TextColor;
                // The cross shows only when clearing is allowed, something is chosen and the box
                // is enabled.
                clearIcon.Visible = Clearable && !empty && Enabled;
            });
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Handlers are attached on load and removed on unload, in matching pairs.
            header.MouseUp += Header_MouseUp;
            arrowIcon.MouseUp += ArrowIcon_MouseUp;
            clearIcon.MouseUp += ClearIcon_MouseUp;
            prevBtn.MouseUp += PrevBtn_MouseUp;
            nextBtn.MouseUp += NextBtn_MouseUp;
            listBox.SelectedIndexChanged += ListBox_SelectedIndexChanged;
            listBox.Activated += ListBox_Activated;
            searchBox.KeyDown += SearchBox_KeyDown;
            // Paints the value once the box is loaded.
            ShowValue();
        }

        protected override void OnUnLoad(EventArgs e)
        {
            header.MouseUp -= Header_MouseUp;
            arrowIcon.MouseUp -= ArrowIcon_MouseUp;
            clearIcon.MouseUp -= ClearIcon_MouseUp;
            prevBtn.MouseUp -= PrevBtn_MouseUp;
            nextBtn.MouseUp -= NextBtn_MouseUp;
            listBox.SelectedIndexChanged -= ListBox_SelectedIndexChanged;
            listBox.Activated -= ListBox_Activated;
            searchBox.KeyDown -= SearchBox_KeyDown;
            base.OnUnLoad(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            if (!Enabled)
            {
                // A disabled box cannot stay open, and ShowValue then hides the cross.
                IsDropDownOpen = false;
            }
            ShowValue();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Keeps the drop-down exactly as wide as the box.
            popup.Width = Width;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // These keys only open the box and never close it; keys already handled by base or by
            // a subscriber are left alone.
            if (!e.Handled && (e.Key == Keys.Enter || e.Key == Keys.Down || e.Key == Keys.Space))
            {
                IsDropDownOpen = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Whether a click anywhere on the box opens it; the arrow always does.
        /// </summary>
        protected virtual bool OpensOnHeaderClick => true;

        private void Header_MouseUp(object sender, MouseEventArgs e)
        {
            // The arrow and the cross mark their clicks as handled; a handled click is skipped
            // here so it does not toggle the box twice. Boxes with OpensOnHeaderClick false open
            // only through the arrow.
            if (e.Handled || !OpensOnHeaderClick)
            {
                return;
            }
            IsDropDownOpen = !IsDropDownOpen;
        }

        private void ArrowIcon_MouseUp(object sender, MouseEventArgs e)
        {
            // Marked handled so the header handler skips the same click.
            e.Handled = true;
            IsDropDownOpen = !IsDropDownOpen;
        }

        private void ClearIcon_MouseUp(object sender, MouseEventArgs e)
        {
            // Marked handled so the click only clears and does not also toggle the drop-down.
            e.Handled = true;
            if (Enabled)
            {
                ClearValue();
            }
        }

        private async void PrevBtn_MouseUp(object sender, MouseEventArgs e)
        {
            // Paging is left to the view model, which reports new Items and PaginationString when
            // it is done.
            await ViewModel.PrevPage();
        }

        private async void NextBtn_MouseUp(object sender, MouseEventArgs e)
        {
            await ViewModel.NextPage();
        }

        /// <summary>
        /// The listUpdating flag covers moves made by SetListIndex and by the view model's
        /// ListBoxSelectedKey.
        /// </summary>
        private void ListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only a click of the user takes the entry; rows highlighted by the view model do not.
            if (!listUpdating && listBox.HasFocus && listBox.SelectedValue is IListItem item)
            {
                OnItemPicked(item);
            }
        }

        /// <summary>
        /// Activation, for example a double click or Enter in the list, picks the highlighted entry
        /// without the focus check.
        /// </summary>
        private void ListBox_Activated(object sender, EventArgs e)
        {
            if (listBox.SelectedValue is IListItem item)
            {
                OnItemPicked(item);
            }
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            var count = ViewModel.Items.Count;
            switch (e.Key)
            {
                case Keys.Down:
                    if (count > 0)
                    {
                        // Clamped to the last row. With no highlight (index -1), Down goes to row
                        // 0, and with 5 rows it stops at 4.
                        SetListIndex(Math.Min(listBox.SelectedIndex + 1, count - 1));
                    }
                    // Marked handled even with an empty list, so the search line itself never
                    // processes the key.
                    e.Handled = true;
                    break;
                case Keys.Up:
                    if (count > 0)
                    {
                        // Clamped to row 0. With no highlight, -1 - 1 = -2 becomes 0.
                        SetListIndex(Math.Max(listBox.SelectedIndex - 1, 0));
                    }
                    e.Handled = true;
                    break;
                case Keys.Enter:
                    // Derived boxes can override OnSearchEnter, for example to turn free text into
                    // a new entry.
                    OnSearchEnter(searchBox.Text);
                    e.Handled = true;
                    break;
                case Keys.Escape:
                    // Closing through IsDropDownOpen clears the search text in the notification
                    // handler.
                    IsDropDownOpen = false;
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Enter in the search line takes the highlighted entry.
        /// </summary>
        protected virtual void OnSearchEnter(string text)
        {
            // Without a highlighted entry, Enter does nothing.
            if (listBox.SelectedValue is IListItem item)
            {
                OnItemPicked(item);
            }
        }

        private void SetListIndex(int index)
        {
            listUpdating = true;
            // The flag is raised around the assignment because SelectedIndexChanged fires
            // synchronously inside it.
            listBox.SelectedIndex = index;
            listUpdating = false;
        }

        private void SetHeaderColor()
        {
            // Falls back to the closed colour while the view model is null.
            header.BackgroundColor = ViewModel != null && ViewModel.IsDropDownOpen ? IsOpenBackgroudnColor : IsClosedBackgroundColor;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Queued on the UI thread because the handler touches controls. The event arguments
            // are captured, and the current view model state is read when the action runs.
            Application.Instance.AsyncInvoke(() =>
            {
                switch (e.PropertyName)
                {
                    case nameof(SelectBaseViewModel.IsDropDownOpen):
                        SetHeaderColor();
                        // ValueHasFocus mirrors the open state, so it is true exactly while the
                        // drop-down is open.
                        ValueHasFocus = ViewModel.IsDropDownOpen;
                        if (ViewModel.IsDropDownOpen)
                        {
                            // Focus goes to the search line when opening, so typing starts a
                            // search straight away.
                            searchBox.Focus();
                        }
                        else
                        {
                            // Clearing on close also resets SearchText through the binding, so the
                            // next opening starts with an unfiltered search.
                            searchBox.Text = "";
                        }
                        OnPropertyChanged(nameof(IsDropDownOpen));
                        break;
                    case nameof(SelectBaseViewModel.PaginationString):
                        paginationLbl.Text = ViewModel.PaginationString;
                        break;
                    case nameof(SelectBaseViewModel.ListBoxSelectedKey):
                        // Guarded so that a highlight set by the view model is not taken as a user
                        // pick.
                        listUpdating = true;
                        listBox.SelectedKey = ViewModel.ListBoxSelectedKey;
                        listUpdating = false;
                        break;
                }
                // Every property name is forwarded, including those not handled above, so derived
                // boxes react to their own value properties.
                OnViewModelPropertyChanged(e.PropertyName);
            });
        }
    }
}
