/*
 * Implements an abstract token-picker control. Chosen InovaObject items appear as removable token
 * panels in ControlLayout, and a drop-down lets the user pick more: it holds a search box, a
 * CdeskListBox of results and, for ApiSelectQuery, a paging row. Typing in the search box calls
 * the subclass's PerformSearch, and choosing a list entry matches its key against VisibleItems,
 * calls AddToken and closes the drop-down. AddToken and the token close icons keep SelectedItems
 * and the shown tokens in step and raise ValueChanged, while CheckPlaceholder brings back the hint
 * label when nothing is selected. A platform handler reached through IApiSelectHandler shows,
 * hides and disposes the drop-down, and a zero-size FocusLbl text box holds keyboard focus while
 * it is closed.
 */
namespace RenlaVio
{
    using Prilatix;
    using Eto.Drawing;
    using Eto.Forms;
    using ValroRo;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Task = System.Threading.Tasks.Task;

    /// <summary>
    /// Eto builds the platform-specific IApiSelectHandler named in this attribute for each
    /// instance, and the Handler property casts to it. Subclasses supply the data side through the
    /// abstract search, paging and item-filling methods at the end.
    /// </summary>
    [global::Eto.Handler(typeof(ApiSelectBase.IApiSelectHandler))]
    public abstract class ApiSelectBase : Eto.Forms.Control
    {
        private CdeskListBox _cdeskListBox;
        private StackLayout _controlLayout;
        private Button _createButton;
        private DynamicLayout _dropDownLayout;
        private TextBox _focusLbl;
        private Label _pagingLbl;
        private Label _placeholder;
        private TextBox _searchBox;
        private StackLayout _searchLayout;
        private bool _supportNewRecords;
        private StackLayout _tablePagingLayout;
        private bool inited;
        private bool useWrapLayout;

        /// <summary>
        /// Called with the current search text when the create button is clicked, or when Enter is
        /// pressed in the search box while SupportNewRecords is on. A non-null result is added as a
        /// token and the drop-down is closed; null leaves everything unchanged.
        /// </summary>
        public Func<string, InovaObject> AddNewRecord { get; set; }
        /// <summary>
        /// Called with the search text on Enter key-up, but only while SupportNewRecords is true,
        /// because only then is AutoCompleteTextView_KeyUp attached. A non-null result is added as
        /// a token and the drop-down stays open.
        /// </summary>
        public Func<string, InovaObject> NewRecordAction { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool AllowMultipleTokens { get; set; }

        public CdeskListBox CdeskListBox
        {
            get
            {
                // Built on first access, and each handler is wired only then, so reading the
                // property again never adds duplicate subscriptions.
                if (_cdeskListBox == null)
                {
                    _cdeskListBox = new CdeskListBox() { BackgroundColor = ColorHelper.White };
                    
                    _cdeskListBox.SelectedIndexChanged += (sender, e) =>
                    {
                        // Clearing the selection also raises this event, for example from
                        // CheckPlaceholder, and an empty key must not add a token.
                        if (string.IsNullOrEmpty(_cdeskListBox.SelectedKey))
                        {
                            return;
                        }
                        if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
                        {
                            FocusLbl.Focus();
                        }
                        // The selected key is the string form of an item id, so the matching
                        // VisibleItems entry is found by comparing id.ToString(). Items whose id
                        // cannot be turned into a string, such as a null id, are skipped through
                        // the catch. The first match becomes a token.
                        foreach (var t in VisibleItems)
                        {
                            string myID = "error";
                            try
                            {
                                myID = t.id.ToString();
                            }
                            catch
                            {

                            }
                            if (myID == "error")
                            {
                                continue;
                            }
                            if (myID == _cdeskListBox.SelectedKey)
                            {
                                // AddToken then hides the drop-down and returns, so later items
                                // with the same id are never looked at.
                                AddToken(t);
                                HideDropDown();
                                return;
                            }
                        }
                    };
                    _cdeskListBox.SelectedKeyChanged += (sender, e) => { };

                    _cdeskListBox.KeyDown += _cdeskListBox_KeyDown;                    
                }
                return _cdeskListBox;
            }
        }

        public Control CellLayout { get; set; }

        /// <summary>
        /// Setting a style stores it on the list box and also calls ChangeCellStyle with true, so
        /// the new style is applied to the list at once.
        /// </summary>
        public CellStyle CellStyle
        {
            get
            {
                return CdeskListBox.CellStyle;
            }
            set
            {
                CdeskListBox.CellStyle = value;
                CdeskListBox.ChangeCellStyle(value, true);
            }
        }

        public StackLayout ControlLayout
        {
            get
            {
                // The layout is created only while CellLayout is null. If CellLayout is set before
                // the first read, this returns null, which is why AddToken, AddItem and RemoveItem
                // check for null.
                if (_controlLayout == null && CellLayout == null)
                {
                    // useWrapLayout comes from the constructor, so the layout kind is fixed at the
                    // first read. A WrapPanel is still handled as a StackLayout by the type checks
                    // in AddItem and RemoveItem.
                    if (useWrapLayout)
                    {
                        _controlLayout = new WrapPanel() { BackgroundColor = Brushes.Transparent.Color };

                        ((WrapPanel)_controlLayout).Layout.Spacing = 0;
                    }
                    else
                    {
                        _controlLayout = new StackLayout()
                        {
                            Orientation = Orientation.Vertical,
                            Spacing = 10,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            BackgroundColor = Brushes.Transparent.Color
                        };
                    }
                    // Clicking anywhere on the token area opens the drop-down. ShowDropDown does
                    // nothing while the control is disabled.
                    _controlLayout.MouseUp += (sender, e) =>
                    {
                        ShowDropDown();
                    };
                    _controlLayout.AttachNative();
                }
                return _controlLayout;
            }
        }

        public Button CreateButton
        {
            get
            {
                if (_createButton == null)
                {
                    // The click passes the search box text to AddNewRecord. A returned item
                    // becomes a token and closes the drop-down, just like pressing Enter in the
                    // search box.
                    _createButton = new Button(
                          (s, e) =>
                          {
                              if (AddNewRecord != null)
                              {
                                  var item = AddNewRecord.Invoke(SearchBox.Text);

                                  if (item != null)
                                  {
                                      AddToken(item);
                                      HideDropDown();
                                  }
                              }
                          })
                    {
                        Text = Language.Translate("cdesk_create_record")
                    };
                    _createButton.BackgroundColor = ColorHelper.CdeskDark;
                    _createButton.Style = "rounded";
                    _createButton.TextColor = ColorHelper.White;
                }
                return _createButton;
            }
        }

        public EventHandler DropDownHidden { get; set; }

        public DynamicLayout DropDownLayout
        {
            get
            {
                if (_dropDownLayout == null)
                {
                    // The drop-down stacks the search row and the list vertically, and only the
                    // list expands vertically. The platform handler receives this layout through
                    // IApiSelectHandler.DropDownLayout.
                    _dropDownLayout = new DynamicLayout();

                    _dropDownLayout.BeginVertical();
                    _dropDownLayout.Add(SearchLayout, true, false);
                    _dropDownLayout.Add(CdeskListBox, true, true);

                    // The paging row with Prev and Next buttons is added only for ApiSelectQuery
                    // instances, because only that subclass pages its results.
                    if(this is ApiSelectQuery)
                    {
                        _dropDownLayout.Add(TablePagingLayout, true, false);
                    }

                    _dropDownLayout.AttachNative();
                }
                return _dropDownLayout;
            }
        }

        public EventHandler DropDownOpenend { get; set; }
        public EventHandler DropDownOpening { get; set; }

        public TextBox FocusLbl
        {
            get
            {
                if (_focusLbl == null)
                {
                    // This zero-size text box is a focus target for the closed control:
                    // HideDropDown and list selection move focus here, and focus changes colour
                    // the token area. On Mac it gets a height of 1 and a transparent background
                    // instead of 0 by 0.
                    _focusLbl = new TextBox()
                    {
                        Size = new Size(0, 0),
                        ShowBorder = false,
                    };
                    
                    if(PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac) {
                        _focusLbl.Size = new Size(0, 1);
                        _focusLbl.BackgroundColor = Brushes.Transparent.Color;
                    }
                    _focusLbl.GotFocus += (s, e) =>
                    {
                        // These handlers write to _controlLayout directly, so they rely on
                        // ControlLayout having been built before the box gets or loses focus.
                        _controlLayout.BackgroundColor = ColorHelper.PrilatixCyan;
                    };

                    _focusLbl.LostFocus += (s, e) =>
                    {
                        _controlLayout.BackgroundColor = Brushes.Transparent.Color;
                    };

                    // Enter opens the drop-down. Every key except Tab is marked handled, so typing
                    // never puts text into this hidden box while Tab still moves focus on.
                    _focusLbl.KeyDown += (sender, e) =>
                    {
                        if (e.Key == Keys.Enter)
                        {
                            ShowDropDown();
                        }

                        if(e.Key != Keys.Tab)
                        {
                            e.Handled = true;
                        }
                    };
                }
                return _focusLbl;
            }
        }

        /// <summary>
        /// Hides the base Handler with the typed interface. The cast holds because of the
        /// Eto.Handler attribute on the class.
        /// </summary>
        public new IApiSelectHandler Handler { get { return (IApiSelectHandler)base.Handler; } }

        public bool HasPositiveButton { get; set; }

        /// <summary>
        /// Only the platform handler knows whether its popup is showing, so the control keeps no
        /// flag of its own.
        /// </summary>
        public bool IsDropDownOpen
        {
            get
            {
                return Handler.IsDropDownOpen;
            }
        }

        public EventHandler ItemRemoved { get; set; }

        public int MaxWidth { get; set; }

        public bool RemoveTokenDisabled { get; set; }

        /// <summary>
        /// The placeholder text is chosen from SupportNewRecords when the box is first built and is
        /// not updated afterwards.
        /// </summary>
        public TextBox SearchBox
        {
            get
            {
                if (_searchBox == null)
                {
                    _searchBox = new TextBox()
                    {
                        PlaceholderText = SupportNewRecords ? Language.Translate("cdesk_default_type_here") : Language.Translate("cdesk_type_to_search_lbl"),
                        TextColor = ColorHelper.CdeskDark,
                        BackgroundColor = ColorHelper.WelvaVik_TabBackgorund,
                        ShowBorder = false
                    };
                    // Every text change, including the reset to an empty string in ShowDropDown,
                    // runs the subclass search straight away.
                    _searchBox.TextChanged += (sender, e) =>
                    {
                        PerformSearch(_searchBox.Text);
                    };
                    // _searchBox_KeyUp is attached to KeyDown here, so Tab, Down, Escape and Enter
                    // are handled as the key goes down, before any KeyUp handler runs.
                    _searchBox.KeyDown += _searchBox_KeyUp;
                }
                return _searchBox;
            }
        }

        /// <summary>
        /// Must be assigned before AddToken or CheckPlaceholder runs, because both read it without
        /// a null check. In single-token mode AddToken replaces the list with a new instance.
        /// </summary>
        public List<InovaObject> SelectedItems { get; set; }

        /// <summary>
        /// The field is set before SearchBox is read, so if this setter builds the search box
        /// first, its placeholder already reflects the new value. Turning the flag on attaches the
        /// Enter key-up handler for NewRecordAction, and turning it off detaches it.
        /// </summary>
        public bool SupportNewRecords
        {
            get
            {
                return _supportNewRecords;
            }
            set
            {
                _supportNewRecords = value;

                if (value)
                {
                    try
                    {
                        SearchBox.KeyUp += AutoCompleteTextView_KeyUp;
                    }
                    catch
                    {

                    }
                }
                else
                {
                    try
                    {
                        SearchBox.KeyUp -= AutoCompleteTextView_KeyUp;
                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// The title is the hint label shown while no item is selected. Once that label has been
        /// disposed, reads return an empty string and writes are ignored.
        /// </summary>
        public string Title
        {
            get
            {
                if(Placeholder.IsDisposed == false)
                {
                    return Placeholder.Text;
                }
                return "";
            }
            set
            {
                if (Placeholder.IsDisposed == false)
                {
                    Placeholder.Text = value;
                }
            }
        }

        public EventHandler ValueChanged { get; set; }
        /// <summary>
        /// Only subclasses assign this, with the protected setter. List selection looks up the
        /// chosen entry here by id, so it should hold the items currently shown in CdeskListBox.
        /// </summary>
        public List<InovaObject> VisibleItems { get; protected set; }

        /// <summary>
        /// Starts empty; subclasses can write the page text here, and it is shown between the
        /// spacer and the arrow buttons of the paging row.
        /// </summary>
        protected Label PagingLbl
        {
            get
            {
                if (_pagingLbl == null)
                {
                    _pagingLbl = new Label()
                    {
                        Text = "",
                        TextAlignment = TextAlignment.Center,
                        TextColor = ColorHelper.CdeskDark
                    };
                }
                return _pagingLbl;
            }
        }

        private Label Placeholder
        {
            get
            {
                if (_placeholder == null)
                {
                    // Its fixed ID "placeholder" lets CheckPlaceholder take it out again through
                    // RemoveItem, since AddItem gives its wrapper panel the same ID.
                    _placeholder = new Label()
                    {
                        ID = "placeholder",
                        TextColor = ColorHelper.WelvaVik_HintColor,
                        BackgroundColor = Brushes.Transparent.Color,
                        TextAlignment = TextAlignment.Left,
                        Style = "plain",
                        Font = FormHelper.PoppinsRegular
                    };
                }
                return _placeholder;
            }
        }

        private StackLayout SearchLayout
        {
            get
            {
                if (_searchLayout == null)
                {
                    _searchLayout = new StackLayout()
                    {
                        Orientation = Orientation.Horizontal,
                        BackgroundColor = ColorHelper.WelvaVik_TabBackgorund,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Padding = new Padding(10, 0),
                        Spacing = 10,
                        Tag = 10,                        
                        Height = 30
                    };
                    _searchLayout.Items.Add(new ImageView() { Image = Bitmap.FromResource($"RenlaVio.Resources.fa_black.small.search.png") });
                    _searchLayout.Items.Add(new StackLayoutItem() { Control = SearchBox, Expand = true });
                    _searchLayout.Style = "rounded";

                    // The create button is added only if SupportNewRecords is already true when
                    // this row is first built. Turning the flag on later shows no button.
                    if (SupportNewRecords)
                    {
                        _searchLayout.Items.Add(CreateButton);

                    }
                }
                return _searchLayout;
            }
        }

        private StackLayout TablePagingLayout
        {
            get
            {
                if (_tablePagingLayout == null)
                {
                    _tablePagingLayout = new StackLayout()
                    {
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        BackgroundColor = ColorHelper.White,
                        Orientation = Orientation.Horizontal,
                        Spacing = 2,
                        Padding = new Padding(1, 2)
                    };
                    // The empty expanding item pushes the page label and the two arrow buttons to
                    // the right.
                    _tablePagingLayout.Items.Add(new StackLayoutItem() { Expand = true });
                    _tablePagingLayout.Items.Add(PagingLbl);

                    _tablePagingLayout.Items.Add(new Button((sender, e) =>
                    {

                        // Each arrow runs the subclass Prev or Next through
                        // Application.Instance.Invoke, which runs on the UI thread.
                        Application.Instance.Invoke(() =>
                        {
                            Prev();
                        });
                    })
                    {
                        Style = "overlay",
                        Image = Bitmap.FromResource($"RenlaVio.Resources.fa_black.small.chevron-sign-to-left.png"),
                        Width = 16,
                        ImagePosition = ButtonImagePosition.Overlay
                    });
                    _tablePagingLayout.Items.Add(new Button((sender, e) =>
                    {
                        
                        Application.Instance.Invoke(() =>
                        {
                            Next();
                        });
                        
                    })
                    {
                        Style = "overlay",
                        Image = Bitmap.FromResource($"RenlaVio.Resources.fa_black.small.chevron-sign-to-right.png"),
                        Width = 16,
                        ImagePosition = ButtonImagePosition.Overlay
                    });
                }
                return _tablePagingLayout;
            }
        }

        protected Color valueBackground
        {
            get
            {
                var clr = ColorHelper.ValueBackground;
                Application.Instance.Invoke(() =>
                {
                    clr = Brushes.Transparent.Color;
                });
                return clr;
            }
        }

        protected Color headerBackgroud = ColorHelper.HeaderBackgroud;
        protected Color titleColor = ColorHelper.DetailTitleColor;
        protected Color valueColor = ColorHelper.DetailValueColor;

        /// <summary>
        /// The wrap layout choice has to be made here, because ControlLayout reads the flag once,
        /// when it first builds the layout.
        /// </summary>
        public ApiSelectBase(bool useWrapLayout = false)
        {
            this.useWrapLayout = useWrapLayout;            
        }

        /// <summary>
        /// With doNotValidate true, SelectedItems is left alone and neither ValueChanged nor
        /// CheckPlaceholder runs. Only the token is drawn, which suits items that are already in
        /// SelectedItems.
        /// </summary>
        public void AddToken(InovaObject item, bool doNotValidate = false)
        {
            if (!doNotValidate)
            {
                if (AllowDuplicates == false)
                {
                    // A duplicate is found with List.Contains, so it depends on how InovaObject
                    // compares for equality. A duplicate returns before anything is drawn or
                    // raised.
                    if (SelectedItems.Contains(item))
                    {
                        return;
                    }
                }

                // In single-token mode the list is replaced and every panel in the token area is
                // cleared, the placeholder panel included, so the new item is the only token left.
                if (AllowMultipleTokens == false)
                {
                    SelectedItems = new List<InovaObject>();

                    if (ControlLayout != null)
                        ControlLayout.Items.Clear();
                }

                SelectedItems.Add(item);
            }

            // The subclass may complete the item here. This runs before id and value are read for
            // the label and the panel IDs.
            FillQueryUserProperties(item);

            // A null id falls back to the value. For example, id null and value "Alice" give a
            // label ID of "Alice" and a token panel ID of "AliceAlice", the string RemoveItem
            // later searches for.
            if (item.id == null)
            {
                item.id = item.value;
            }

            var label = new Label()
            {
                Text = item.value,
                TextColor = valueColor,
                BackgroundColor = Brushes.Transparent.Color,
                TextAlignment = TextAlignment.Left,
                ID = item.id.ToString(),
                Style = "plain",
                Font = FormHelper.PoppinsRegular
            };
            PrilatixApplication.PrilatixInstance.GetWidth(label);

            ImageView image = null;
            Panel panel = null;
            var stackLayout = new StackLayout()
            {
                ID = item.id?.ToString() + item.value,
                Orientation = Orientation.Horizontal,
                BackgroundColor = Brushes.Transparent.Color,
                VerticalContentAlignment = VerticalAlignment.Center,
                Style = "rounded"
            };


            // A locked item has a true "locked" entry in a Dictionary<object, object> held in
            // customFields. It is drawn dark with no close icon. Any other case goes to the catch
            // branch: the entry is false, the key is missing, customFields is null or not such a
            // dictionary, or the cast fails. The explicit throw sends the false case there too.
            try
            {
                if((bool)((Dictionary<object, object>)item.customFields)["locked"])
                {
                    label.TextColor = ColorHelper.HeaderBackgroud;
                    label.BackgroundColor = ColorHelper.CdeskDark;
                    stackLayout.BackgroundColor = ColorHelper.CdeskDark;
                    stackLayout.Items.Add(label);
                } else
                {
                    throw new Exception("");
                }
            }catch
            {
                // A close icon is created only for a non-empty value and only while
                // RemoveTokenDisabled is false. Otherwise the token has no way to be removed.
                if (string.IsNullOrEmpty(item.value) == false && RemoveTokenDisabled == false)
                {
                    image = new ImageView()
                    {
                        Image = Bitmap.FromResource($"RenlaVio.Resources.fa_black.small.close.png"),
                        BackgroundColor = ColorHelper.HeaderBackgroud,
                        Width = 16,
                        Height = 16
                    };
                }

                stackLayout.Items.Add(label);

                if (image != null)
                {
                    panel = new Panel()
                    {
                        Content = image,
                        Width = 16,
                        Height=16
                    };

                    // Removing a token is ignored while the control is disabled or when the item
                    // is locked at click time. Otherwise it takes the item out of SelectedItems
                    // and the token panel out of the layout, raises ValueChanged and then
                    // ItemRemoved, and brings back the placeholder if the list is now empty.
                    panel.MouseUp += (sender, e) =>
                    {
                        if (Enabled == false)
                            return;

                        if (item.customFields != null)
                        {
                            try
                            {
                                if ((bool)((Dictionary<object, object>)item.customFields)["locked"])
                                {
                                    return;
                                }
                            }
                            catch
                            {
                            }
                        }
                        SelectedItems.Remove(item);
                        RemoveItem(stackLayout.ID);
                        ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(item));
                        ItemRemoved?.Invoke(this, new Prilatix.EventArgs.Object(item));
                        CheckPlaceholder();
                    };

                    stackLayout.Items.Add(panel);
                    // The icon stays hidden until the pointer enters the token. The enter and
                    // leave handlers below toggle it only while the control is enabled.
                    image.Visible = false;
                }

                stackLayout.MouseEnter += (sender, e) =>
                {
                    if (image != null && Enabled == true)
                    {
                        image.Visible = true;
                    }
                };

                stackLayout.MouseLeave += (sender, e) =>
                {
                    if (image != null && Enabled == true)
                    {
                        image.Visible = false;
                    }
                };
            }
            // Locked and unlocked tokens alike end up wrapped in a Panel with the same ID as
            // stackLayout and added to the token area.
            AddItem(stackLayout);

            if (doNotValidate == false)
            {
                ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(item));
                CheckPlaceholder();
            }
        }

        public void DisposeDropDown()
        {
            Handler.DisposeDropDown();
        }

        public void HideDropDown()
        {
            // Focus goes back to FocusLbl after the popup closes, which also colours the token
            // area as focused, and then DropDownHidden is raised.
            Handler.HideDropDown();
            FocusLbl.Focus();
            DropDownHidden?.Invoke(this, new EventArgs());
        }

        public void ShowDropDown()
        {
            // A disabled control never opens the drop-down.
            if (Enabled)
            {
                if (inited == false)
                {
                    inited = true;
                }

                // DropDownOpening is raised first so subscribers can prepare. Clearing the text
                // raises TextChanged and so already calls PerformSearch, and the explicit call
                // after it searches with an empty string again before the popup is shown.
                DropDownOpening?.Invoke(this, new EventArgs());
                SearchBox.Text = "";
                PerformSearch(SearchBox.Text);
                Handler.ShowDropDown();

                // A background task waits about 100 ms after Handler.ShowDropDown and then, on the
                // UI thread, focuses FocusLbl and then SearchBox and raises DropDownOpenend, so
                // these run only after the popup has been asked to show.
                Task.Factory.StartNew(new Action(() =>
                {
                    System.Threading.Thread.Sleep(100);

                    Application.Instance.Invoke(() =>
                    {
                        FocusLbl.Focus();
                        SearchBox.Focus();
                        DropDownOpenend?.Invoke(this, new EventArgs());
                    });
                }));
            }
        }

        protected void CheckPlaceholder()
        {
            // Runs on the UI thread through Application.Instance.Invoke, because it is called from
            // event handlers and changes layout controls.
            Application.Instance.Invoke(() =>
            {
                // With items selected, the placeholder panel is taken out of the token area, and
                // the label is also detached from any Panel that still holds it, so it can be
                // added again later.
                if (SelectedItems.Count > 0)
                {
                    RemoveItem("placeholder");
                    var placeholderPanel = Placeholder.Parent as Panel;
                    if (placeholderPanel != null)
                    {
                        placeholderPanel.Content = null;
                    }
                }
                else
                {
                    // The placeholder is added back only if it has no visual parent, so repeated
                    // calls with an empty list never add it twice.
                    if (Placeholder.VisualParent == null)
                    {                        
                        AddItem(Placeholder);

                        // clears the select options
                        this.CdeskListBox.SelectedIndex = -1;
                        this.CdeskListBox.SelectedKey = "";
                        this.CdeskListBox.SelectedValue = null;
                    }
                }
            });
        }

        private void _cdeskListBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the drop-down, and the key checks below still run afterwards.
            if (e.Key == Keys.Escape)
            {
                HideDropDown();
                FocusLbl.Focus();
                e.Handled = true;
            }

            int selectedIndex = 0;

            // The row index comes from different list box properties on Windows and on other
            // platforms. An index of 0 or -1 means the first row or no row.
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
            {
                selectedIndex = _cdeskListBox.KeyboardSelectedFocusIndex;
            } else
            {
                selectedIndex = _cdeskListBox.SelectedIndex;
            }

            // fix for combo box problem
            if (e.Key == Keys.Up && selectedIndex <= 0)
            {
                SearchBox.Focus();
                e.Handled = true;
            }
            // Left and Right arrows page the results, but only in ApiSelectQuery, the only kind
            // that shows a paging row.
            if(this is ApiSelectQuery && e.Key == Keys.Left)
            {
                Prev();
                e.Handled = true;
            }
            if (this is ApiSelectQuery && e.Key == Keys.Right)
            {
                Next();
                e.Handled = true;
            }
        }

        private void _searchBox_KeyUp(object sender, KeyEventArgs e)
        {

            // Tab or Down moves focus from the search box into the result list, so the arrow keys
            // then work on the list.
            if (e.Key == Keys.Tab || e.Key == Keys.Down)
            {
                this.CdeskListBox.Focus();
                e.Handled = true;
            }
            if (e.Key == Keys.Escape)
            {
                HideDropDown();
                FocusLbl.Focus();
                e.Handled = true;
            }
            // Enter creates a record only when SupportNewRecords is on and AddNewRecord is set. A
            // non-null result becomes a token and closes the drop-down.
            if (e.Key == Keys.Enter && SupportNewRecords && AddNewRecord != null)
            {
                var item = AddNewRecord.Invoke(SearchBox.Text);
                if (item != null)
                {
                    AddToken(item);
                    HideDropDown();
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Each control is wrapped in a new Panel that takes its ID, so RemoveItem can find it by
        /// that ID. Nothing is added while ControlLayout is null.
        /// </summary>
        private void AddItem(Control stackLayout)
        {
            var wrapPanel = ControlLayout as WrapPanel;
            if (wrapPanel != null)
            {
                wrapPanel?.Items.Add(new Panel() { ID = stackLayout.ID, Content = stackLayout });
            } else
            {
                ControlLayout?.Items.Add(new Panel() { ID = stackLayout.ID, Content = stackLayout });
            }
        }

        /// <summary>
        /// Attached to SearchBox.KeyUp only while SupportNewRecords is true. Unlike the KeyDown
        /// path, the drop-down stays open after a token is added.
        /// </summary>
        private void AutoCompleteTextView_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Keys.Enter && NewRecordAction != null)
            {
                var item = NewRecordAction.Invoke(SearchBox.Text);
                if (item != null)
                {
                    AddToken(item);
                }
            }
        }

        /// <summary>
        /// Finds the first wrapper panel whose ID matches by counting positions, removes it at that
        /// index and stops, so only one panel is removed. A WrapPanel is searched through
        /// Items.Controls and its Init is called again after removal, while a plain layout compares
        /// each item's Control.ID. An ID that is not found changes nothing.
        /// </summary>
        private void RemoveItem(string ID)
        {
            int count = 0;
            if (ControlLayout != null)
            {
                var wrapPanel = ControlLayout as WrapPanel;
                if (wrapPanel != null)
                {
                    foreach (var stackItem in wrapPanel.Items.Controls)
                    {
                        if (stackItem.ID == ID)
                        {
                            wrapPanel.Items.Controls.RemoveAt(count);
                            wrapPanel.Init();
                            break;
                        }
                        count++;
                    }
                }
                else
                {
                    foreach (StackLayoutItem stackItem in ControlLayout.Items)
                    {
                        if (stackItem.Control.ID == ID)
                        {
                            ControlLayout.Items.RemoveAt(count);
                            break;
                        }
                        count++;
                    }
                }
            }
        }

        #region abstract methods

        /// <summary>
        /// Subclasses set up their data source here. Nothing in this class calls it.
        /// </summary>
        public abstract void Init();

        /// <summary>
        /// Moves to the next page of results. The right-arrow button and the Right key in the list
        /// call it, the key only for ApiSelectQuery.
        /// </summary>
        public abstract void Next();

        public abstract void Prev();

        /// <summary>
        /// Called by AddToken for every item, validated or not, before the token is drawn.
        /// </summary>
        protected abstract void FillQueryUserProperties(InovaObject item);

        /// <summary>
        /// Called with the current text on every search box change and with an empty string each
        /// time the drop-down opens.
        /// </summary>
        protected abstract void PerformSearch(string text);

        #endregion abstract methods

        /// <summary>
        /// The platform handler provides the native drop-down popup and reports whether it is open.
        /// The control calls it for IsDropDownOpen, ShowDropDown, HideDropDown and DisposeDropDown.
        /// </summary>
        public interface IApiSelectHandler : Eto.Forms.Control.IHandler
        {
            Control CellLayout { get; }

            StackLayout ControlLayout { get; }

            Control DropDownLayout { get; }

            bool IsDropDownOpen { get; }

            void DisposeDropDown();

            void HideDropDown();

            void ShowDropDown();
        }
    }
}
