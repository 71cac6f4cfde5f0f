using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.Cells.Enums;
using RenlaVio.Cells.Grid.Views;
using RenlaVio.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RenlaVio.Cells.Grid
{
    /// <summary>
    /// The control of one grid cell. It shows the column's value of its row in a label and, while
    /// the cell is enabled for editing, the editor that CreateEditView builds. The grid's selection
    /// and focus are bound to it, so it draws itself as selected.
    /// </summary>
    public class CellRootView : Panel, INotifyPropertyChanged
    {
        private readonly ViewType viewType;
        private PrilatixColumn _prilatixColumn;
        private bool _bulkEdit;
        private int _gridSelectedColumn = -1;
        private int _gridSelectedRow = -1;
        private bool _gridFocus;
        private bool _selected;
        private bool _loading;
        private string _refreshKey;
        private Spinner spinner;
        private readonly BindingCollection _tempBindings = new BindingCollection();

        protected IListItem _value;
        protected int customHeight;
        protected Views.CellPopup popup;

        public event PropertyChangedEventHandler PropertyChanged;

        public CellRootView(int customHeight)
        {
            viewType = ViewType.Cell;
            this.customHeight = customHeight;
            Initialize(customHeight);
        }

        public CellRootView(ViewType viewType)
        {
            this.viewType = viewType;
            Initialize(0);
        }

        public virtual GridLabel Label { get; protected set; }

        public Func<Control> CreateEditView { get; set; }

        public Control EditView { get; set; }

        /// <summary>
        /// The committed values of the column are offered as suggestions while typing.
        /// </summary>
        public bool GatherSuggestions { get; set; }

        public PrilatixGridBase Grid { get; set; }

        public int Row { get; set; }

        public int Column { get; set; }

        public BindingCollection TempBindings => _tempBindings;

        /// <summary>
        /// Enabled means the cell is being edited: it shows its editor instead of the label.
        /// </summary>
        public override bool Enabled
        {
            get => base.Enabled;
            set
            {
                if (base.Enabled != value)
                {
                    base.Enabled = value;
                    OnPropertyChanged();
                }
                SetView();
                SetStyle();
            }
        }

        /// <summary>
        /// The enabled state of the control itself, for views that keep their own Enabled.
        /// </summary>
        protected bool ViewEnabled
        {
            get => base.Enabled;
            set => base.Enabled = value;
        }

        public virtual IListItem Value
        {
            get => _value;
            set
            {
                bool otherRow = _value?.Key != value?.Key;
                _value = value;
                Application.Instance.Invoke(() =>
                {
                    if (otherRow)
                        ResetProperties();
                    UpdateLabel();
                });
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Changes when the row's manager has been refreshed, so the shown value is read again.
        /// </summary>
        public string RefreshKey
        {
            get => _refreshKey;
            set
            {
                if (_refreshKey == value)
                    return;
                _refreshKey = value;
                Application.Instance.Invoke(UpdateLabel);
                OnPropertyChanged();
            }
        }

        public PrilatixColumn PrilatixColumn
        {
            get => _prilatixColumn;
            set
            {
                if (_prilatixColumn == value)
                    return;
                _prilatixColumn = value;
                OnPropertyChanged();
            }
        }

        public bool BulkEdit
        {
            get => _bulkEdit;
            set
            {
                if (_bulkEdit == value)
                    return;
                _bulkEdit = value;
                OnPropertyChanged();
            }
        }

        public int GridSelectedColumn
        {
            get => _gridSelectedColumn;
            set
            {
                if (_gridSelectedColumn == value)
                    return;
                _gridSelectedColumn = value;
                OnPropertyChanged();
            }
        }

        public int GridSelectedRow
        {
            get => _gridSelectedRow;
            set
            {
                if (_gridSelectedRow == value)
                    return;
                _gridSelectedRow = value;
                OnPropertyChanged();
            }
        }

        public bool GridFocus
        {
            get => _gridFocus;
            set
            {
                if (_gridFocus == value)
                    return;
                _gridFocus = value;
                OnPropertyChanged();
            }
        }

        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected == value)
                    return;
                _selected = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Shows a spinner in place of the content while the cell's editor is being prepared.
        /// </summary>
        public bool Loading
        {
            get => _loading;
            set
            {
                if (_loading == value)
                    return;
                _loading = value;
                if (value)
                {
                    if (spinner == null)
                        spinner = new Spinner { Size = new Size(16, 16), Enabled = true };
                    Content = spinner;
                }
                else
                {
                    Content = null;
                    SetView();
                }
            }
        }

        protected virtual Color DefaultForeground => PrilatixColors.DefaultForeground;

        protected virtual void Initialize(int customHeight)
        {
            if (customHeight > 0)
                Height = customHeight;
            Padding = new Padding(4, 0);
            Label = new GridLabel(customHeight)
            {
                SingleLine = true,
                Font = FormHelper.CellValueFont,
                TextColor = DefaultForeground
            };
            Content = Label;
        }

        /// <summary>
        /// Shows the editor while the cell is enabled, and the label otherwise.
        /// </summary>
        protected virtual void SetView()
        {
            if (Loading)
                return;
            if (Enabled && CreateEditView != null)
            {
                if (EditView == null)
                    EditView = CreateEditView();
                Content = EditView;
            }
            else if (Label != null && Content != Label)
            {
                Content = Label;
            }
        }

        /// <summary>
        /// Colours the cell after its selection, the grid's focus and edit mode, and the column's
        /// own colours for the row.
        /// </summary>
        protected virtual void SetStyle()
        {
            Color? background = PrilatixColumn?.GetBackground?.Invoke(Value, BulkEdit, Selected);
            Color? foreground = PrilatixColumn?.GetForeground?.Invoke(Value);
            if (Selected && background == null)
            {
                if (!GridFocus)
                    background = PrilatixColors.CellSelectedNoFocus;
                else if (Grid != null && !Grid.EditMode)
                    background = PrilatixColors.CellSelectedNoEditMode;
                else
                    background = PrilatixColors.CellSelected;
            }
            BackgroundColor = background ?? Colors.Transparent;
            if (Label != null)
                Label.TextColor = foreground ?? (Selected ? PrilatixColors.GetForeground(BackgroundColor) : DefaultForeground);
        }

        /// <summary>
        /// Clears what a previous row left on the cell before it shows another row.
        /// </summary>
        protected void ResetProperties()
        {
            ToolTip = null;
            if (Label != null)
            {
                Label.Text = null;
                Label.ToolTip = null;
            }
        }

        /// <summary>
        /// Lets a view add its own actions to the popup before it opens.
        /// </summary>
        protected virtual void SetPopupExtras()
        {
        }

        private void UpdateLabel()
        {
            if (Label == null || PrilatixColumn?.GetData == null)
                return;
            string text = _value == null ? null : PrilatixColumn.GetData(_value)?.ToString();
            Label.Text = text;
            if (PrilatixColumn.CustomTooltip != null && _value != null)
                ToolTip = PrilatixColumn.CustomTooltip(_value);
            else if (PrilatixColumn.ShowTooltip)
                ToolTip = text;
            if (GatherSuggestions && !string.IsNullOrEmpty(text))
            {
                if (PrilatixColumn.Suggestions == null)
                    PrilatixColumn.Suggestions = new List<string>();
                if (!PrilatixColumn.Suggestions.Contains(text))
                    PrilatixColumn.Suggestions.Add(text);
            }
            SetStyle();
        }

        /// <summary>
        /// A right click on a shown value opens the popup to copy it or filter by it.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Buttons != MouseButtons.Alternate || viewType == ViewType.Filter || Enabled || Label == null)
                return;
            if (popup == null)
                popup = new Views.CellPopup();
            SetPopupExtras();
            popup.Show(this, Width, Label.Text);
            e.Handled = true;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            switch (propertyName)
            {
                case nameof(GridSelectedColumn):
                case nameof(GridSelectedRow):
                    Selected = GridSelectedColumn == Column && GridSelectedRow == Row;
                    break;
                case nameof(Selected):
                case nameof(GridFocus):
                case nameof(BulkEdit):
                    SetStyle();
                    break;
                case nameof(PrilatixColumn):
                    Application.Instance.Invoke(UpdateLabel);
                    break;
            }
        }

        /// <summary>
        /// Removes the bindings to the previous row, so a reused cell follows only its new row.
        /// </summary>
        public void UnbindTempBindings()
        {
            try
            {
                List<IBinding> tempBindings = TempBindings.ToList();
                foreach (var tempBinding in tempBindings)
                {
                    tempBinding.Unbind();
                    Bindings.Remove(tempBinding);
                }
            }
            catch
            {
            }
            TempBindings.Clear();
        }
    }
}
