/*
 * Shows a record's child records as fixed-height cards in a single-column grid, with an add button
 * and an open-in-window switch above it. ListSectionColumn draws the cards. The owner supplies
 * Items, Count and CanCreateRecord. Changing Count rewrites the header. Clicks on the add button
 * are forwarded as AddClicked only while the control is loaded. The cell reads OpenModal back from
 * this section when it configures a card, so the switch's state at that moment is what the card
 * keeps.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.Controls;

namespace RenlaVio.v2.Controls.Detail
{
    /// <summary>
    /// Tab with a list of records that belong to the record of the view (tasks, fulfilments,
    /// related requests, ...). Its header shows Count; a button above the list asks for a new
    /// record through AddClicked, and the switch beside it chooses whether records open in a
    /// window of their own.
    /// </summary>
    public class ListSection : DetailSection, ISectionTab, IDetailScrollable
    {
        /// <summary>
        /// Row height in pixels, also used to estimate whether the rows overflow the grid.
        /// </summary>
        private const int RowHeight = 110;

        private readonly RoundedImageButton addButton;
        private readonly GridView grid;
        private readonly ImageCheckBox modalCheckBox;
        private int _count;
        private bool _canCreateRecord;
        private FilterCollection<IListItem> _items;

        public event EventHandler AddClicked;

        public ListSection()
        {
            // Hidden until CanCreateRecord is set to true.
            addButton = new RoundedImageButton(4, false)
            {
                Image = ResourcesManager.GetImage("ico-plus"),
                TextColor = PrilatixColors.DefaultForeground,
                BackgroundColor = PrilatixColors.FieldBackground,
                Height = 30,
                Padding = new Padding(4, 2, 8, 2),
                Cursor = Cursors.Pointer,
                Visible = false
            };
            // Starts checked, so records open in their own window until the user switches it off.
            modalCheckBox = new ImageCheckBox(ResourcesManager.GetImage("ico-open-modal-on"), ResourcesManager.GetImage("ico-open-modal-off"))
            {
                ToolTip = Language.Translate("open_modal"),
                Cursor = Cursors.Pointer,
                Checked = true
            };
            grid = new GridView
            {
                Style = "ListSection",
                ShowHeader = false,
                RowHeight = RowHeight,
                BackgroundColor = Colors.Transparent,
                Border = BorderType.None
            };
            // The only column; it gets this section so the cards can read OpenModal.
            grid.Columns.Add(new GridColumn { DataCell = new ListSectionColumn(this), Expand = true });

            var layout = new DynamicLayout { Padding = new Padding(10, 5) };
            layout.BeginVertical(spacing: new Size(10, 0));
            // Toolbar row: add button on the left, the switch pushed to the right by a stretching
            // space.
            layout.BeginHorizontal();
            layout.Add(addButton, false, false);
            layout.AddSpace(true, false);
            layout.Add(modalCheckBox, false, false);
            layout.EndHorizontal();
            layout.EndVertical();
            // The grid takes all remaining height below the toolbar.
            layout.BeginVertical(new Padding(0, 5, 0, 0), yscale: true);
            layout.Add(grid, true, true);
            layout.EndVertical();
            Content = layout;
        }

        public FilterCollection<IListItem> Items
        {
            get => _items;
            set
            {
                _items = value;
                // The collection is handed to the grid as its data store unchanged.
                grid.DataStore = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set by the owner separately from Items and used only for the header, which is redrawn
        /// only when the value actually changes.
        /// </summary>
        public int Count
        {
            get => _count;
            set
            {
                if (_count != value)
                {
                    _count = value;
                    SetTitle();
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Shows the button for a new record.
        /// </summary>
        public bool CanCreateRecord
        {
            get => _canCreateRecord;
            set
            {
                _canCreateRecord = value;
                // The flag and the button's visibility are always set together.
                addButton.Visible = value;
            }
        }

        /// <summary>
        /// Text of the button for a new record.
        /// </summary>
        public string CreateTitle
        {
            get => addButton.Text;
            set => addButton.Text = value;
        }

        /// <summary>
        /// Records opened from the list open in a window of their own.
        /// </summary>
        public bool OpenModal => modalCheckBox.Checked;

        public bool SupportSecondaryTab { get; set; } = true;

        /// <summary>
        /// Estimated from the row count. For example, 5 rows take 5 × 110 = 550 pixels, so a grid
        /// 500 pixels high reports a scrollbar.
        /// </summary>
        public bool ScrollbarVisible => _items != null && _items.Count * RowHeight > grid.Height;

        public void ScrollToTop()
        {
            // An unset or empty list has no row 0 to scroll to.
            if (_items != null && _items.Count > 0)
            {
                grid.ScrollToRow(0);
            }
        }

        public void ScrollToBottom()
        {
            if (_items != null && _items.Count > 0)
            {
                grid.ScrollToRow(_items.Count - 1);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Attached on load and detached on unload, so repeated load cycles do not stack
            // handlers.
            addButton.Clicked += AddButton_Clicked;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            addButton.Clicked -= AddButton_Clicked;
            base.OnUnLoad(e);
        }

        protected override void SetTitle()
        {
            // Posted to the UI thread, so Count may be set from a worker thread; the header shows
            // HeaderText together with the count.
            Application.Instance.AsyncInvoke(() => ShowHeader(HeaderText, Count));
        }

        private void AddButton_Clicked(object sender, EventArgs e)
        {
            // The section itself is passed as the sender.
            AddClicked?.Invoke(this, e);
        }
    }
}
