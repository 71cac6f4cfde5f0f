/*
 * Provides an editor panel for one saved section filter: a toolbar with a title box and save,
 * delete and colour buttons, above a tree of grouped conditions. The tree is built lazily from the
 * record's stored JSON through DeserialieFilter, and is turned back into SerializedFilter form for
 * saving or for a live preview. From that form, _GenerateQueryString builds a parenthesised WHERE
 * fragment and GenerateJoins gathers the join text of every condition. Save writes the JSON,
 * query, joins, title and colours into the SectionFilter record, makes it the section's only
 * selected filter and has the list panel reload. SetTempFilter pushes the same query to the list
 * panel without saving.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RenlaVio
{
    public class FilterPanel : Panel
    {
        #region Private Fields

        private Button _color;

        /// <summary>
        /// Root group of the condition tree. It stays null until FilterElements first builds it
        /// from filterData.serializedFilter.
        /// </summary>
        private MultiCondition _filterElements;

        private StackLayout _layout;

        private Button _remove;

        private Button _save;

        private TextBox _title;

        private StackLayout _toolbar;

        /// <summary>
        /// Dialog opened by the latest click on the colour button; ColorPicker_ColorChanged reads
        /// its colour.
        /// </summary>
        private ColorDialog colorPicker;

        /// <summary>
        /// Persisted record that Save fills in and writes, and that the delete button removes by
        /// id.
        /// </summary>
        private SectionFilter filterData;

        /// <summary>
        /// Stays false until the constructor has finished, so SetTempFilter ignores any calls made
        /// while InitView is building the tree.
        /// </summary>
        private bool inited;

        /// <summary>
        /// Owning list panel whose section, filter list and temporary query this panel updates.
        /// </summary>
        private MainListPanel listPanel;

        private StackLayout parentSearhcBox;

        /// <summary>
        /// JSON of the tree most recently pushed by SetTempFilter.
        /// </summary>
        private string prevFilter;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// A null filterData starts a new, unsaved filter for the list panel's section. Its id is
        /// one more than the highest stored SectionFilter id, so if the largest is 7 the new filter
        /// gets 8.
        /// </summary>
        public FilterPanel(MainListPanel listPanel, StackLayout parent, SectionFilter filterData)
        {
            this.listPanel = listPanel;
            if (filterData == null)
            {
                filterData = new SectionFilter()
                {
                    id = PrilatixRepository.MaxId<SectionFilter>() + 1,
                    section = (int)listPanel.Section
                };
            }
            this.filterData = filterData;
            parentSearhcBox = parent;
            BackgroundColor = ColorHelper.White;
            // InitView reads FilterElements, so the tree is deserialized here, before inited is
            // set.
            InitView();
            this.inited = true;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Built once: deserializes the stored JSON and falls back to an empty root if that throws
        /// or yields null, then colours every group.
        /// </summary>
        public MultiCondition FilterElements
        {
            get
            {
                if (_filterElements == null)
                {
                    try
                    {
                        _filterElements = DeserialieFilter(filterData.serializedFilter);
                    }
                    catch (System.Exception e)
                    {
                        PrilatixLogger.Log("", e, "", false);
                    }

                    // Covers both a logged exception and a null result, so callers always get a
                    // root group.
                    if (_filterElements == null)
                    {
                        _filterElements = new MultiCondition(listPanel, this, true);
                    }

                    SetBackgrounds(_filterElements);
                }
                return _filterElements;
            }
        }

        #endregion Public Properties

        #region Protected Properties

        /// <summary>
        /// Vertical stack that InitView sets as the panel's content and that Refresh fills with the
        /// toolbar and the tree.
        /// </summary>
        protected StackLayout Layout
        {
            get
            {
                if (_layout == null)
                {
                    _layout = new StackLayout()
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        Spacing = 5
                    };
                }
                return _layout;
            }
        }

        protected StackLayout Toolbar
        {
            get
            {
                if (_toolbar == null)
                {
                    // Reading Title, Save, RemoveBtn and ColorBtn here creates all four controls
                    // on first use, in that left-to-right order.
                    _toolbar = new StackLayout()
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        Spacing = 5,
                        Items = { Title, Save, RemoveBtn, ColorBtn }
                    };
                }
                return _toolbar;
            }
        }

        #endregion Protected Properties

        #region Private Properties

        private Button ColorBtn
        {
            get
            {
                if (_color == null)
                {
                    // Dark gray background with white text is kept whenever the stored colour
                    // strings are missing or don't parse.
                    var c = Brushes.DarkGray.Color;
                    var f = Brushes.White.Color;

                    try
                    {
                        c = Color.Parse(filterData.color);
                    }
                    catch
                    {

                    }
                    try
                    {
                        f = Color.Parse(filterData.fontColor);
                    }
                    catch
                    {

                    }

                    // A new dialog and handler are made on every click; the button's colours only
                    // change through ColorChanged.
                    _color = new Button(delegate (object sender, System.EventArgs e)
                    {
                        colorPicker = new ColorDialog();
                        colorPicker.ColorChanged += ColorPicker_ColorChanged;
                        colorPicker.ShowDialog(ParentWindow);
                    })
                    {
                        ToolTip = Language.Translate("prilatix_color"),
                        Text = Language.Translate("prilatix_color"),
                        TextColor = f,
                        MinimumSize = new Size(100, 30),
                        BackgroundColor = c,
                        ImagePosition = ButtonImagePosition.Left,
                        Style = "rounded"
                    };
                }
                return _color;
            }
        }

        private Button RemoveBtn
        {
            get
            {
                if (_remove == null)
                {
                    _remove = new Button(delegate (object sender, System.EventArgs e)
                    {
                        // Deletes the stored record by id, then refreshes the list panel in the
                        // same order Save uses: show the filter area, reload the filter list,
                        // rerun the filtering.
                        PrilatixRepository.DeleteItem<SectionFilter>(filterData.id);
                        listPanel.ShowFilter(true);
                        listPanel.LoadFilters();
                        listPanel.FilterRefresh(true);
                    })
                    {
                        ToolTip = Language.Translate("server_conflict_deleteBtn_lbl"),
                        Text = Language.Translate("server_conflict_deleteBtn_lbl"),
                        TextColor = ColorHelper.White,
                        MinimumSize = new Size(100, 30),
                        BackgroundColor = Brushes.Gray.Color,
                        ImagePosition = ButtonImagePosition.Left,
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa.small.close.png"),
                        Style = "leftImage"
                    };
                }
                return _remove;
            }
        }

        private Button Save
        {
            get
            {
                if (_save == null)
                {
                    _save = new Button(delegate (object sender, System.EventArgs e)
                    {
                        // The filter counts as invalid when the tree holds no single condition at
                        // any depth; see CheckErrorCon.
                        var hasErrorFilter = false;
                        if (FilterElements != null)
                        {
                            hasErrorFilter = CheckErrorCon(FilterElements);
                        }
                        else
                        {
                            hasErrorFilter = true;
                        }

                        // Title and colours are copied into filterData before validation, so they
                        // stay on the in-memory record even when the save is refused.
                        filterData.title = Title.Text;
                        // Colours are stored as hex strings, which ColorBtn parses back with
                        // Color.Parse.
                        filterData.color = ColorBtn.BackgroundColor.ToHex(true);
                        filterData.fontColor = ColorBtn.TextColor.ToHex(true);
                        if (!string.IsNullOrEmpty(filterData.title) && !hasErrorFilter)
                        {
                            var serializedFilter = SerializedFilter(FilterElements);
                            filterData.serializedFilter = JsonConvert.SerializeObject(serializedFilter);
                            filterData.query = GenerateQueryString(serializedFilter);
                            filterData.joins = GenerateJoins(serializedFilter);
                            filterData.selected = true;
                            // Every filter of the section is deselected first, so saving this one
                            // afterwards with selected = true leaves it as the only selected
                            // filter.
                            PrilatixRepository.Execute("UPDATE SectionFilter SET selected = ? WHERE section = ? ", false, (int)listPanel.Section);
                            PrilatixRepository.SaveItem<SectionFilter>(filterData, false, true);
                            listPanel.ShowFilter(true);
                            listPanel.LoadFilters();
                            listPanel.FilterRefresh(true);
                        }
                        else
                        {
                            MessageBox.Show(Language.Translate("prilatix_fill_required_fields_lbl"), MessageBoxType.Information);
                        }
                    })
                    {
                        ToolTip = Language.Translate("save"),
                        Text = Language.Translate("save"),
                        TextColor = ColorHelper.White,
                        MinimumSize = new Size(100, 30),
                        BackgroundColor = ColorHelper.CdeskOrange,
                        ImagePosition = ButtonImagePosition.Left,
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa.small.save.png"),
                        Style = "leftImage",
                        Font = FormHelper.SansProRegular
                    };
                }
                return _save;
            }
        }

        /// <summary>
        /// Prefilled with the stored title; Save requires this text to be non-empty.
        /// </summary>
        private TextBox Title
        {
            get
            {
                if (_title == null)
                {
                    _title = new TextBox
                    {
                        PlaceholderText = Language.Translate("prilatix_filter_title") + "...",
                        BackgroundColor = ColorHelper.White,
                        Text = filterData.title,
                        TextAlignment = TextAlignment.Center,
                        Font = FormHelper.SansProRegular,
                        Width = 200
                    };
                }
                return _title;
            }
        }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Rebuilds a condition tree into res. Leaves become refreshed SingleCondtion controls, and
        /// groups become new MultiCondition controls filled by recursion, so nesting depth and
        /// child order follow the serialized form.
        /// </summary>
        public MultiCondition DeserialieFilter(MultiCondition res, SerializedFilter temp)
        {
            res.LogOperator = temp.LogOperator;
            foreach (SerializedFilter singleTemp in temp.Filters)
            {
                if (!singleTemp.IsGroup)
                {
                    var bm = new SingleCondtion(listPanel, this)
                    {
                        LogOperator = singleTemp.LogOperator,
                        Column = singleTemp.Column,
                        ColumnName = singleTemp.ColumnName,
                        DataQuery = singleTemp.DataQuery,
                        Dataset = singleTemp.Dataset,
                        FilterType = singleTemp.FilterType,
                        DataType = singleTemp.DataType,
                        ObjectValue = singleTemp.ObjectValue,
                        Operand = singleTemp.Operand,
                        Section = singleTemp.Section,
                        Value = singleTemp.Value,
                    };

                    // Each leaf is refreshed after all its properties are set, and each group only
                    // after all its children are added.
                    bm.Refresh();

                    res.List.Add(bm);
                }
                else
                {
                    var bbm = new MultiCondition(listPanel, this);
                    res.List.Add(DeserialieFilter(bbm, singleTemp));
                }
            }

            res.Refresh();

            return res;
        }

        /// <summary>
        /// Empty text or text that doesn't parse as JSON gives an empty, refreshed root group.
        /// Parse errors are swallowed here, not passed up to FilterElements.
        /// </summary>
        public MultiCondition DeserialieFilter(string filterData)
        {
            var res = new MultiCondition(listPanel, this, true);
            if (!string.IsNullOrEmpty(filterData))
            {
                SerializedFilter temp = null;
                try
                {
                    temp = JsonConvert.DeserializeObject<SerializedFilter>(filterData);
                }
                catch { };

                if (temp != null)
                {
                    res = DeserialieFilter(res, temp);
                }
                else
                {
                    res.Refresh();
                }
            }
            else
            {
                res.Refresh();
            }

            return res;
        }

        /// <summary>
        /// Joins the Join text of every leaf, depth-first in tree order; groups add nothing of
        /// their own. A null Join adds an empty string.
        /// </summary>
        public string GenerateJoins(SerializedFilter filter)
        {
            string queryString = "";

            if (!filter.IsGroup)
            {
                queryString = queryString + filter.Join;
            }
            else
            {
                foreach (var item in filter.Filters)
                {
                    queryString = queryString + GenerateJoins(item);
                }
            }
            return queryString;
        }

        /// <summary>
        /// If the fragment holds nothing but spaces and parentheses, an empty string is returned.
        /// For an empty root, " ( )" strips to "" and so becomes "".
        /// </summary>
        public string GenerateQueryString(SerializedFilter filter)
        {
            var query = _GenerateQueryString(filter, true);

            if (string.IsNullOrEmpty(query.Replace(" ", "").Replace("(", "").Replace(")", "")))
            {
                query = "";
            }
            return query;
        }

        /// <summary>
        /// Returns 0 when condition is the root, depth+1 for a direct child of root, and so on down
        /// through nested groups, matching by UUID; -1 when it is not found. With root &gt; group G
        /// &gt; group H, H gives 2.
        /// </summary>
        public int GetDepth(MultiCondition condition, MultiCondition root = null, int depth = 0)
        {
            if (root == null)
            {
                root = FilterElements;
            }

            if (root.UUID == condition.UUID)
            {
                return depth;
            }
            else
            {
                // Children are one level below root, and a nested search continues from this
                // increased depth.
                depth++;
                foreach (var item in root.List)
                {
                    if (item.UUID == condition.UUID)
                    {
                        return depth;
                    }
                    else
                    {
                        if (item is MultiCondition bm)
                        {
                            var depp = GetDepth(condition, bm, depth);
                            if (depp >= 0)
                            {
                                return depp;
                            }
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Clearing first keeps repeated calls from stacking extra copies of the toolbar and tree.
        /// </summary>
        public void Refresh()
        {
            Layout.Items.Clear();
            Layout.Items.Add(Toolbar);
            Layout.Items.Add(FilterElements);
        }

        public void Remove(BaseCondition element)
        {
            // The root group is never detached; removing it only empties its children.
            if (FilterElements.UUID == element.UUID)
            {
                FilterElements.List.Clear();
                FilterElements.Refresh();
            }
            else
            {
                RemoveItem(FilterElements, element);
            }
        }

        /// <summary>
        /// Copies the live tree into serializable form. The root is always a group, sub-groups with
        /// no children are dropped, and each leaf's ExtraJoin is stored as Join.
        /// </summary>
        public SerializedFilter SerializedFilter(MultiCondition group)
        {
            var temp = new SerializedFilter()
            {
                LogOperator = group.LogOperator,
                IsGroup = true,
                Filters = new List<SerializedFilter>()
            };
            foreach (BaseCondition item in group.List)
            {
                // An empty nested group adds nothing here, so it disappears from the saved JSON
                // and from the generated query.
                if (item is MultiCondition bm && bm.List != null && bm.List.Count > 0)
                {
                    temp.Filters.Add(SerializedFilter(bm));
                }

                if (item is SingleCondtion bsm)
                {
                    temp.Filters.Add(new SerializedFilter()
                    {
                        IsGroup = false,
                        LogOperator = bsm.LogOperator,
                        Column = bsm.Column,
                        ColumnName = bsm.ColumnName,
                        DataQuery = bsm.DataQuery,
                        Dataset = bsm.Dataset,
                        Join = bsm.ExtraJoin,
                        FilterType = bsm.FilterType,
                        ObjectValue = bsm.ObjectValue,
                        Operand = bsm.Operand,
                        Section = bsm.Section,
                        Value = bsm.Value,
                    });
                }
            }
            return temp;
        }

        /// <summary>
        /// Depth-first: each group, including root, gets SetBackground; leaves are not touched.
        /// </summary>
        public void SetBackgrounds(MultiCondition res)
        {
            res.SetBackground();
            foreach (BaseCondition item in res.List)
            {
                if (item is MultiCondition bm)
                {
                    SetBackgrounds(bm);
                }
            }
        }

        /// <summary>
        /// Previews the current tree in the list without saving: it serializes the tree, hands the
        /// query and joins to the list panel as its temporary filter, and refreshes the list.
        /// </summary>
        public void SetTempFilter()
        {
            if(!inited)
            {
                return;
            }

            var tempFilter = SerializedFilter(FilterElements);
            var sFilter = JsonConvert.SerializeObject(tempFilter);
            prevFilter = sFilter;
            listPanel.TempFilter = GenerateQueryString(tempFilter);
            listPanel.TempJoins = GenerateJoins(tempFilter);
            listPanel.Refresh(false);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Doubles single quotes so a value stays inside its SQL string literal: O'Brien becomes
        /// O''Brien. A null value stays null, and concatenation then adds nothing.
        /// </summary>
        private static string EscapeValue(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Emits one parenthesised clause per leaf, followed by that leaf's own LogOperator unless
        /// it is the last in its group. Example: leaves name LIKE bo (String, AND) and age &gt; 30
        /// (Number) give " ( (name LIKE '%bo%') AND  ( age&gt;30 )  )".
        /// </summary>
        private string _GenerateQueryString(SerializedFilter filter, bool init = true, bool last = false)
        {
            string queryString = "";

            if (!filter.IsGroup)
            {
                // A leaf with no column or no operator adds no text.
                if (filter.Operand != null && filter.Column != null)
                {
                    // A condition's LogOperator links it to the following sibling, so the last
                    // child of a group adds none.
                    var nextStatment = last ? "" : filter.LogOperator + " ";
                    switch ((FilterType)filter.FilterType)
                    {
                        case FilterType.Date:
                            // Both the column and the value are wrapped in SQL datetime() calls,
                            // so the comparison is made on date-time values.
                            queryString += " (datetime(" + filter.Column + ") " + filter.Operand + " datetime('" + EscapeValue(filter.Value) + "')) " + nextStatment;
                            break;

                        case FilterType.String:
                            string start = "'";
                            string end = "'";
                            // The check ignores case, so any operator containing like wraps the
                            // value in % for a contains match: bo becomes '%bo%'.
                            if (filter.Operand.ToLower().Contains("like"))
                            {
                                start = "'%";
                                end = "%'";
                            }
                            queryString += " (" + filter.Column + " " + filter.Operand + " " + start + EscapeValue(filter.Value) + end + ") " + nextStatment;
                            break;

                        case FilterType.Number:
                            int i;
                            // Whole numbers are inserted without quotes; anything else, such as
                            // 12.5, is quoted and escaped as a string.
                            if (int.TryParse(filter.Value, out i))
                            {
                                queryString += " ( " + filter.Column + filter.Operand + filter.Value + " ) " + nextStatment;
                            }
                            else
                            {
                                queryString += " (" + filter.Column + " " + filter.Operand + " '" + EscapeValue(filter.Value) + "') " + nextStatment;
                            }
                            break;

                        // These three kinds always compare against a quoted, escaped value. A
                        // FilterType not listed in this switch emits nothing.
                        case FilterType.Object:
                        case FilterType.ObjectQuery:
                        case FilterType.Navigation:
                            start = "'";
                            queryString += " (" + filter.Column + " " + filter.Operand + " " + start + EscapeValue(filter.Value) + start + ") " + nextStatment;
                            break;
                    }
                }
            }
            else
            {
                queryString += " (";
                var j = 1;
                foreach (var item in filter.Filters)
                {
                    // Inside a group, init and last are both true only for the final child. A
                    // nested group in that position closes with " )" and no operator, while
                    // earlier nested groups close with their LogOperator.
                    queryString += _GenerateQueryString(item, filter.IsGroup && j == filter.Filters.Count, j == filter.Filters.Count);
                    j++;
                }
                if (!init)
                {
                    queryString += $" ) {filter.LogOperator} ";
                }
                else
                {
                    queryString += " )";
                }
            }

            return queryString;
        }

        private void ColorPicker_ColorChanged(object sender, System.EventArgs e)
        {
            if (colorPicker != null)
            {
                ColorBtn.BackgroundColor = colorPicker.Color;
                ColorBtn.TextColor = ContrastColor(colorPicker.Color);
                // Style here is the panel's own Style. Clearing it and setting it back makes
                // "rounded" be assigned anew.
                Style = "";
                Style = "rounded";
            }
        }

        /// <summary>
        /// Uses the weighted brightness 0.299 R + 0.587 G + 0.114 B of the byte channels, scaled to
        /// the range 0–1. Yellow (255,255,0) gives 0.886, above 0.84, so black text; mid gray
        /// (128,128,128) gives about 0.50, so white text.
        /// </summary>
        private Color ContrastColor(Color color)
        {
            double a = (0.299 * color.Rb + 0.587 * color.Gb + 0.114 * color.Bb) / 255;
            if (a > 0.84)
                return ColorHelper.Black; // bright colors - black font
            else
                return ColorHelper.White; // dark colors - white font
        }

        /// <summary>
        /// Returns false as soon as a SingleCondtion is found at any depth, and true when the tree
        /// holds none, for example an empty root or only empty groups.
        /// </summary>
        private bool CheckErrorCon(MultiCondition condition)
        {
            if (condition != null)
            {
                if (condition.List != null)
                {
                    foreach (var item in condition.List)
                    {
                        if (item is SingleCondtion)
                        {
                            return false;
                        }
                        else
                        {
                            if (item is MultiCondition bm)
                            {
                                // A nested group with no single conditions doesn't end the scan;
                                // the search continues with the following siblings.
                                if (!CheckErrorCon(bm))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Sets the layout as content, then fills it; reading FilterElements during this fill
        /// builds the tree.
        /// </summary>
        private void InitView()
        {
            Content = Layout;
            Refresh();
        }

        /// <summary>
        /// Searches depth-first by UUID and removes only the first match, then refreshes the group
        /// that held it. The immediate return means later indexes never shift during the loop.
        /// </summary>
        private bool RemoveItem(MultiCondition group, BaseCondition item)
        {
            for (int i = group.List.Count - 1; i >= 0; i--)
            {
                var a = group.List[i];
                if (a.UUID == item.UUID)
                {
                    group.List.RemoveAt(i);
                    group.Refresh();
                    return true;
                }
                else
                {
                    if (a is MultiCondition bm)
                    {
                        if (RemoveItem(bm, item))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        #endregion Private Methods
    }
}
