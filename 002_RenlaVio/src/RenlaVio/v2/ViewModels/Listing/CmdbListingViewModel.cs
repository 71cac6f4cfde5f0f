/*
 * Drives a listing of CmdbCi records narrowed by a main group and a type whose ids persist as
 * DbSetting rows 15007 and 15008. Selector commands from InitFilter save a new id and call
 * Refresh. RefreshFilter loads the saved ids back, and a change of FilteredTypeId makes
 * OnPropertyChanged rebuild the columns and re-check adding from the table filter. Column layouts
 * are saved per type under a "ciType_" key and restored by LoadDefaultFilter, with
 * InitCiTypeConfig as the fallback. The Veltanor methods keep a separate keyed selection on the
 * model, refresh affected rows and recompute VeltanorListEmpty after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Prilatix;
using Eto.Forms;
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;
using CheckToolItem = RenlaVio.v2.Models.CheckToolItem;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class CmdbListingViewModel : ListingViewModel<CmdbCi>
    {
        /// <summary>
        /// The same manager object given to the base constructor, kept with its concrete type so
        /// GetSelectedAll can reach it.
        /// </summary>
        private MainCmdbCiManager cmdbManager;
        private bool _veltanorCheckColVisible;
        public bool VeltanorCheckColVisible { get => _veltanorCheckColVisible; set { _veltanorCheckColVisible = value; OnPropertyChanged(); } }
        /// <summary>
        /// Starts true so the selection counts as empty before any Veltanor method has run; those
        /// methods recompute it after every add or remove.
        /// </summary>
        private bool _bevorListEmpty = true;
        public bool VeltanorListEmpty { get => _bevorListEmpty; set { _bevorListEmpty = value; OnPropertyChanged(); } }
        private IListItem _veltanorSelectedItem;
        public IListItem VeltanorSelectedItem { get => _veltanorSelectedItem; set { _veltanorSelectedItem = value; OnPropertyChanged(); } }

        /// <summary>
        /// Installs a CmdbService as the base service, reached later through the typed service
        /// property, and sets CanCreateRecord from the create right on the CMDB record ACL module.
        /// </summary>
        public CmdbListingViewModel(MainCmdbCiManager manager): base(manager) 
        {
            cmdbManager = manager;
            service = new CmdbService();
            CanCreateRecord = Acl.Access(Acl.Modules.cmdb_ci_record, Acl.Action.Create, false);
        }

        protected override bool SupportAddFromFilter => true;

        public async override Task InitializeAsync(object data)
        {
            await base.InitializeAsync(data);
        }

        /// <summary>
        /// Hides the base Model with the CMDB-specific type; the as cast yields null if _model
        /// holds another listing type.
        /// </summary>
        public new CmdbListing Model => _model as CmdbListing;

        /// <summary>
        /// Builds one string per item and reports a change when they differ. Each string holds the
        /// whole item as JSON when it has Properties, then its RequestRelations as JSON, then the
        /// two discussion values. For example, two items that both have null Properties and equal
        /// relations differ only if last_discussion_not_read or last_discussion differ.
        /// </summary>
        protected override bool RefreshVirtualField(CmdbCi originalItem, CmdbCi newItem)
        {
            // The full-object JSON is included only when Properties is non-null; otherwise that
            // part is an empty string and only the parts appended below are compared.
            var originalString = originalItem.Properties == null ? "" : JsonConvert.SerializeObject(originalItem);
            var newString = newItem.Properties == null ? "" : JsonConvert.SerializeObject(newItem);
            originalString += originalItem.RequestRelations == null ? "" : JsonConvert.SerializeObject(originalItem.RequestRelations);
            newString += newItem.RequestRelations == null ? "" : JsonConvert.SerializeObject(newItem.RequestRelations);
            originalString += originalItem.last_discussion_not_read.ToString();
            newString += newItem.last_discussion_not_read.ToString();
            originalString += originalItem.last_discussion.ToString();
            newString += newItem.last_discussion.ToString();

            return originalString != newString;
        }

        /// <summary>
        /// Retypes the base service as ICmdbService so Create can take a type id; the getter yields
        /// null if a different service was assigned.
        /// </summary>
        protected new ICmdbService service { get => base.service as ICmdbService; set => base.service = value; }

        /// <summary>
        /// Needs a chosen type. With FilteredTypeId above zero it creates an item of that type and
        /// saves it locally, passing notify through. With no type it sets a translated error and
        /// returns null, which callers must check.
        /// </summary>
        protected override async Task<CmdbCi> CreateReturnItem(bool notify = true)
        {
            if (Model.FilteredTypeId > 0)
            {
                var obj = await service.Create(Model.FilteredTypeId);
                await service.SaveLocal(obj, notify);
                return obj;
            }
            else
            {
                ErrorNotification = Language.Translate("prilatix_select_ci_type");
                return null;
            }
        }

        /// <summary>
        /// Runs the whole creation on a worker task. IsLoading is set and cleared through
        /// Application.Instance.Invoke so bindings change on the UI thread, and the finally block
        /// clears it even after an error or a cancellation.
        /// </summary>
        public override Task CreateItemFromFilter()
        {
            return Task.Run(async () =>
            {
                try
                {
                    Eto.Forms.Application.Instance.Invoke(() =>
                    {
                        IsLoading = true;
                    });

                    // Created with notify false. Its manager is loaded with the new object and
                    // registered in ManagerCache under the item key before AddFromFilter receives
                    // it.
                    var obj = await CreateReturnItem(false);
                    if (obj != null)
                    {
                        var manager = new CmdbCiManager(obj);
                        await manager.SetObject(obj, true);
                        ManagerCache.Add(obj.Key, manager);
                        await AddFromFilter(manager, obj);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the task quietly; the message of any other exception goes
                    // to ErrorNotification.
                    ; // Ignore , handled
                }
                catch(Exception ex)
                {
                    ErrorNotification = ex.Message;
                }
                finally
                {
                    Eto.Forms.Application.Instance.Invoke(() =>
                    {
                        IsLoading = false;
                    });
                }
            });
        }

        /// <summary>
        /// Decides whether the add-from-filter action is shown, and only in bulk edit with a type
        /// chosen. An item of that type is created and wrapped in a manager so each column can
        /// build its edit field. The action is shown once a column has exactly one quick-filter
        /// record and yields an enabled field that is not read-only. Otherwise filterAdd stays
        /// false. The result is applied on the UI thread.
        /// </summary>
        protected override async void CheckCreateRecordFromTableFilter()
        {
            bool filterAdd = false;
            if (BulkEdit && Model.FilteredTypeId > 0)
            {
                var obj = await service.Create(Model.FilteredTypeId);
                if (obj != null)
                {
                    var manager = new CmdbCiManager(obj);
                    await manager.SetObject(obj, true);

                    foreach (var column in ColumnsConfig.Columns)
                    {
                        if (column.QuickFilterRecords != null && column.QuickFilterRecords.Count == 1)
                        {
                            if (column.EditField != null || column.EditCustomField != null)
                            {
                                FormCell field = null;

                                if (column.EditField != null)
                                {
                                    field = column.EditField(manager);
                                }

                                // When both builders exist, the custom-field builder runs second
                                // and its field replaces the one from EditField.
                                if (column.EditCustomField != null)
                                {
                                    field = column.EditCustomField(manager, column.PropertyId, column.BasePropertyId);
                                }
                                if (field != null)
                                {
                                    if (field.IsEnabled)
                                    {
                                        // A missing ReadOnly delegate counts as editable;
                                        // otherwise the delegate is called with false.
                                        if (field.ReadOnly == null || (field.ReadOnly != null && !field.ReadOnly(false)))
                                        {
                                            filterAdd = true;
                                            // One editable column is enough, so the loop stops at
                                            // the first.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Eto.Forms.Application.Instance.Invoke(delegate
            {
                AddFromFilterVisible = filterAdd;
            });
        }

        /// <summary>
        /// Rebuilds ColumnsConfig on a worker task. The saved main group and type ids are read
        /// first, each falling back to 0 when the setting is missing or not a number, because the
        /// per-type layout and InitCiTypeConfig both depend on FilteredTypeId.
        /// </summary>
        protected override async Task InitColumnsConfig(bool loadSaved = true)
        {
            await Task.Run(async () =>
            {
                // get saved type filter
                try
                {
                    Model.FilteredMaingroupId = Convert.ToInt32(PrilatixRepository.GetItem<DbSetting>(15007).value);
                }
                catch
                {
                    Model.FilteredMaingroupId = 0;
                }

                try
                {
                    Model.FilteredTypeId = Convert.ToInt32(PrilatixRepository.GetItem<DbSetting>(15008).value);
                }
                catch
                {
                    Model.FilteredTypeId = 0;
                }

                // Columns the user lacks ACL rights for are dropped right after creation, so no
                // later step sees them.
                var _columns = await CreateColumnsConfig();

                // odstranim stlpce, ktore uzivatela nemozu zobrazit
                _columns.Columns = _columns.Columns.Where(arg => !arg.DisabledByAcl).ToList();

                // With loadSaved, the per-type layout is applied only when a table filter exists
                // without its own custom columns, and the saved table filter is loaded after it in
                // either case. Without loadSaved, the type-based default layout is used.
                if (loadSaved)
                {
                    if (TableFilter !=null && !TableFilter.custom_cols)
                    {
                        await LoadDefaultFilter(_columns);
                    }
                    
                    await LoadTableFilter(_columns);
                }
                else
                {
                    InitCiTypeConfig(_columns);
                }

                // SetOrder runs on the finished layout, and the config is assigned only at the
                // end, so the property is replaced only with a complete layout.
                _columns.SetOrder();

                ColumnsConfig = _columns;
            });
        }

        /// <summary>
        /// Builds the default layout for the current type. With no type and a non-empty
        /// CmdbTablePreset, every column is disabled first and then the preset keys are enabled in
        /// preset order: three known keys get orders 0, 1 and 2, and unknown keys are skipped.
        /// Otherwise monitoring columns are shown only for main groups of category 14. Columns with
        /// no property ids keep their Enabled state and take the next order. Property columns are
        /// enabled only when the type defines that property.
        /// </summary>
        private void InitCiTypeConfig(ColumnsConfig _columns)
        {
            var customColumns = CustomPropertyColumns.GetTypeProperties(FilteredTypeId, 0);

            // povolim nastavene stlpce a ostatne s attributmi poa ich vypnem
            var i = 0;
            if (FilteredTypeId == 0 && PrilatixApp.Config.CmdbTablePreset != null && PrilatixApp.Config.CmdbTablePreset.Count>0)
            {
                foreach (var column in _columns.Columns) { column.Enabled = false; }

                foreach(var lookupItem in PrilatixApp.Config.CmdbTablePreset)
                {
                    var column = _columns.Columns.Where(arg => arg.ServerColKey == lookupItem).FirstOrDefault();
                    if (column != null)
                    {
                        column.Order = i++;
                        column.Enabled = true;
                    }
                }
            }
            else 
            {
                var type = PrilatixRepository.GetItem<CmdbType>(FilteredTypeId);
                var maingroup = type == null ? null : PrilatixRepository.GetItem<CmdbMaingroup>(type.maingroup_id);
                foreach (var column in _columns.Columns)
                {
                    if (column.CM_IT_MONITORING)
                    {
                        if (maingroup != null && maingroup.category_id == 14) // IT.MONITORING
                        {
                            column.Enabled = true;
                            column.Order = i++;
                        }
                        else
                        {
                            column.Enabled = false;
                        }
                    }
                    else if (column.BasePropertyId == 0 && column.PropertyId == 0)
                    {
                        column.Order = i++;
                    }
                    else
                    {
                        // A custom column's order is the running counter plus the property's index
                        // in the type's list, and the counter is not advanced: with i at 2 and the
                        // property at index 3 the order is 5. Properties the type lacks get
                        // Int32.MaxValue and are hidden.
                        var findCustom = customColumns.Where(arg => column.PropertyId == arg.property_id && column.BasePropertyId == arg.baseproperty_id);
                        if (findCustom.FirstOrDefault() != null)
                        {
                            column.Order = i + customColumns.IndexOf(findCustom.FirstOrDefault());
                            column.Enabled = true;
                        }
                        else
                        {
                            column.Order = Int32.MaxValue;
                            column.Enabled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the CMDB column set off the calling thread.
        /// </summary>
        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            return await Task.Run(() =>
            {
                return CmdbCiColumns.Create();
            });
        }


        /// <summary>
        /// A FilteredTypeId change reloads the columns for the new type and then re-evaluates the
        /// add-from-filter action. The order matters because the check walks ColumnsConfig.Columns.
        /// The FilteredTypeId setter raises only on a real change, so assigning the same id
        /// triggers neither step.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "FilteredTypeId")
            {
                await InitColumnsConfig();
                CheckCreateRecordFromTableFilter();
            }
        }

        /// <summary>
        /// Applies the layout saved for the current type under "ciType_" plus its id, the key that
        /// OnColumnsConfigSaved writes. Saved entries are matched to current columns by key, and
        /// entries with no match are ignored. A missing or empty entry, a null result or any
        /// deserialization error leaves configuredColumns null, which falls back to
        /// InitCiTypeConfig.
        /// </summary>
        protected override async Task LoadDefaultFilter(ColumnsConfig _columns)
        {
            await Task.Run(() =>
            {
                ColumnsConfig configuredColumns = null;
                var ciConfig = PrilatixRepository.GetItem<KeyValueDb>("key", "=", "ciType_" + FilteredTypeId.ToString());
                if (ciConfig != null && !String.IsNullOrEmpty(ciConfig.value))
                {
                    // Type names embedded in the JSON are honoured, and type resolution goes
                    // through TableFilter.ConfigTypeBinder.
                    var _serializeSettings = new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.Objects,
                        SerializationBinder = new TableFilter.ConfigTypeBinder()
                    };
                    try
                    {
                        configuredColumns = JsonConvert.DeserializeObject<ColumnsConfig>(ciConfig.value, _serializeSettings);
                        if (configuredColumns != null)
                        {
                            foreach (var savedItem in configuredColumns?.Columns)
                            {
                                var column = _columns.Columns.FirstOrDefault(arg => arg.key == savedItem.key);
                                if (column != null)
                                {
                                    column.Enabled = savedItem.Enabled;
                                    column.Order = savedItem.Order;
                                    // A saved width of 0 falls back to the column default and then
                                    // to 100: saved 0 with default 0 gives 100, saved 0 with
                                    // default 80 gives 80, and saved 150 gives 150.
                                    column.Width = savedItem.Width == 0 ? (column.DefaultWidth == 0 ? 100 : column.DefaultWidth) : savedItem.Width;
                                    // Quick filters are cleared rather than restored from the
                                    // saved layout.
                                    column.QuickFilter = "";
                                    column.QuickFilterExtraJoin = "";
                                    column.QuickFilterRecords = null;
                                }
                            }
                        }
                    }
                    catch
                    {
                        configuredColumns = null;
                    }
                }
                
                if (configuredColumns == null)
                {
                    InitCiTypeConfig(_columns);
                }
            });
        }

        /// <summary>
        /// Builds the two filter selectors. Each DbSelectToolItem gets six query strings: the
        /// table, the selected columns, two condition prefixes (ending in id and name) that keep
        /// rows whose deleted_at equals the zero date, the ordering and the id column.
        /// </summary>
        protected override void InitFilter()
        {
            Model.FilterItems = new List<BaseToolGroup>();

            Model.Maingroup = new SelectGroup { Title = Language.Translate("prilatix_select_maingroup"), Items = new List<SelectBaseItem>() };
            Model.MaingroupItem = new DbSelectToolItem
            {
                DbParams = new[]
                {
                    "CmdbMaingroup", 
                    "id, name as value", 
                    "datetime(CmdbMaingroup.deleted_at) = datetime('0001-01-01 00:00:00') AND id", 
                    "datetime(CmdbMaingroup.deleted_at) = datetime('0001-01-01 00:00:00') AND name", 
                    "ORDER BY name ASC", 
                    "id"
                },
                Placeholder = PrilatixApp.Config.MainGroup_title,
                Command = new Command { ExecuteCmd = async (object selectedItemId) => {
                    if (selectedItemId is int) {
                        int _id = (int)selectedItemId;
                        var currentMaingroupFilter = PrilatixRepository.GetItem<DbSetting>(15007);
                        // The values are compared as strings, so a missing setting also counts as
                        // a change. A new main group resets the saved type to 0 before Refresh
                        // reloads the filter, because the type list is then narrowed to that
                        // group.
                        if (currentMaingroupFilter?.value != _id.ToString()) {
                            PrilatixRepository.SaveItem(new DbSetting() { id = 15007, value = _id.ToString() });
                            PrilatixRepository.SaveItem(new DbSetting() { id = 15008, value = "0" });
                            await Refresh();
                        }
                    }
                } }
            };
            Model.Maingroup.Items.Add(Model.MaingroupItem);
            Model.FilterItems.Add(Model.Maingroup);

            Model.Type = new SelectGroup { Title = Language.Translate("prilatix_select_ci_type"), Items = new List<SelectBaseItem>() };
            Model.TypeItem = new DbSelectToolItem
            {
                DbParams = LoadTypeParams(),
                Placeholder = PrilatixApp.Config.CiTypes_title,
                Command = new Command
                {
                    ExecuteCmd = async (object selectedItemId) =>
                    {
                        if (selectedItemId is int) {
                            int _id = (int)selectedItemId;
                            var currentTypeFilter = PrilatixRepository.GetItem<DbSetting>(15008);
                            // Only the type setting is saved here; the main group is left
                            // unchanged.
                            if (currentTypeFilter?.value != _id.ToString()) {
                                PrilatixRepository.SaveItem(new DbSetting() { id = 15008, value = _id.ToString() });
                                await Refresh();
                            }
                        }
                    }
                }
            };
            Model.Type.Items.Add(Model.TypeItem);
            Model.FilterItems.Add(Model.Type);
        }

        /// <summary>
        /// Adds an auto-resolve option to the first settings group, if that group is a
        /// SegmentToolGroup. When the translation returns the key itself, a built-in title is used
        /// instead. The option's initial state is read from KeyValueDb for ColumnsConfigId, and
        /// toggling it writes the new bool back for the same id.
        /// </summary>
        protected override void InitSettings()
        {
            base.InitSettings();
            var autoResolveText = Language.Translate("auto_resolve_empty_conflict");
            var checkTool = new CheckToolItem
            {
                Title = autoResolveText == "auto_resolve_empty_conflict" ? "Automaticky riešiť konflikt prevzatím hodnoty, ktorá nie je prázdna" : autoResolveText,
                Command = new Command
                {
                    ExecuteCmd = obj =>
                    {
                        if (obj is bool) {
                            var doEnable = (bool)obj;
                            KeyValueDb.AutoResolveConflictToServer((int)ColumnsConfigId , doEnable);
                        }
                    }
                },
                Selected = KeyValueDb.AutoResolveConflictToServer((int)ColumnsConfigId)
            };
            var displayGroup = Model.SettingItems.FirstOrDefault() as SegmentToolGroup;
            displayGroup?.Items.Add(checkTool);
        }

        /// <summary>
        /// Loads the saved selections into the selectors, each falling back to 0 when the setting
        /// is missing or invalid. The main group is set before LoadTypeParams runs because that
        /// method reads it to narrow the type list. The final assignments go through the notifying
        /// setters, so a changed type id rebuilds the columns.
        /// </summary>
        protected override void RefreshFilter()
        {
            try
            {
                Model.MaingroupItem.SelectedItemId = Convert.ToInt32(PrilatixRepository.GetItem<DbSetting>(15007).value);
            }
            catch
            {
                Model.MaingroupItem.SelectedItemId = 0;
            }

            Model.TypeItem.DbParams = LoadTypeParams();
            try
            {
                Model.TypeItem.SelectedItemId = Convert.ToInt32(PrilatixRepository.GetItem<DbSetting>(15008).value);
            }
            catch
            {
                Model.TypeItem.SelectedItemId = 0;
            }
            FilteredMaingroupId = Model.MaingroupItem.SelectedItemId;
            FilteredTypeId = Model.TypeItem.SelectedItemId;
        }

        /// <summary>
        /// Returns the query strings for the type selector. With a main group chosen, only that
        /// group's types are listed; otherwise the list holds types with a non-null, non-zero main
        /// group. Both variants keep only rows whose deleted_at is the zero date.
        /// </summary>
        private string[] LoadTypeParams()
        {
            var maingroupId = Model.MaingroupItem.SelectedItemId;
            if (maingroupId > 0)
            {
                return new string[]{ 
                    "CmdbType", 
                    "id, name as value", 
                    string.Format("datetime(CmdbType.deleted_at) = datetime('0001-01-01 00:00:00') AND maingroup_id = {0} AND maingroup_id is not null AND id", maingroupId), 
                    string.Format("datetime(CmdbType.deleted_at) = datetime('0001-01-01 00:00:00') AND maingroup_id = {0} AND maingroup_id is not null AND name", maingroupId), 
                    "ORDER BY name ASC", 
                    "id"
                };
            }
            else
            {
                return new string[]{ 
                    "CmdbType", 
                    "id, name as value", 
                    "datetime(CmdbType.deleted_at) = datetime('0001-01-01 00:00:00') AND maingroup_id != 0 AND maingroup_id is not null AND  id", 
                    "datetime(CmdbType.deleted_at) = datetime('0001-01-01 00:00:00') AND maingroup_id != 0 AND maingroup_id is not null AND name", 
                    "ORDER BY name ASC", 
                    "id"
                };
            }
        }

        protected override void SetCounts()
        {
        }

        /// <summary>
        /// Adds the value of every ObjectReference row to the selection, skipping keys already
        /// there, and refreshes each row so its display follows.
        /// </summary>
        public void VeltanorAddAll()
        {
            
            foreach (IListItem item in Items)
            {
                if (item is ObjectReference obj) {
                    SetItemInVeltanorSelection(obj.Value);
                    obj.Refresh();
                }
            }
            VeltanorListEmpty = VeltanorWarehouseItems ==null || VeltanorWarehouseItems.Count ==0;
        }

        /// <summary>
        /// Empties the selection, then refreshes every ObjectReference row.
        /// </summary>
        public void VeltanorRemoveAll()
        {
            VeltanorWarehouseItems.Clear();
            foreach (IListItem item in Items)
            {
                if (item is ObjectReference obj) {
                    obj.Refresh();
                }
            }
            VeltanorListEmpty = VeltanorWarehouseItems ==null || VeltanorWarehouseItems.Count ==0;
        }


        /// <summary>
        /// Delegates to the main manager; the Veltanor selection is not consulted.
        /// </summary>
        public List<CmdbCi> GetSelectedAll()
        {
           return cmdbManager.GetSelectedAll();
        }

        /// <summary>
        /// Membership is checked by Key, not by reference; null is never a member.
        /// </summary>
        public bool IsItemInVeltanorSelection(IListItem item)
        {
            if (item == null) return false;
            return VeltanorWarehouseItems.Any<IListItem>(arg => arg.Key == item.Key);
        }

        public Eto.Forms.FilterCollection<IListItem> VeltanorWarehouseItems { get => Model.VeltanorWarehouseItems; }
        /// <summary>
        /// Both filter properties store into the model and raise only when the value changes; the
        /// FilteredTypeId notification is what triggers the column rebuild in OnPropertyChanged.
        /// </summary>
        public int FilteredMaingroupId { get => Model.FilteredMaingroupId; set { if (Model.FilteredMaingroupId != value) { Model.FilteredMaingroupId = value; OnPropertyChanged(); } } }
        public int FilteredTypeId { get => Model.FilteredTypeId; set { if (Model.FilteredTypeId != value) { Model.FilteredTypeId = value; OnPropertyChanged(); } } }


        /// <summary>
        /// Adds by Key, so a second item with the same key is ignored; null is ignored too.
        /// </summary>
        public void SetItemInVeltanorSelection(IListItem item)
        {
            if (item == null) return;
            if (!VeltanorWarehouseItems.Any<IListItem>(arg => arg.Key == item.Key))
            {
                VeltanorWarehouseItems.Add(item);
            }
            VeltanorListEmpty = VeltanorWarehouseItems ==null || VeltanorWarehouseItems.Count ==0;
        }

        /// <summary>
        /// Removes the entry with the same Key, if there is one, then refreshes the matching
        /// visible row so its display follows.
        /// </summary>
        public void UnsetItemInVeltanorSelection(IListItem item)
        {
            if (item == null) return;
            int i = VeltanorWarehouseItems.ToList().FindIndex(arg => arg.Key == item.Key);
            if (i >= 0)
            {
                VeltanorWarehouseItems.RemoveAt(i);
            }
            
            i = Items.ToList().FindIndex(arg => arg.Key == item.Key);
            if (i >= 0)
            {
                (Items.ElementAt(i) as ObjectReference).Refresh();
            }
            VeltanorListEmpty = VeltanorWarehouseItems ==null || VeltanorWarehouseItems.Count ==0;
        }

        /// <summary>
        /// Stores the column layout JSON under the current type's "ciType_" key, the entry
        /// LoadDefaultFilter reads back, so each type keeps its own layout.
        /// </summary>
        public override async Task OnColumnsConfigSaved(string json)
        {
            await Task.Run(() =>
            {
                PrilatixRepository.SaveItem(new KeyValueDb
                {
                    key = "ciType_" + FilteredTypeId.ToString(),
                    value = json
                }, false, true);
            });
        }

    }
}
