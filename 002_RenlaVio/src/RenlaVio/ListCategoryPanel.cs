/*
 * Builds a collapsible vertical side panel with a title row and chevron icon on top, and titled
 * sections beneath it. Each section shows a VerticalTabBar of selectable rows with optional nested
 * sub-rows. Clicking the chevron switches the panel width between an expanded width that grows
 * with FormHelper.FontSize and a fixed 42-pixel collapsed width. Sections and bars keep their own
 * lists of content, and those lists reach the screen only when Refresh rebuilds the items.
 * Selection in a tab bar is stored in each Row.Selected flag and matched to its label through a
 * GUID assigned to every row.
 */
using System;
using System.Collections.Generic;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class ListCategoryPanel : StackLayout
    {
        public Eto.Forms.Control CustomView { get; set; }

        public int collapseWidth = 42;
        /// <summary>
        /// The expanded width is 202 plus ten pixels per font-size unit. For example, a FontSize of
        /// 12 gives 202 + 120 = 322.
        /// </summary>
        public int expandWidth = DefWidh + 10*(int)FormHelper.FontSize;
        private const int DefWidh = 202;
        private Eto.Drawing.Image collapseIcon = Eto.Drawing.Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.chevron-sign-to-left.png");
        private int defaultWidth = DefWidh;
        private Eto.Drawing.Image expandIcon = Eto.Drawing.Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.chevron-sign-to-right.png");
        private ImageView _icon;
        private StackLayout _iconLayout;
        private bool isExpanded = true;
        private string panelTitle = Language.Translate("prilatix_request_filter_lbl");
        private List<Section> sections = new List<Section>();
        private Label _title;

        public ListCategoryPanel()
        {
            // When FontSize is zero or negative, the width from the field initializer is kept.
            if (FormHelper.FontSize > 0)
            {
                expandWidth = DefWidh + 10 * (int)FormHelper.FontSize;
            }
            // Reading IconLayout here also creates Title and Icon, so the PanelTitle and
            // DefaultWidth setters can use Title later without a null check.
            Items.Add(IconLayout);
            Orientation = Eto.Forms.Orientation.Vertical;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            Padding = new Padding(10);
            Spacing = 10;
            BackgroundColor = ColorHelper.White;
            // The panel starts expanded, so its width is set to expandWidth.
            SetWidth();
        }
        public int DefaultWidth
        {
            get => defaultWidth;
            // Only expandWidth and the title width change here. The panel width itself updates on
            // the next SetWidth call or chevron click. For example, a value of 250 with FontSize
            // 12 gives an expandWidth of 370 and a title width of 368.
            set
            {
                defaultWidth = value;
                expandWidth = value + (10 * (int)FormHelper.FontSize);

                Title.Width = expandWidth - 2;
            }
        }

        public string PanelTitle
        {
            get => panelTitle;
            set
            {
                panelTitle = value;
                Title.Text = value;
            }
        }

        protected StackLayout IconLayout
        {
            get
            {
                // The title row is built once and reused. Refresh adds this same instance back as
                // the first item each time.
                return _iconLayout ??
                    (_iconLayout = new StackLayout()
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        BackgroundColor = ColorHelper.White,
                        Items =
                        {
                            new StackLayoutItem() {Control = Title, Expand = true},
                            Icon
                        }

                });
            }
        }

        private ImageView Icon
        {
            get
            {
                if (_icon == null)
                {
                    _icon = new ImageView()
                    {
                        Image = isExpanded ? collapseIcon : expandIcon,
                        Width = 22,
                        Height = 22

                    };
                    // Each click flips isExpanded, swaps the chevron image and resizes the whole
                    // panel to the matching width.
                    _icon.MouseUp += (s, e) =>
                    {
                        isExpanded = !isExpanded;

                        Icon.Image = isExpanded ? collapseIcon : expandIcon;
                        Width = isExpanded ? expandWidth : collapseWidth;
                        
                    };
                }
                return _icon;
            }
        }

        private Label Title
        {
            get
            {
                // The label takes the PanelTitle in effect when it is first created. Later titles
                // reach it through the PanelTitle setter.
                if (_title == null)
                {
                    _title = new Label()
                    {
                        Text = PanelTitle,
                        Font = FormHelper.SectionTitleFont,
                        TextColor = ColorHelper.Black
                    };
                }
                return _title;
            }
        }

        /// <summary>
        /// A section added this way is shown at once and also kept for later Refresh calls. Its own
        /// content appears only after Section.Refresh is called.
        /// </summary>
        public void AddSection(Section section)
        {
            sections.Add(section);
            Items.Add(new StackLayoutItem() { Control = section, Expand = section.Expand, VerticalAlignment = VerticalAlignment.Stretch,  HorizontalAlignment = HorizontalAlignment.Stretch});
        }

        /// <summary>
        /// The panel is rebuilt from scratch: the title row first, then either CustomView alone,
        /// which replaces every section, or each stored section in the order it was added.
        /// </summary>
        public void Refresh()
        {
            this.Items.Clear();
            this.Items.Add(IconLayout);
            if (CustomView != null)
            {
                Items.Add(new StackLayoutItem() { Control = CustomView, Expand = true });
            }
            else
            {                
                foreach (var section in sections)
                {
                    this.Items.Add(new StackLayoutItem() { Control = section, Expand = section.Expand, VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch});
                }
            }
        }

        public void SetWidth()
        {
            Width = isExpanded ? expandWidth : collapseWidth;
        }

        /// <summary>
        /// A section keeps its title, one lazily created tab bar and a list of extra controls. It
        /// shows them only when Refresh runs, in that order.
        /// </summary>
        public class Section : StackLayout
        {
            public bool Expand { get; set; }
            
            public VerticalTabBar VerticalBar
            {
                get
                {
                    if (_verticalTabBar == null)
                    {
                        _verticalTabBar = new VerticalTabBar();
                    }
                    return _verticalTabBar;
                }
            }
            private Label Title
            {
                get
                {
                    if (_title == null)
                    {
                        _title = new Label()
                        {
                            Text = title,
                            Font = FormHelper.CellHeaderFont,
                            TextColor = ColorHelper.Black,
                        };
                    }
                    return _title;
                }
            }
            private string title;
            private string icon;

            Label _title;
            VerticalTabBar _verticalTabBar;
            List<Eto.Forms.Control> controls = new List<Eto.Forms.Control>();

            public Section(string title, string icon = "")
            {
                this.title = title;
                this.icon = icon;
                Padding = new Padding(0, 10, 0, 10);
                Spacing = 10;
                Orientation = Orientation.Vertical;
                HorizontalContentAlignment = HorizontalAlignment.Stretch;
                VerticalContentAlignment = VerticalAlignment.Stretch;
            }

            /// <summary>
            /// The control is only recorded here, and it appears after the next Refresh.
            /// </summary>
            public void AddControl(Control control)
            {
                controls.Add(control);
            }

            public void AddTabItem(VerticalTabBar.Row c)
            {
                VerticalBar.AddItem(c);
            }

            public int GetSelectedId()
            {
                return VerticalBar.GetSelectedId();
            }

            /// <summary>
            /// Refresh rebuilds the tab bar too, which reapplies its selection and falls back to
            /// the first row when none is selected.
            /// </summary>
            public void Refresh()
            {
                Items.Clear();
                Items.Add(Title);
                VerticalBar.Refresh();
                Items.Add(VerticalBar);
                foreach (var control in controls)
                {
                    Items.Add(new StackLayoutItem() { Control = control, VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch });
                }
            }

            /// <summary>
            /// The row is highlighted and marked selected. Its Action runs only when invokeAction
            /// is true, so callers can restore a selection without triggering navigation.
            /// </summary>
            public void SelectItem(VerticalTabBar.Row item, bool invokeAction = true)
            {
                VerticalBar.SelectItem(item);
                if (invokeAction)
                {                    
                    item.Action?.Invoke();
                }
                
            }
            public class VerticalTabBar : StackLayout
            {
                /// <summary>
                /// A row can carry one level of SubItems, and these are drawn indented under it.
                /// The GUID created in the constructor becomes the ID of the row's label and is how
                /// SetLabelSelected finds that label.
                /// </summary>
                public class Row
                {
                    public Action Action { get; set; }
                    public string GUID { get; private set; }
                    public string Icon { get; set; }
                    public object Id { get; set; }
                    public bool Selected { get; set; }
                    public List<Row> SubItems { get; set; }
                    public string Title { get; set; }
                    public Row()
                    {
                        GUID = Guid.NewGuid().ToString();
                    }
                }

                public List<Row> controls = new List<Row>();

                public VerticalTabBar()
                {
                    Orientation = Eto.Forms.Orientation.Vertical;
                    HorizontalContentAlignment = HorizontalAlignment.Stretch;
                }

                public void AddItem(Row c)
                {
                    controls.Add(c);
                }

                /// <summary>
                /// Clear empties both the displayed layouts and the stored rows, unlike Refresh,
                /// which keeps the rows.
                /// </summary>
                public void Clear()
                {
                    Items.Clear();
                    controls.Clear();
                }

                /// <summary>
                /// A selected top-level row returns its index. A selected sub-row returns its
                /// parent's index times ten plus its 1-based position. For example, parent index 2
                /// with the second sub-row selected gives 2*10 + 2 = 22. When nothing is selected
                /// the result is 0, the same as when the first row is selected.
                /// </summary>
                public int GetSelectedId()
                {
                    int index = 0;
                    foreach (var c in controls)
                    {
                        if (c.Selected)
                        {
                            return index;
                        }
                        if (c.SubItems != null)
                        {
                            int indexUp = index * 10;
                            foreach (var sub in c.SubItems)
                            {
                                indexUp++;
                                if (sub.Selected)
                                {
                                    return indexUp;
                                }
                            }
                        }
                        index++;
                    }
                    return 0;
                }

                /// <summary>
                /// The search is depth-first in display order, and the first selected row found is
                /// returned. Null means no row is flagged.
                /// </summary>
                public Row GetSelectedRow()
                {
                    foreach (var c in controls)
                    {
                        if (c.Selected)
                        {
                            return c;
                        }
                        if (c.SubItems != null)
                        {
                            foreach (var sub in c.SubItems)
                            {
                                if (sub.Selected)
                                {
                                    return sub;
                                }
                            }
                        }
                    }
                    return null;
                }
                /// <summary>
                /// Each top-level row gets its own DynamicLayout holding it and its sub-rows, which
                /// are indented 30 pixels. After the rebuild, the existing selection is reapplied,
                /// or the first row is selected when none is flagged, without running any Action.
                /// </summary>
                public void Refresh()
                {
                    Items.Clear();

                    foreach (var c in this.controls)
                    {
                        DynamicLayout layout = new DynamicLayout() { Padding = new Padding(0, 5, 0, 5), Spacing = new Size(10, 1) };

                        AddRowInternal(layout, c);
                        if (c.SubItems != null)
                        {
                            foreach (var item in c.SubItems)
                            {
                                AddRowInternal(layout, item, new Padding(30, 0, 0, 0));
                            }
                        }
                        Items.Add(new StackLayoutItem() { Control = layout, HorizontalAlignment = HorizontalAlignment.Stretch });
                    }
                    if (controls != null && controls.Count > 0)
                    {
                        Row selected = GetSelectedRow();
                        if (selected == null)
                        {
                            selected = controls[0];
                        }
                        SelectItem(selected);
                    }

                }

                /// <summary>
                /// Every layout is walked, so the matching label is highlighted and every other
                /// label is reset. Because this also clears Selected on the other rows, at most one
                /// row stays selected.
                /// </summary>
                public void SelectItem(Row c)
                {
                    foreach (StackLayoutItem item in Items)
                    {
                        SetLabelSelected(item, c.GUID);
                    }
                }
                /// <summary>
                /// Only rows whose Id is a boxed int can match. The first match in display order is
                /// selected, its Action is not run, and an unknown key changes nothing.
                /// </summary>
                public void SelectItemByKey(int key) {
                    foreach (var c in controls)
                    {
                        if (c.Id is int c_key)
                        {
                            if (c_key == key)
                            {
                                SelectItem(c);
                                return;
                            }
                        }
                        if (c.SubItems != null)
                        {
                            foreach (var sub in c.SubItems)
                            {
                                if (sub.Id is int sub_key)
                                {
                                    if (sub_key == key)
                                    {
                                        SelectItem(sub);
                                        return;
                                    }
                                }
                            }
                        }
                    }


                }

                /// <summary>
                /// The icon string is loaded as an embedded resource when it is not empty. The
                /// rounded Panel wrapping the label carries the Row in its Tag. A click on that
                /// panel selects the row and then runs its Action.
                /// </summary>
                private void AddRowInternal(DynamicLayout layout, Row item, Padding? padding = null)
                {
                    layout.BeginVertical(padding);

                    layout.BeginHorizontal();
                    if (!string.IsNullOrEmpty(item.Icon))
                    {
                        ImageView icon = new ImageView() { Image = Eto.Drawing.Bitmap.FromResource(item.Icon), Height = 24, Width = 24 };
                        layout.Add(icon, false, false);
                    }

                    Label text = new Label() { Text = item.Title, Font = FormHelper.SansProRegular, TextColor = ColorHelper.CdeskDark, VerticalAlignment = VerticalAlignment.Center, ID = item.GUID };
                        
                    Panel panel = new Panel() { Padding = new Padding(5, 3, 5, 2), Content = text, Style = "rounded", Tag = item };


                    panel.MouseUp += (s, e) =>
                    {
                        SelectItem(item);
                        item.Action?.Invoke();
                    };

                    layout.Add(panel, true, true);
                    layout.EndHorizontal();

                    layout.EndVertical();
                }
                /// <summary>
                /// Children returns the controls nested anywhere in the layout, so labels inside
                /// their panels are found. The label's Parent is the rounded panel, which takes the
                /// background colour and holds the Row whose Selected flag is updated.
                /// </summary>
                private void SetLabelSelected(StackLayoutItem stackLayoutItem, string id)
                {
                    if (stackLayoutItem.Control != null)
                    {
                        DynamicLayout layout = stackLayoutItem.Control as DynamicLayout;
                        if (layout != null)
                        {
                            foreach (var control in layout.Children)
                            {
                                Label text = control as Label;
                                if (text != null)
                                {
                                    if (text.ID == id)
                                    {
                                        text.Parent.BackgroundColor = ColorHelper.CdeskOrange;
                                        text.TextColor = ColorHelper.White;
                                        Row row = text.Parent?.Tag as Row;
                                        if( row != null)
                                        {
                                            row.Selected = true;
                                        }
                                    }
                                    else
                                    {

                                        text.Parent.BackgroundColor = ColorHelper.White;
                                        text.TextColor = ColorHelper.CdeskDark;
                                        Row row = text.Parent?.Tag as Row;
                                        if (row != null)
                                        {
                                            row.Selected = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
