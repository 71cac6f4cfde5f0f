/*
 * A popup for one grid cell that shows the cell's text in a read-only text area so it can be
 * copied. It also offers close controls, an optional mark-discussion button and a "filter by this
 * value" link. Show opens it, but only while it is not already open and not inside a short pause
 * after closing. Raising the IsOpen property change attaches the button and key handlers on open
 * and detaches them after close. The filter link turns the cell's row value into a quick-filter
 * record on the column and reloads the grid. The visibility and action of the mark-discussion
 * button are set from outside, for example by CellNavigationView.SetPopupExtras.
 */
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace RenlaVio.Cells.Grid.Views
{
    public class CellPopup : v2.Controls.Popup
    {
        Panel border;
        RoundedImageButton cancelBtm;
        ImageView cancelIcon;
        RoundedImageButton copyBtm;
        RoundedImageButton markDiscusssionBtn;
        /// <summary>
        /// Set for 200 ms after the popup closes; both Show overloads return early while it is set.
        /// </summary>
        bool disabled;
        LinkButton filterBy;
        GridPanel gridPanel;
        DynamicLayout textBackground;
        Eto.Forms.TextArea textBox;
        Prilatix.PrilatixColumn PrilatixColumn { get; set; }
        CellRootView RootView { get; set; }
        /// <summary>
        /// The property change fires only on a real transition, so OnPropertyChanged attaches or
        /// detaches handlers once per open or close.
        /// </summary>
        public override bool IsOpen
        {
            get
            {
                return Handler.IsOpen;
            }
            set
            {
                if (Handler.IsOpen != value)
                {
                    Handler.IsOpen = value;
                    OnPropertyChanged();
                }
            }
        }

        public CellPopup()
        {
            InitLayout();
        }
        /// <summary>
        /// RootView and PrilatixColumn come from the passed control; if it is not a CellRootView
        /// both are null and the filter link is hidden.
        /// </summary>
        public void Show(Control relativeTo, int width, string content)
        {
            if (IsOpen || disabled)
                return;

            RootView = relativeTo as CellRootView;
            PrilatixColumn = RootView?.PrilatixColumn;
            filterBy.Visible = PrilatixColumn != null && PrilatixColumn.DisabledInFilter == false;

            // The width has a floor of 250: a request of 180 gives 250, and 400 stays 400.
            Content.Width = Math.Max(250, width);
            textBox.Text = content;
            // The whole text is selected up front, so Ctrl+C or the copy button copies it without
            // any manual selection.
            textBox.SelectAll();
            // The placement target is set only once, so later calls keep the first control as the
            // anchor.
            if (PlacementTarget == null)
                PlacementTarget = relativeTo;
            VerticalOffset = -2;
            IsOpen = true;
            textBox.Focus();
        }
        /// <summary>
        /// This overload reuses RootView from an earlier Show(Control, ...) call; if there was
        /// none, PrilatixColumn is null and the filter link stays hidden.
        /// </summary>
        public void Show(int width, string content)
        {
            if (IsOpen || disabled)
                return;

            PrilatixColumn = RootView?.PrilatixColumn;
            filterBy.Visible = PrilatixColumn != null && PrilatixColumn.DisabledInFilter == false;
            Content.Width = Math.Max(250, width);
            textBox.Text = content;
            textBox.SelectAll();
            VerticalOffset = -2;
            IsOpen = true;
            textBox.Focus();
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Keys.C && e.Control)
                Copy();
        }
        /// <summary>
        /// When the popup closes, disabled is set, the method waits 200 ms, then detaches the
        /// handlers, so they remain attached during the pause. When it opens, the same handlers are
        /// attached.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(IsOpen))
            {
                if (IsOpen == false)
                {
                    disabled = true;
                    await Task.Delay(200);
                    disabled = false;
                    copyBtm.Clicked -= CopyBtm_Clicked;
                    textBox.KeyDown -= TextBox_KeyDown;
                    cancelBtm.Clicked -= CancelBtm_Clicked;
                    cancelIcon.MouseUp -= CancelBtm_Clicked;
                    filterBy.Click -= FilterBy_Click;
                    markDiscusssionBtn.Clicked -= MarkDiscusssionBtn_Clicked;
                }
                else
                {
                    textBox.KeyDown += TextBox_KeyDown;
                    copyBtm.Clicked += CopyBtm_Clicked;
                    cancelBtm.Clicked += CancelBtm_Clicked;
                    cancelIcon.MouseUp += CancelBtm_Clicked;
                    filterBy.Click += FilterBy_Click;
                    markDiscusssionBtn.Clicked += MarkDiscusssionBtn_Clicked;

                }
            }
        }
        private void MarkDiscusssionBtn_Clicked(object sender, EventArgs e)
        {
            MarkDiscussionAction?.Invoke();
            // Closing afterwards also detaches this handler through OnPropertyChanged.
            IsOpen = false;
        }

        private void CancelBtm_Clicked(object sender, EventArgs e)
        {
            IsOpen = false;
        }
        /// <summary>
        /// Copying needs a non-empty selection; with nothing selected the popup stays open and the
        /// clipboard is left unchanged.
        /// </summary>
        void Copy()
        {
            if (string.IsNullOrEmpty(textBox.SelectedText) == false)
            {
                Clipboard.Instance.Text = textBox.SelectedText;
                IsOpen = false;
            }
        }
        private void CopyBtm_Clicked(object sender, EventArgs e)
        {
            Copy();
        }
        /// <summary>
        /// The value depends on FilterType. String and Number use the raw cell data. Date parses
        /// the data's text and gives null when parsing fails. Object, ObjectQuery and Time use
        /// GetId, except that ObjectQuery without a DataQuery uses the raw data. Any other type
        /// leaves the value null.
        /// </summary>
        private async void FilterBy_Click(object sender, EventArgs e)
        {
            if (PrilatixColumn == null)
                return;

            // The list is created on first use, and each filter click appends to it, so earlier
            // quick filters stay combined with the new one.
            PrilatixColumn.QuickFilterRecords ??= new List<Prilatix.GridColumnFilterRecord>();

            object value = null;
            switch (PrilatixColumn.FilterType)
            {
                case Prilatix.FilterType.String:
                case Prilatix.FilterType.Number:
                    value = PrilatixColumn.GetData(RootView.Value);
                    break;
                case Prilatix.FilterType.Date:
                    if (DateTime.TryParse(PrilatixColumn.GetData(RootView.Value)?.ToString(), out DateTime date))
                        value = date;
                    break;
                case Prilatix.FilterType.Object:
                case Prilatix.FilterType.ObjectQuery:
                case Prilatix.FilterType.Time:
                    if (PrilatixColumn.FilterType == Prilatix.FilterType.ObjectQuery && PrilatixColumn.DataQuery == null)
                        value = PrilatixColumn.GetData(RootView.Value);
                    else
                        value = PrilatixColumn.GetId != null ? PrilatixColumn.GetId(RootView.Value) : null;
                    break;
            }

            // A null value closes the popup without adding a record or touching the grid.
            if (value == null)
            {
                IsOpen = false;
                return;
            }

            // The record is joined with AND and uses the first operand listed for the column's
            // filter type.
            PrilatixColumn.QuickFilterRecords.Add(new Prilatix.GridColumnFilterRecord
            {
                Operator = new Prilatix.OperatorItem(Prilatix.Operator.AND, "AND"),
                Value = value,
                Operand = Prilatix.OperandItem.GetOperands(PrilatixColumn.FilterType).First()
            });

            (string query, string extraJoin) = PrilatixColumn.SerializeQuickFilter();
            // The serialized query and extra join are stored on the column for the grid reload
            // below.
            PrilatixColumn.QuickFilter = query;
            PrilatixColumn.QuickFilterExtraJoin = extraJoin;

            // The popup closes before the awaited refresh starts.
            IsOpen = false;

            if (RootView.Grid is PrilatixGrid grid)
            {
                // The grid refresh runs only on a PrilatixGrid that has a header grid; otherwise
                // the filter is stored but nothing is reloaded.
                if (grid.HeaderGrid != null)
                {
                    // The flag is set before the header filter is rebuilt, then the header and the
                    // data set are refreshed in that order.
                    grid.QuickFilterEnabled = true;
                    await grid.HeaderGrid.UpdateFilter();
                    grid.HeaderGrid.Refresh();
                    grid.RefreshDataSet();
                }
            }
        }

        public Action MarkDiscussionAction { get; set; }

        /// <summary>
        /// Write-only; it only toggles the button's visibility and leaves MarkDiscussionAction as
        /// it is.
        /// </summary>
        public bool MarkDiscusssionVisible
        {
            set
            {
                markDiscusssionBtn.Visible = value;
            }
        }

        /// <summary>
        /// Builds the layout: a grid panel with the border in Panel1 and the content in Panel2. The
        /// content stacks a header row (caption and close icon), the scaling text area, a
        /// right-aligned row with the copy and close buttons, and a last section with the
        /// mark-discussion button and the filter link.
        /// </summary>
        void InitLayout()
        {
            gridPanel = new GridPanel()
            {

            };

            border = new Panel()
            {
                BackgroundColor = PrilatixColors.DefaultBackground,
                Style = "DropDownPanel"
            };
            border.Margin(2, 1, 2, 2);

            textBackground = new DynamicLayout()
            {
                BackgroundColor = PrilatixColors.FieldBackground,
                Padding = new Padding(5)
            };
            textBackground.Rounded(4);


            var content = new DynamicLayout();
            content.Margin(2, 1, 2, 2);

            textBox = new Eto.Forms.TextArea()
            {
                ReadOnly = true,
                BackgroundColor = Colors.Transparent,
                Height = 120
            };
            textBox.MaterialDesignFilledTextBox(Prilatix.Language.Translate("prilatix_default_copy") + " (CTRL + C)");
            textBox.SetPlainEditableStyle();

            // The close icon uses the same handler as the close button, wired through MouseUp.
            cancelIcon = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-button-close"),
                Size = new Size(12, 12),
                Cursor = Cursors.Pointer
            };
            textBackground.BeginVertical();
            textBackground.Add(textBox, true, true);
            textBackground.EndVertical();

            copyBtm = new RoundedImageButton()
            {
                BackgroundColor = PrilatixColors.AccentColor,
                Text = Prilatix.Language.Translate("prilatix_default_copy"),
                TextColor = PrilatixColors.DefaultBackground,
                Cursor = Cursors.Pointer,
                Height = 25
            };

            cancelBtm = new RoundedImageButton()
            {
                Text = Prilatix.Language.Translate("prilatix_default_close"),
                BackgroundColor = PrilatixColors.ButtonBackground1,
                TextColor = PrilatixColors.DefaultForeground,
                Height = 25,
                Padding = new Padding(4, 2, 8, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer
            };
            // Hidden at creation; only MarkDiscusssionVisible shows it.
            markDiscusssionBtn = new RoundedImageButton(5)
            {
                BoldHighlighted = false,
                ToolTip = Prilatix.Language.Translate("prilatix_req_confirm_unanswered"),
                Text = Prilatix.Language.Translate("prilatix_req_confirm_unanswered"),
                Height = 25,
                Image = Bitmap.FromResource("RenlaVio.Resources.controls.request.png"),
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
                Visible = false
            };

            content.BeginVertical(new Padding(5, 5, 5, 0), new Size(5, 0));
            content.BeginHorizontal();
            content.Add(new Label
            {
                Text = Prilatix.Language.Translate("prilatix_default_copy") + " (CTRL + C)",
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.Text3
            }, true);

            content.Add(cancelIcon);
            content.EndHorizontal();
            content.EndVertical();

            content.BeginVertical(new Padding(5, 0, 5, 5), new Size(5, 5), xscale: true, yscale: true);
            content.Add(textBackground, true, true);
            content.EndVertical();

            content.BeginVertical(new Padding(5, 2, 5, 5), new Size(5, 5));
            content.BeginHorizontal();
            content.AddSpace();
            content.Add(copyBtm);
            content.Add(cancelBtm);
            content.EndHorizontal();
            content.EndVertical();

            filterBy = new LinkButton()
            {
                Text = Prilatix.Language.Translate("filter_by_this_value"),
                TextColor = PrilatixColors.DiscussionBlue
            };
            content.BeginVertical(new Padding(5, 0, 5, 5), null, xscale: true, yscale: false);
            content.Add(markDiscusssionBtn, true, false);
            content.Add(filterBy, true, true);

            content.EndVertical();

            gridPanel.Panel1 = border;
            gridPanel.Panel2 = content;

            Content = gridPanel;
        }

        /// <summary>
        /// Handles Ctrl+C while the text area has focus, the same as OnKeyDown does at popup level.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Keys.C && e.Control)
                Copy();
        }
    }
}
