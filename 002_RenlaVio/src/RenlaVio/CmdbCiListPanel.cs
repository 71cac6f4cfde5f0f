/*
 * Shows the CI list with a main group filter, a CI type filter and a column layout per CI type.
 * Both filter choices are saved as DbSetting values and read back when the selectors are first
 * built. Changing the main group reloads the type list and clears the chosen type. Changing the
 * type applies that type's column layout, which is stored as JSON in KeyValueDb under "ciType_"
 * plus the type id, and rebuilds the table. New and duplicated rows need a chosen type, get
 * temporary ids and are sent through BulkSaveDialog. An optional discussion side panel can open a
 * CI through the same ValueChanged event that row clicks raise.
 */
using Prilatix;
using static Prilatix.Enums;
using RenlaVio.Preview;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
    /// <summary>
    /// Supplies the CI-specific parts of MainListPanel by overriding its members: section, columns,
    /// filters, bulk edit handlers and creation of new items.
    /// </summary>
    public class CmdbCiListPanel : MainListPanel
    {
        /// <summary>
        /// Backing field for CiTypeSelect. It stays null until that property is first read.
        /// </summary>
        private ApiSelectItem _ciTypeSelect;
        /// <summary>
        /// Backing field for MaingroupSelect. It stays null until that property is first read.
        /// </summary>
        private ApiSelectItem _maingroupSelect;
        /// <summary>
        /// Cached tab strip. It is built only while main group and CI type filtering is enabled in
        /// the global settings.
        /// </summary>
        private StackLayout _tabStack;
        /// <summary>
        /// Assigned only in InitFilter, and only when CI discussions are turned on.
        /// </summary>
        private VeltanorDiscussionPanel veltanorDiscussionPanel;
        /// <summary>
        /// Backing field for RowHeightSlider, created on first access.
        /// </summary>
        private Controls.RowHeightSlider rowHeightSlider;

        #region CIS PROPERTIES

        /// <summary>
        /// Zvolený typ kategorie CI (ako ApiSelectItem)
        /// </summary>
        private ApiSelectItem CiTypeSelect
        {
            get
            {
                // The selector is built once. Every later read returns the same instance with its
                // handler already attached.
                if (_ciTypeSelect == null)
                {
                    _ciTypeSelect = new ApiSelectItem(false)
                    {
                        AllowDuplicates = false,
                        AllowMultipleTokens = false,
                        Title = Language.Translate("cdesk_select_ci_type"),
                        Size = new Size(200, 30)
                    };
                    _ciTypeSelect.ControlLayout.Size = new Size(200, 25);

                    _ciTypeSelect.ControlLayout.HorizontalContentAlignment = HorizontalAlignment.Center;
                    _ciTypeSelect.ControlLayout.VerticalContentAlignment = VerticalAlignment.Center;
                    _ciTypeSelect.SelectedItems = new List<InovaObject>();

                    // _ciTypeSelect is assigned above before this call, so the CiTypeSelect read
                    // inside LoadCiTypes returns this instance instead of building another one.
                    LoadCiTypes();

                    // Restores the last chosen type. If the setting or the type is missing, or the
                    // value is not a number, the exception is caught and nothing is selected.
                    var item = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.CmdbCiFilterType);

                    try
                    {
                        var type = PrilatixRepository.GetItem<CmdbType>(Convert.ToInt32(item.value));

                        InovaObject io = new InovaObject()
                        {
                            id = type.id,
                            value = type.name
                        };

                        _ciTypeSelect.SelectedItems.Add(io);
                    }
                    catch { }

                    // Saves the choice, applies that type's columns, then reloads the list from
                    // its first page.
                    _ciTypeSelect.ValueChanged += (s, e) =>
                    {
                        string val = "0";
                        // AllowMultipleTokens is false, so at most the first item counts. With
                        // nothing selected the index throws and val stays "0".
                        try { val = _ciTypeSelect.SelectedItems[0].id.ToString(); }
                        catch { }

                        PrilatixRepository.SaveItem(new DbSetting()
                        {
                            id = (int)DbSetting.Id.CmdbCiFilterType,
                            value = val
                        });

                        try
                        {
                            int type_id = Convert.ToInt32(val);
                            // SetCiTypeColumns is async void and is not awaited here, so Refresh
                            // below can start before the columns are rebuilt.
                            SetCiTypeColumns(type_id);
                        }
                        catch { }

                        // A new filter makes the old paging offset meaningless, so paging starts
                        // again at the first row.
                        Manager.LimitOffset = 0;
                        Refresh();
                    };

                    // Called after the items, the selection and the handler are in place.
                    _ciTypeSelect.Init();
                }

                return _ciTypeSelect;
            }
        }



        #endregion

        /// <summary>
        /// Zvolená CI MaingroupSelect (ako ApiSelectItem)
        /// </summary>
        private ApiSelectItem MaingroupSelect
        {
            get
            {
                if (_maingroupSelect == null)
                {
                    // The main group list is filled once, when the selector is created.
                    _maingroupSelect = new ApiSelectItem(false)
                    {
                        AllowDuplicates = false,
                        AllowMultipleTokens = false,
                        Items = CmdbMaingroup.GetMaingroups().Select(arg => new InovaObject()
                        {
                            id = arg.id,
                            value = arg.name
                        }).ToList(),
                        Title = Language.Translate("cdesk_select_maingroup"),
                        Size = new Size(200, 30)
                    };
                    _maingroupSelect.ControlLayout.Size = new Size(200, 25);

                    _maingroupSelect.ControlLayout.HorizontalContentAlignment = HorizontalAlignment.Center;
                    _maingroupSelect.ControlLayout.VerticalContentAlignment = VerticalAlignment.Center;
                    _maingroupSelect.SelectedItems = new List<InovaObject>();


                    // Restores the last chosen main group in the same way as the type. Any failure
                    // leaves nothing selected.
                    var item = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.CmdbCiFilterMaingroup);

                    try
                    {
                        var maingroup = PrilatixRepository.GetItem<CmdbMaingroup>((Convert.ToInt32(item.value)));

                        InovaObject io = new InovaObject()
                        {
                            id = maingroup.id,
                            value = maingroup.name
                        };

                        _maingroupSelect.SelectedItems.Add(io);
                    }
                    catch { }

                    // The setting is saved first because LoadCiTypes reads the main group from the
                    // saved DbSetting, not from this control.
                    _maingroupSelect.ValueChanged += (s, e) =>
                    {
                        string val = "0";
                        try { val = _maingroupSelect.SelectedItems[0].id.ToString(); }
                        catch { }

                        PrilatixRepository.SaveItem(new DbSetting()
                        {
                            id = (int)DbSetting.Id.CmdbCiFilterMaingroup,
                            value = val
                        });

                        // Narrows the type list to the new main group, or shows all types when the
                        // value is "0".
                        LoadCiTypes();

                        // Clears the type selection, because the previous type may not be in the
                        // reloaded list.
                        CiTypeSelect.SelectedItems = new List<InovaObject>();
                        CiTypeSelect.Init();

                        Manager.LimitOffset = 0;
                        Refresh();
                    };

                    _maingroupSelect.Init();
                }

                return _maingroupSelect;
            }
        }

        private RenlaVio.Controls.RowHeightSlider RowHeightSlider
        {
            get
            {
                // The slider gets its key, and it is bound to Table before Init is called.
                if (rowHeightSlider == null)
                {
                    rowHeightSlider = new Controls.RowHeightSlider("cmdb_row_height");
                    rowHeightSlider.Table = Table;
                    rowHeightSlider.Init();
                }
                return rowHeightSlider;
            }
        }
        /// <summary>
        /// Is null when BaseManager is not a MainCmdbCiManager.
        /// </summary>
        private MainCmdbCiManager Manager => BaseManager as MainCmdbCiManager;

        public override Prilatix.MenuManager.Section Section => MenuManager.Section.CmdbCi;
        public override string SyncKey => "ci";
        protected override string AddButtonLabel => "+ " + Language.Translate("cdesk_add_ci");
        protected override bool CategoryPanelScrollable => false;
        /// <summary>
        /// Any null along the settings chain makes the result false, so the side panel is off by
        /// default.
        /// </summary>
        protected override bool CategoryPanelSupported => PrilatixApp.Config.GlobalSettings?.extsys?.connectors?.desktop_cmdb?.settings?.ciDiscussions == true;
        protected override ColumnsConfig DefaultSectionColumns => CmdbCiColumns.Columns;
        protected override List<ListItem> FilterScopes => null;
        protected override int ObjectFilterScope => -1;
        protected override RadioButtonList RadioGroup => null;
        protected override DbSetting.Id SelectedColsId => DbSetting.Id.CmdbCiSelectedCols;
        protected override CellStyle SmallCell => CellStyle.CmdbCi;
        protected override bool SupportsBulkEdit => true;

        /// <summary>
        /// The enabled flag is checked on every read, before the cache, so turning filtering off
        /// hides an already built strip.
        /// </summary>
        protected override StackLayout TabStack
        {
            get
            {
                try
                {
                    bool enabled = PrilatixApp.Config.GlobalSettings.cmdb.mainGroupCiTypeFiltering.enabled;
                    if (!enabled)
                        return null;
                }
                catch
                {
                    // A missing settings branch throws here, and that is treated the same as
                    // disabled.
                    return null;
                }

                if (_tabStack == null)
                {

                    // Reading MaingroupSelect and CiTypeSelect here creates both selectors, in
                    // this order.
                    _tabStack = new StackLayout()
                    {
                        Orientation = Eto.Forms.Orientation.Horizontal,
                        Spacing = 10,
                        Padding = new Padding(5),
                        Items =
                        {
                            new StackLayoutItem(new Panel()
                            {
                                Content = MaingroupSelect.ControlLayout,
                                Style = "border"
                            }),
                            new StackLayoutItem(new Panel()
                            {
                                Content = CiTypeSelect.ControlLayout,
                                Style = "border"
                            }),
                            RowHeightSlider
                        }
                    };
                }
                return _tabStack;
            }
        }

        public CmdbCiListPanel(SizeMode mode) : base(mode)
        {

        }

        public override void GenerateTabs()
        {

        }

        public override async Task InitAsyncInternal()
        {
            // Set before init. OnRightClick checks this flag before it offers the duplicate
            // command.
            Table.BulkEdit = true;
            await Init<MainCmdbCiManager>();
        }
        /// <summary>
        /// Fills the table's column config from the saved layout for type_id, or builds a default
        /// layout when none is saved, then reorders Columns.
        /// </summary>
        public async Task LoadCiTypeColumns(int type_id)
        {
            ColumnsConfig tableColumnConfig = null;
            // Invoke runs synchronously on the UI thread, so tableColumnConfig is set before the
            // background work reads it.
            Application.Instance.Invoke(new Action(() =>
            {
                tableColumnConfig = Table.ColumnsConfig;
            }));

            await Task.Run(new Action(() =>
            {
                var kv = PrilatixRepository.GetItem<KeyValueDb>("key", "=", "ciType_" + type_id);
                // When no layout is saved, the empty string deserializes to null, and the default
                // branch below is used.
                var data = kv == null ? "" : kv.value;

                ColumnsConfig selectedColumnsConf = null;
                // Type names stored in the JSON are resolved through ConfigTypeBinder, so
                // polymorphic column types round-trip.
                var settings = new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Objects,
                    SerializationBinder = new TableFilter.ConfigTypeBinder()
                };
                try
                { selectedColumnsConf = JsonConvert.DeserializeObject<ColumnsConfig>(data, settings); }
                catch { }
                // Saved values are copied onto the table's current columns, matched by key. Saved
                // keys with no match are ignored, and unmatched table columns keep their values.
                if (selectedColumnsConf != null && tableColumnConfig != null)
                {
                    foreach (PrilatixColumn selCol in selectedColumnsConf.Columns)
                    {
                        foreach (PrilatixColumn col in tableColumnConfig.Columns)
                        {
                            if (selCol.key == col.key)
                            {
                                col.Enabled = selCol.Enabled;
                                col.Order = selCol.Order;
                                // A saved width of 0 falls back to DefaultWidth, or to 100 when
                                // that is also 0. For example, saved 0 with default 80 gives 80,
                                // and saved 150 gives 150.
                                col.Width = selCol.Width == 0 ? (col.DefaultWidth == 0 ? 100 : col.DefaultWidth) : selCol.Width;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Custom property columns that belong to this type. Their list order sets the
                    // order of those columns below.
                    var customPropertyColumns = CustomPropertyColumns.GetTypeProperties(type_id, 0);

                    int i = 0;
                    // The configured preset applies only when no type is chosen (type_id 0).
                    if (type_id == 0 && PrilatixApp.Config.CmdbTablePreset != null && PrilatixApp.Config.CmdbTablePreset.Count > 0)
                    {
                        //APPLY CMDB TABLE PRESET 
                        foreach (PrilatixColumn col in Columns.Columns)
                            col.Enabled = false;

                        // Preset keys are matched by ServerColKey. A key with no column is skipped
                        // and uses no order number, so the preset [a, x, b] with x unknown gives
                        // a=0 and b=1.
                        foreach (string colkey in PrilatixApp.Config.CmdbTablePreset)
                        {
                            PrilatixColumn col = Columns.Columns.Where(arg => arg.ServerColKey == colkey).FirstOrDefault();
                            if (col != null)
                            {
                                col.Order = i++;
                                col.Enabled = true;
                            }
                        }

                    }
                    else
                    {
                        var type = PrilatixRepository.GetItem<CmdbType>(type_id);
                        // Type 0 or an unknown type gives a null main group, and that hides the
                        // monitoring columns.
                        var maingroup = type == null ? null : PrilatixRepository.GetItem<CmdbMaingroup>(type.maingroup_id);
                        foreach (PrilatixColumn col in Columns.Columns)
                        {
                            // IT monitoring columns are shown only when the type's main group is
                            // in the IT category.
                            if (col.CM_IT_MONITORING)
                            {
                                if (maingroup != null && maingroup.category_id == CmdbCi.IT)
                                {
                                    col.Enabled = true;
                                    col.Order = i++;
                                }
                                else
                                {
                                    col.Enabled = false;
                                }
                            }
                            else if (col.BasePropertyId == 0 && col.PropertyId == 0)
                            {
                                // Base columns, which have no property ids, keep their Enabled
                                // state and take the next order number.
                                col.Order = i++;
                            }
                            else
                            {
                                var cpc = customPropertyColumns.Where(arg => col.PropertyId == arg.property_id && col.BasePropertyId == arg.baseproperty_id).FirstOrDefault();
                                if (cpc != null)
                                {
                                    // The order is i at this point plus the property's index in
                                    // the type list, and i is not advanced. For example, with i=5
                                    // and the third property, the order is 7.
                                    col.Order = i + customPropertyColumns.IndexOf(cpc);
                                    col.Enabled = true;
                                }
                                else
                                {
                                    // Properties of other types sort after everything else and are
                                    // hidden.
                                    col.Order = int.MaxValue;
                                    col.Enabled = false;
                                }
                            }
                        }
                    }
                }
            }));

            // Runs after the background work, so the reorder sees the updated Order values.
            Columns.SetOrder();
        }

        public override Task Refresh(bool tabbar = false)
        {
            return base.Refresh(tabbar);
        }

        /// <summary>
        /// If id matches no loaded item, item is null and ValueChanged is still raised with it. The
        /// click kind is passed as the sender.
        /// </summary>
        public override void RowClicked(string id, bool doubleClick)
        {
            try
            {
                var item = Items.Where(arg => id == arg.Key).FirstOrDefault();
                ValueChanged?.Invoke(doubleClick, new Prilatix.EventArgs.Object(item));
            }
            catch { }
        }

        /// <summary>
        /// The key is built from the saved type setting, not from the control, and uses 0 when that
        /// setting is unreadable. This is the same "ciType_" key that LoadCiTypeColumns reads.
        /// </summary>
        public async Task SaveCiTypeColumns(string data)
        {
            await Task.Run(() =>
            {
                try
                {
                    var setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.CmdbCiFilterType);
                    int type_id = 0;
                    try { type_id = Convert.ToInt32(setting.value); }
                    catch { }

                    PrilatixRepository.SaveItem(new KeyValueDb()
                    {
                        key = "ciType_" + type_id,
                        value = data
                    });

                } catch { }
            });
        }

        public override void UpdateTableData()
        {
            UpdateTableData<CmdbCi>();
        }

        protected override async void AddNewBulkRecord()
        {
            await AddNewBulkRecord<CmdbCi>();
        }
        protected override async void AddNewBulkRecordFromFilter()
        {
            await AddNewBulkRecordFromFilter<CmdbCi>();
        }
        protected override void ContinueBulkEditing()
        {
            ContinueBulkEditing<CmdbCi>();
        }

        /// <summary>
        /// After the base config is built, applies the layout for the saved type. A type that no
        /// longer exists in the repository falls back to 0.
        /// </summary>
        protected override async void InitColumnsConfig()
        {
            base.InitColumnsConfig();

            DbSetting item = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.CmdbCiFilterType);
            int type_id = 0;
            try
            {
                type_id = PrilatixRepository.GetItem<CmdbType>(Convert.ToInt32(item.value)).id;
            } catch { }
            await LoadCiTypeColumns(type_id);
        }

        protected override void InitFilter()
        {
            // Mirrors CategoryPanelSupported. The side panel hosts the discussion view only when
            // that setting is true.
            if (PrilatixApp.Config.GlobalSettings?.extsys?.connectors?.desktop_cmdb?.settings?.ciDiscussions == true)
            {
                veltanorDiscussionPanel = new VeltanorDiscussionPanel();
                veltanorDiscussionPanel.CiSelected += Test_CiSelected;
                veltanorDiscussionPanel.InitAsync();
                CategoriesPanel.PanelTitle = Language.Translate("new_discussion");
                CategoriesPanel.CustomView = veltanorDiscussionPanel;
                CategoriesPanel.DefaultWidth = 400;
                CategoriesPanel.SetWidth();
                CategoriesPanel.Refresh();

            }
        }

        /// <summary>
        /// Only CmdbCi gets a new item. Any other type, or a missing CI type, yields
        /// default(OBJECT).
        /// </summary>
        protected override OBJECT NewItem<OBJECT>()
        {
            OBJECT item = new OBJECT();

            CmdbCi cmdb = item as CmdbCi;
            if (cmdb != null)
            {
                int type_id = 0;
                int maingroup_id = 0;
                try
                {
                    // The type comes from the control, and its main group comes from the
                    // repository record for that type.
                    type_id = Convert.ToInt32(CiTypeSelect.SelectedItems[0].id);
                    maingroup_id = PrilatixRepository.GetItem<CmdbType>(type_id).maingroup_id;
                }
                catch
                { }
                if (type_id <= 0)
                {
                    // With no type chosen, the user is told to pick a CI Type and no item is
                    // created.
                    MessageBox.Show("Pre pridanie nového záznamu zvolte CI Type");
                    return default(OBJECT);
                }

                // Temporary ids for unsaved records are the highest new id in the edit buffer plus
                // 2, or the highest local CI id plus 123456 for the first one, so they differ from
                // each other within the buffer and from the stored ones.
                CmdbCi temp = Table.EditedCells.Select(arg => arg.Value.Item as CmdbCi).Where(arg => arg != null && arg.mobile_sync == ObjectStatus.New).OrderByDescending(arg => arg.id).FirstOrDefault();
                cmdb.id = temp == null ? (PrilatixRepository.MaxId<CmdbCi>() + 123456) : (temp.id + 2);

                cmdb.mobile_sync = ObjectStatus.New;
                cmdb.type_id = type_id;
                cmdb.maingroup_id = maingroup_id;

                // Called after type_id and maingroup_id are set on the new record.
                CmdbCi.LoadProperties(cmdb);


                return item;
            }

            return default(OBJECT);
        }

        /// <summary>
        /// Builds a menu with a disabled header showing the CI's key and text, a copy entry and, in
        /// bulk edit, a duplicate entry.
        /// </summary>
        protected override void OnRightClick(object sender, object obj)
        {
            CmdbCi ci = obj as CmdbCi;
            if (ci == null)
                return;

            var ctxMenu = new ContextMenu();

            Command cmd = new Command((sender2, e2) =>
            {
            })
            {
                MenuText = ci.Key + ": " + ci.Text,
                Enabled = false
            };

            ctxMenu.Items.Add(cmd);


            AddCopyBtn(sender, ctxMenu);

            if (Table.BulkEdit)
            {
                var cmd1 = new Command(async (sender2, e2) =>
                {
                    if (ci != null)
                    {
                        CmdbCi o = (CmdbCi)ci;
                        await DuplicateItem(o);
                    }
                })
                {
                    MenuText = "Duplikovat",
                    Enabled = true
                };

                ctxMenu.Items.Add(cmd1);
            }


            // The header alone is not worth showing. The menu is shown only when something else
            // was added, and is otherwise disposed.
            if (ctxMenu.Items.Count > 1)
            {
                ctxMenu.Show();
            }
            else
            {
                ctxMenu.Dispose();
            }
        }

        protected override void ShowBulkSaveDialog()
        {
            // Only edited rows that have at least one changed cell and hold a CmdbCi are passed to
            // the dialog.
            var bsd = new BulkSaveDialog<CmdbCi, CmdbCi>(ListingTitle.Text, "", "api/cmdb/mdevice/ci/", Table.EditedCells
                .Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0).Select(arg => arg.Value.Item)
                .Where(arg => arg is CmdbCi).Select(arg => arg as CmdbCi).ToList())
            {
                ContinueAction = ContinueBulkEditing,
                FinishAction = FinishBulkEditing,
                GetApiPathPost = obj =>
                {
                    if (obj is CmdbCi cmdbCi)
                    {
                        // The POST path adds a suffix from the CI's category, and anything that is
                        // not a CI gets an empty path.
                        return "api/cmdb/ci" + cmdbCi.CmdbCategory.GetApiCode();
                    }
                    return "";
                }
            };
            // Not awaited, so this method returns while the dialog is still open.
            bsd.ShowModalAsync(Table);
        }

        /// <summary>
        /// Copies an existing CI into a new unsaved record. It uses the same type check and
        /// temporary id scheme as NewItem.
        /// </summary>
        private async Task DuplicateItem(CmdbCi cmdbCi)
        {
            CmdbCi ci = null;

            int type_id = 0;
            int maingroup_id = 0;
            try
            {
                type_id = Convert.ToInt32(CiTypeSelect.SelectedItems[0].id);
                maingroup_id = PrilatixRepository.GetItem<CmdbType>(type_id).maingroup_id;
            }
            catch
            { }
            if (type_id <= 0)
            {
                MessageBox.Show("Pre pridanie nového záznamu zvolte CI Type");
                return;
            }

            CmdbCi temp = Table.EditedCells.Select(arg => arg.Value.Item as CmdbCi).Where(arg => arg != null && arg.mobile_sync == ObjectStatus.New).OrderByDescending(arg => arg.id).FirstOrDefault();

            ci = new CmdbCi();
            // The values are copied first and the id is set afterwards, so the copied id is
            // overwritten.
            BulkSaveDialog<CmdbCi, CmdbCi>.CopyValues(ci, cmdbCi);

            ci.id = temp == null ? (PrilatixRepository.MaxId<CmdbCi>() + 123456) : (temp.id + 2);
            ci.mobile_sync = ObjectStatus.New;

            foreach (CustomProperty.Value val in ci.Properties == null ? new List<CustomProperty.Value>() : ci.Properties.SelectMany(arg => arg.values))
            {
                // Clears the ids of the copied property values, so none of them keeps the id of a
                // value on the source record.
                val.id = null;
            }

            await CreateNewRecord<CmdbCi>(ci);
        }

        /// <summary>
        /// Returns the names of this type's custom property columns that exist but are disabled,
        /// one per line. It returns an empty string when there are none.
        /// </summary>
        private string CheckSelectedCiTypeColumns(int type_id)
        {
            string ret = "";

            var customPropertyColumns = CustomPropertyColumns.GetTypeProperties(type_id, 0);

            foreach (var prop in customPropertyColumns)
            {
                var col = Columns.Columns.Where(arg => arg.PropertyId == prop.property_id && arg.BasePropertyId == prop.baseproperty_id).FirstOrDefault();
                if (col != null)
                {
                    if (!col.Enabled)
                        ret += prop.Name + "\n";
                }
            }

            return ret;
        }

        /// <summary>
        /// Fills the type selector from the saved main group. A missing or unreadable value means
        /// 0, which lists every type.
        /// </summary>
        private void LoadCiTypes()
        {
            int maingroup_id = 0;
            try
            {
                //load maingroup
                var item = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.CmdbCiFilterMaingroup);
                maingroup_id = Convert.ToInt32(item.value);
            }
            catch
            {
                maingroup_id = 0;
            }


            if (maingroup_id == 0)
            {
                CiTypeSelect.Items = CmdbType.GetTypes().Select(arg => new InovaObject()
                {
                    id = arg.id,
                    value = arg.name
                }).ToList();
            }
            else
            {
                CiTypeSelect.Items = CmdbType.GetTypes(maingroup_id).Select(arg => new InovaObject()
                {
                    id = arg.id,
                    value = arg.name
                }).ToList();
            }
        }

        /// <summary>
        /// Applies the layout first, saves the column info, and only then rebuilds the table
        /// columns.
        /// </summary>
        private async void SetCiTypeColumns(int type_id)
        {
            await LoadCiTypeColumns(type_id);
            Table.SaveColumnsInfo();
            await Table.BuildColumns(false);
        }

        /// <summary>
        /// Prefers the already loaded list item. Otherwise it loads the CI from the repository
        /// together with its relations and properties, then raises ValueChanged as a single click.
        /// </summary>
        private void Test_CiSelected(object sender, VeltanorDiscussionPanel.DiscussionCiEventArg e)
        {
            var item = Items.Where(arg => e.CiId.ToString() == arg.Key).FirstOrDefault();

            if (item == null)
            {
                item = PrilatixRepository.GetItem<CmdbCi>(e.CiId);
                if (item is CmdbCi cmdbCi)
                {
                    CmdbCi.MassLoadRequestRelations(new List<CmdbCi>() { cmdbCi });
                    CmdbCi.LoadProperties(cmdbCi);
                }
            }

            ValueChanged?.Invoke(false, new Prilatix.EventArgs.Object(item));
        }
    }
}
