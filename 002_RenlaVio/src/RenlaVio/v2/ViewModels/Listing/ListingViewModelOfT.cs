/*
 * Implements list behaviour for one record type T: pages are loaded and searched through the
 * shared MainContentManager, records are saved through an IObjectService<T>, and the list reacts
 * to save, delete and sync notifications. Five TaskRunner instances each run one kind of
 * background job, and each public entry cancels the jobs it supersedes: Refresh cancels the other
 * four, Search cancels the incremental refresh and both reloads, and ReloadData and ReloadItems
 * cancel each other. The main load path runs from Refresh through RefreshInternal and Search to
 * SearchInternal, whose DataSet assignment makes the base class call ReloadItems, which rebuilds
 * Items. Handlers update ManagerCache under both an item's key and "advanced_" plus that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenlaVio.v2.Models;
using Prilatix;
using Eto.Forms;
using Prilatix.Utils;
using RenlaVio.v2.Views;
using RenlaVio.v2.Views.Detail;
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Listing
{
    /// <summary>
    /// View model responsible for handling list based data and user inputs
    /// </summary>
    public abstract class ListingViewModel<T> : ListingViewModel where T : class, IListItem,
                                                                        Prilatix.IDatabaseObject, IOfflineObject,
                                                                        new()
    {
        /// <summary>
        /// One runner per job kind. The constructor labels each one with the name of the method it
        /// serves.
        /// </summary>
        private TaskRunner<bool> refreshIfNeededRunner;
        private TaskRunner<bool> refreshRunner;
        private TaskRunner<bool> reloadDataRunner;
        private TaskRunner<bool> reloadItemsRunner;
        private TaskRunner<bool> searchhRunner;

        /// <summary>
        /// Creates new item and returns it
        /// </summary>
        protected abstract Task<T> CreateReturnItem(bool notify = true);

        /// <summary>
        /// Contains service for communication with server
        /// </summary>
        protected RenlaVio.v2.Services.IObjectService<T> service { get; set; }

        /// <summary>
        /// Model
        /// </summary>
        private Models.IListingModel Model => _model;

        /// <summary>
        /// Passes the manager to the base class and creates the five runners before any job can
        /// start.
        /// </summary>
        public ListingViewModel(Prilatix.MainContentManager _service) : base(_service)
        {
            refreshIfNeededRunner = new TaskRunner<bool> {Debug = nameof(RefreshIfNeeded)};
            refreshRunner = new TaskRunner<bool> {Debug = nameof(Refresh)};
            searchhRunner = new TaskRunner<bool> {Debug = nameof(Search)};
            reloadItemsRunner = new TaskRunner<bool> {Debug = nameof(ReloadItems)};
            reloadDataRunner = new TaskRunner<bool> {Debug = nameof(ReloadData)};
        }

        /// <summary>
        /// Caches form for detail view to make it open faster
        /// </summary>
        public override void CacheFormView()
        {
            Views.DetailTabFormCache.CacheForm<T>();
        }

        /// <summary>
        /// Check that there is at least 2 items to save
        /// </summary>
        public override async Task<bool> CanMultiSave()
        {
            // True when the service reports more than one unsynced record, or when more than one
            // cached form, ignoring "advanced" entries, holds a New or Edited T. The two counts
            // are not added, so one unsynced record plus one edited cached form gives false. A
            // null ManagerCache yields a null count, which compares as false.
            return await Task.Run(async () =>
            {
                List<T> items = await service.GetNotSynced();
                int? unsyncedCount = ManagerCache?.Where(arg => !arg.Key.StartsWith("advanced") && arg.Value.RefItem is T && ((((T)arg.Value.RefItem).mobile_sync == Enums.ObjectStatus.New || ((T)arg.Value.RefItem).mobile_sync == Enums.ObjectStatus.Edited))).Count();

                return items is {Count: > 1} || unsyncedCount > 1;
            });
        }

        /// <summary>
        /// Gets new copy of object and copies current state
        /// </summary>
        public override IOfflineObject CopyObject(IOfflineObject original)
        {
            // A JSON round trip produces a separate T instance, and ObjectUtils.CopyProperties
            // then copies the original's properties onto it. CreateItem opens such a copy, so the
            // form does not share the instance handed to the list.
            T newItem = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(original));
            ObjectUtils.CopyProperties(original, newItem);
            return newItem;
        }

        /// <summary>
        /// Calls  service to create new item from filter
        /// </summary>
        public override Task CreateItemFromFilter()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Calls  service to create new item
        /// </summary>
        public override async Task CreateItemForBulkEdit()
        {
            // Refreshes only when an item was actually created.
            T item = await CreateReturnItem();
            if (item != null)
            {
                await Refresh();
            }
        }

        /// <summary>
        /// Calls  service to create new item
        /// </summary>
        public override async Task CreateItem()
        {
            // Filter-row mode is handled entirely by CreateItemFromFilter.
            if (NewRecordType == KeyValueDb.NewRecordViewType.FilterRow)
            {
                await CreateItemFromFilter();
                return;
            }

            // A null result means nothing was created, and the method stops.
            var item = await CreateReturnItem();
            if (item == null)
            {
                return;
            }

            // New records at the end jump to the page that starts at the last page-size boundary.
            // Example: TotalRecords 60 and PerPage 25 give 60 - 10 = 50. TotalRecords is the count
            // from before this refresh.
            if (KeyValueDb.NewRecordsPosition((int)ColumnsConfigId) == KeyValueDb.NewRecordPosition.End)
            {
                manager.LimitOffset = TotalRecords - (TotalRecords % PerPage);
            }
            else
            {
                manager.LimitOffset = 0;
            }

            await Refresh();
            switch (NewRecordType)
            {
                case Prilatix.KeyValueDb.NewRecordViewType.Tab:
                    // Tab and modal modes open a copy of the new object; the modal call passes
                    // true.
                    await navigationService.OpenObject(CopyObject(item));
                    break;
                case Prilatix.KeyValueDb.NewRecordViewType.Modal:
                    await navigationService.OpenObject(CopyObject(item), true);
                    break;
                case Prilatix.KeyValueDb.NewRecordViewType.RightPanel:
                    // Waits 750 ms so the row rebuild started by the refresh can run, then looks
                    // up the new record's row by key. If the row is not there yet, nothing is
                    // selected.
                    await Task.Delay(750);
                    var dialogRow = Items.FirstOrDefault(arg => arg?.Key == item.Key);
                    if (dialogRow is ObjectReference dialogReference)
                    {
                        // Selection and the switch to detail mode happen on the UI thread, and the
                        // mode is set only when it differs.
                        Application.Instance.Invoke(() =>
                                                    {
                                                        SelectedItem = dialogReference;
                                                        if (ViewMode !=
                                                            ListingDetailContainer.Mode.Detail)
                                                        {
                                                            ViewMode =
                                                                ListingDetailContainer.Mode
                                                                                      .Detail;
                                                        }

                                                    });
                    }

                    break;
                case Prilatix.KeyValueDb.NewRecordViewType.Row:
                    // Row mode switches bulk edit on before selecting the new row. The BulkEdit
                    // setter refuses this for non-gold users.
                    BulkEdit = true;
                    await Task.Delay(750);
                    var row = Items.FirstOrDefault(arg => arg?.Key == item.Key);
                    if (row is ObjectReference rowReference)
                    {
                        Application.Instance.Invoke(() => { SelectedItem = rowReference; });
                    }

                    break;
                case Prilatix.KeyValueDb.NewRecordViewType.FilterRow:
                    BulkEdit = true;
                    await Task.Delay(750);
                    var row2 = Items.FirstOrDefault(arg => arg?.Key == item.Key);
                    if (row2 is ObjectReference rowReference2)
                    {
                        Application.Instance.Invoke(() => { SelectedItem = rowReference2; });
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Fills new item with values of single-value quick filters and saves it
        /// </summary>
        protected async Task AddFromFilter(ObjectBaseManager manager, T item)
        {
            // For every column whose quick filter has exactly one record, writes that value into
            // the new item's form cell. The item is then saved locally, the page for new records
            // is chosen, the list refreshes and the item's row is selected. Columns with no edit
            // cell, a disabled cell, or a cell whose ReadOnly check returns true are skipped.
            foreach (var column in ColumnsConfig.Columns)
            {
                if (column.QuickFilterRecords != null && column.QuickFilterRecords.Count == 1)
                {
                    if (column.EditField != null || column.EditCustomField != null)
                    {
                        FormCell field = null;
                        if (column.EditField != null)
                        {
                            field = column.EditField?.Invoke(manager);
                        }

                        // When a column defines both editors, the custom field replaces the one
                        // from EditField.
                        if (column.EditCustomField != null)
                        {
                            field = column.EditCustomField?.Invoke(manager, column.PropertyId,
                                                                column.BasePropertyId);
                        }

                        if (field != null)
                        {
                            if (field.IsEnabled)
                            {
                                bool enabled = true;
                                if (field.ReadOnly != null && field.ReadOnly(false))
                                {
                                    enabled = false;
                                }

                                if (enabled)
                                {
                                    object value = column.QuickFilterRecords[0].Value;
                                    // Long values are narrowed to int when they fit: 42L becomes
                                    // 42. 5,000,000,000 throws OverflowException, which is caught,
                                    // so the value stays a long.
                                    if (value is long val)
                                    {
                                        try
                                        {
                                            value = Convert.ToInt32(val);
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    await field.SaveValue(value);
                                    // The cell's view gets the value too, and is flagged
                                    // HasChanged when it is a FieldBase that reports a change.
                                    if (field.View is { })
                                    {
                                        field.View.Data = value;
                                        if (field.View is Views.FormField.FieldBase &&
                                            ((Views.FormField.FieldBase) field.View).CheckValueChanged())
                                        {
                                            ((Views.FormField.FieldBase) field.View).HasChanged = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }


            // Saved on a worker thread with notification on and timestamps reset.
            await Task.Run(async () => { await SaveLocal(item, true, true); });
            if (KeyValueDb.NewRecordsPosition((int)ColumnsConfigId) == KeyValueDb.NewRecordPosition.End)
            {
                // Same page rule as CreateItem: 60 records with 25 per page gives offset 50.
                this.manager.LimitOffset = TotalRecords - (TotalRecords % PerPage);
            }
            else
            {
                this.manager.LimitOffset = 0;
            }

            await Refresh();
            await Task.Delay(750);
            var tempRow = Items.FirstOrDefault(arg => arg?.Key == item.Key);
            if (tempRow is ObjectReference rowReference)
            {
                Application.Instance.Invoke(() => { SelectedItem = rowReference; });
            }
        }

        /// <summary>
        /// Deletes object
        /// </summary>
        public override async Task DeleteItem(IListItem item)
        {
            // Only items of type T are deleted; other items are ignored.
            if (item is T origItem)
            {
                await service.DeleteLocal(origItem);
            }
        }

        /// <summary>
        /// Saves multiple items
        /// </summary>
        public override async Task MultiSave()
        {
            await Task.Run(async () =>
            {
                try
                {
                    // Offline, only a warning is set. The finally block still runs and clears both
                    // flags.
                    if (!Prilatix.InternetAccess.HasInternetAccess)
                    {
                        WarningNotification = Prilatix.Language.Translate("not_available_in_offline");
                        return;
                    }

                    Application.Instance.Invoke(() =>
                    {
                        IsMultiSaving = true;
                        IsLoading = true;
                    });

                    // The service's unsynced records are merged with New or Edited objects held by
                    // cached forms. A cached object replaces the record with the same id;
                    // otherwise it is appended. Example: the service returns ids 3 and 5 and
                    // cached forms hold 5 and 8, giving 3, the cached 5, and 8.
                    List<T> items = await service.GetNotSynced();
                    IEnumerable<T> _itemsToSync =  ManagerCache?.Where(arg => !arg.Key.StartsWith("advanced") && arg.Value.RefItem is T && ((((T)arg.Value.RefItem).mobile_sync == Enums.ObjectStatus.New || ((T)arg.Value.RefItem).mobile_sync == Enums.ObjectStatus.Edited))).Select(arg => (T)arg.Value.RefItem);
                    if (_itemsToSync != null)
                    {
                        foreach (var item in _itemsToSync)
                        {
                            int index = items.FindIndex(arg => arg.id == item.id);
                            if (index >= 0)
                            {
                                items[index] = item;
                            }
                            else
                            {
                                items.Add(item);
                            }
                        }
                    }

                    List<T> toSync = new List<T>();
                    foreach (var item in items)
                    {
                        // Valid records get a loading indicator on their row and join the batch.
                        // Invalid ones are marked as failed with the required-fields message and
                        // saved locally without notification, and their indicator shows only
                        // during that save.
                        if (ValidateRequiredFields(item))
                        {
                            int rowIndex = Items.ToList().FindIndex(arg => arg.Key == item.Key);
                            if (rowIndex >= 0)
                            {
                                if (Items[rowIndex] is ObjectReference row)
                                {
                                    row.IsLoading = true;
                                }
                            }

                            toSync.Add(item);
                        }
                        else
                        {
                            ObjectReference objRef = null;
                            int rowIndex = Items.ToList().FindIndex(arg => arg.Key == item.Key);
                            if (rowIndex >= 0)
                            {
                                if (Items[rowIndex] is ObjectReference)
                                {
                                    objRef = Items[rowIndex] as ObjectReference;
                                }
                            }

                            if (objRef != null)
                            {
                                objRef.IsLoading = true;
                            }

                            item.auto_sync_failed = true;
                            item.post_error = Prilatix.Language.Translate("prilatix_fill_required_fields_lbl");
                            await SaveLocal(item, false);
                            if (objRef != null)
                            {
                                objRef.IsLoading = false;
                            }

                            objRef = null;
                        }
                    }

                    // Sends the whole batch in one call. Nothing here clears the batch rows'
                    // loading flags; ObjectSaved and ObjectSavedLocal do that.
                    await service.MultiSave(toSync);
                }
                finally
                {
                    // Runs on every exit path, including the offline return and exceptions, so
                    // IsMultiSaving and IsLoading are reset on the UI thread.
                    Application.Instance.Invoke(() =>
                    {
                        IsMultiSaving = false;
                        IsLoading = false;
                    });
                }
            });
        }

        /// <summary>
        /// Re-sync single row
        /// </summary>
        public override async Task ReSyncItem(IListItem item)
        {
            // Marks the row as loading before asking the service to resync. The save notification
            // handlers clear the indicator.
            if (item is T obj)
            {
                int rowIndex = Items.ToList().FindIndex(arg => arg.Key == obj.Key);
                if (rowIndex >= 0)
                {
                    if (Items[rowIndex] is ObjectReference row)
                    {
                        row.IsLoading = true;
                    }
                }

                await service.Resync(obj);
            }
        }

        /// <summary>
        /// Save single row
        /// </summary>
        public override async Task<(bool success, string message)> Save(IListItem item, bool silent = false)
        {
            bool retVal = false;
            var returnMsg = "";
            if (item is T obj)
            {
                ObjectReference objRef = null;
                int rowIndex = Items.ToList().FindIndex(arg => arg.Key == obj.Key);
                if (rowIndex >= 0)
                {
                    if (Items[rowIndex] is ObjectReference row)
                    {
                        objRef = row;
                        row.IsLoading = true;
                        // A row already being sent returns success at once without a second send,
                        // so repeated auto-saves of one record collapse into the one in flight.
                        // The row is still marked loading.
                        if (objRef.IsSendingToServer)
                        {
                            return (true, "");
                        }
                    }
                }

                // Valid items are flagged as sending, which ObjectSaved later clears, and passed
                // to the service. The server outcome arrives through ObjectSaved, and this path
                // returns (false, "").
                if (ValidateRequiredFields(item))
                {
                    if (objRef != null)
                    {
                        objRef.IsSendingToServer = true;
                    }

                    await service.Save(obj, silent);
                }
                else
                {
                    // Invalid items wait 100 ms, are marked as failed with the required-fields
                    // message and are saved locally instead, notifying unless silent. The result
                    // of that local save is returned.
                    await Task.Delay(100);
                    obj.auto_sync_failed = true;
                    obj.post_error = Prilatix.Language.Translate("prilatix_fill_required_fields_lbl");
                    return await SaveLocal(obj, !silent);
                }
            }

            // Items that are not T also end here, with (false, "").
            return (retVal, returnMsg);
        }

        /// <summary>
        /// Save local single row
        /// </summary>
        public override async Task<(bool success, string message)> SaveLocal(IListItem item, bool notify = true,
                                                          bool resetTimestamps = false)
        {
            // Returns (true, translated confirmation) after the service's local save, (false,
            // "null") for an item that is not T, and (false, the exception message) when the save
            // throws.
            try
            {
                if (item is T obj)
                {
                    await service.SaveLocal(obj, notify, resetTimestamps);
                    return (true, Prilatix.Language.Translate("saved_to_local_db"));
                }

                return (false, "null");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Call when object is deleted
        /// Refreshes data in table
        /// </summary>
        protected override async void ObjectDeletedLocal(object sender, Prilatix.IDatabaseObject e)
        {
            // Ignores deletions of other types. A deletion whose row is visible runs a full
            // Refresh. Both form-manager entries for the id are then dropped, so later validation
            // and saves do not find the deleted object's form.
            if (e is T _t)
            {
                int rowIndex = Items.ToList().FindIndex(arg => arg.Key == e.id.ToString());
                if (rowIndex >= 0)
                {
                    await Refresh();
                }

                if (ManagerCache.TryGetValue(e.id.ToString(), out var manager))
                {
                    ManagerCache.Remove(e.id.ToString());
                }

                if (ManagerCache.TryGetValue(("advanced_" + e.id.ToString()), out var manager_adv))
                {
                    ManagerCache.Remove(("advanced_" + e.id.ToString()));
                }
            }
        }

        /// <summary>
        /// Call when object is saved on server 
        /// Sync relevant data in table and in detail
        /// </summary>
        protected override void ObjectSaved(object sender, ObjectSavedEventArgs e)
        {
            if (e.Object is T _t)
            {
                // Cancels the pending incremental refresh first; a new one starts below when the
                // save succeeded.
                CancelRefreshIfNeeded();

                // When the event asks for a refresh, cached managers receive the saved object. If
                // the saved id differs from OriginalId they are re-keyed: OriginalId 7 saved as id
                // 120 moves key "7" to "120" and "advanced_7" to "advanced_120".
                if (e.Refresh)
                {
                    if (ManagerCache.TryGetValue(e.OriginalId.ToString(), out var manager))
                    {
                        manager.SetObject(_t, true);
                        if (e.OriginalId != e.Object.id)
                        {
                            ManagerCache.Remove(e.OriginalId.ToString());
                            ManagerCache.TryAdd(e.Object.id.ToString(), manager);
                        }
                    }

                    if (ManagerCache.TryGetValue(("advanced_" + e.OriginalId.ToString()), out var manager_adv))
                    {
                        manager_adv.SetObject(_t, true);
                        if (e.OriginalId != e.Object.id)
                        {
                            ManagerCache.Remove(("advanced_" + e.OriginalId.ToString()));
                            ManagerCache.TryAdd(("advanced_" + e.Object.id.ToString()), manager_adv);
                        }
                    }
                }

                ObjectReference objRef = null;
                // The row is found by its original key, and its sending flag is cleared so Save
                // can send it again.
                int rowIndex = Items.ToList().FindIndex(arg => arg.Key == e.OriginalId.ToString());
                if (rowIndex >= 0)
                {
                    if (Items[rowIndex] is ObjectReference row)
                    {
                        objRef = row;
                        objRef.IsSendingToServer = false;
                    }
                }

                // When the saved object is selected, a successful server save that did not fall
                // back to a local save marks the old selection Unmodified. The saved object then
                // replaces the selection on the UI thread.
                if (SelectedObject?.Key == e.OriginalId.ToString())
                {
                    if (SelectedObject is IOfflineObject off)
                    {
                        if (e.Success && !e.SavedLocal)
                        {
                            off.mobile_sync = Prilatix.Enums.ObjectStatus.Unmodified;
                        }
                    }

                    Application.Instance.Invoke(() => { SelectedObject = _t; });
                }

                if (objRef != null)
                {
                    objRef.IsLoading = false;
                    if (objRef.Value != _t)
                    {
                        objRef.Value = _t;
                    }
                }

                // Only successful saves start an incremental refresh.
                if (e.Success)
                {
                    RefreshIfNeeded();
                }

                // Unless silent: a success saved only locally shows a warning, a server success
                // shows a success message, and a failure shows an error prefixed with the record's
                // text.
                if (!e.Silent)
                {
                    if (e.Success)
                    {
                        if (e.SavedLocal)
                        {
                            WarningNotification = e.Message;
                        }
                        else
                        {
                            SuccessNotification = e.Message;
                       }                        
                    }
                    else
                    {
                        ErrorNotification = ((e.Object as IListItem)?.Text) + "\n" + e.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Call when object is saved locally
        /// Sync relevant data in table and in detail
        /// </summary>
        protected override void ObjectSavedLocal(object sender, Prilatix.IDatabaseObject e)
        {
            // Skips saves raised by this list's own service or by the detail view's service, so
            // only saves coming from elsewhere are pulled into the list.
            if (sender == service)
            {
                return;
            }

            if (DetailViewModel is ViewModels.Detail.DetailViewModel<T> detail)
            {
                if (detail.Service == sender)
                {
                    return;
                }
            }

            if (e is T _t)
            {
                if (e is IListItem newItem)
                {
                    if (sender == service)
                    {
                        if (_t.mobile_sync == Prilatix.Enums.ObjectStatus.New &&
                            _t.created_at_local == _t.updated_at_local)
                        {
                            //wait for server response
                            return;
                        }
                    }

                    // Cancels the pending incremental refresh, then pushes the new object into
                    // both cached form managers and into the matching row. The row's loading flag
                    // is cleared, the row is refreshed, and a new incremental refresh starts.
                    CancelRefreshIfNeeded();
                    if (ManagerCache.TryGetValue(e.id.ToString(), out var manager))
                    {
                        manager.SetObject(newItem, true);
                    }

                    if (ManagerCache.TryGetValue(("advanced_" + e.id.ToString()), out var manager_adv))
                    {
                        manager_adv.SetObject(newItem, true);
                    }

                    int rowIndex = Items.ToList().FindIndex(arg => arg.Key == e.id.ToString());
                    if (rowIndex >= 0)
                    {
                        if (Items[rowIndex] is ObjectReference objRef)
                        {
                            objRef.Value = newItem;
                            objRef.IsLoading = false;
                            objRef?.Refresh();
                        }
                    }

                    RefreshIfNeeded();
                }
            }
        }

        /// <summary>
        /// Event when sync is completed
        /// </summary>
        protected override async void SyncCompleted(object sender, string e)
        {
            // An empty argument with RefreshRequested set, outside a multi-save, consumes the
            // request with one full Refresh. Otherwise, an empty argument outside a multi-save, or
            // an argument containing any of this list's sync keys, reloads changed rows and then
            // checks whether the page itself changed. Exceptions are swallowed because an async
            // void handler would not pass them to the notifier.
            try
            {
                if (!IsMultiSaving && string.IsNullOrEmpty(e) && RefreshRequested)
                {
                    RefreshRequested = false;
                    await Refresh();
                    return;
                }

                if (!IsMultiSaving && string.IsNullOrEmpty(e) || Model.PrilatixSyncKey.Any(arg => e.Contains(arg)))
                {
                    await ReloadData();
                    await RefreshIfNeeded();
                }
            }
            catch
            {}
        }

        /// <summary>
        /// Refreshes virtual field for new item
        /// Can be used if some field/property needs to be refreshed
        /// </summary>
        protected override void RefreshVirtualField(IListItem oldItem, IListItem newItem) 
        {
            // Forwards to the typed overload only when both items are T.
            if (oldItem is T _oldT && newItem is T _newT)
            {
                RefreshVirtualField(_oldT, _newT);
            }
        }


        /// <summary>
        /// Refreshes virtual field for new item
        /// Can be used if some field/property needs to be refreshed
        /// </summary>
        protected virtual bool RefreshVirtualField(T originalItem, T newItem)
        {
            // The base version returns false. An override that returns true makes
            // ReloadDataInternal replace the row's object with the reloaded one even when
            // UPDATED_AT is unchanged.
            return false;

        }

        /// <summary>
        /// Validates that required fields are filled
        /// </summary>
        protected virtual bool ValidateRequiredFields(IListItem item)
        {
            // Both the main form manager and the "advanced_" one must pass their checks. An item
            // with no cached form counts as valid, so its fields are not checked here.
            bool retValue = true;
            bool valid = true;
            if (ManagerCache.TryGetValue(item.Key, out var manager))
            {
                retValue = manager.CheckRequiredFields();
            }

            if (ManagerCache.TryGetValue(("advanced_" + item.Key), out var manager_adv))
            {
                valid = manager_adv.CheckRequiredFields();
            }

            return retValue && valid;
        }

        private async Task<bool> RefreshIfNeededInternal(System.Threading.CancellationToken token)
        {
            bool refreshNeeded = false;
            // In bulk edit the list is left alone, returning false, unless this list's
            // auto-refresh setting for bulk edit is on.
            if (BulkEdit && !KeyValueDb.AutoRefreshBulkEdit((int)ColumnsConfigId))
            {
                return refreshNeeded;
            }

            // Polls every 50 ms until no row shows a loading indicator, so rows waiting on a save
            // are not compared or replaced. Cancellation ends the wait by throwing.
            bool? isLoading = true;
            while (isLoading ?? false)
            {
                token.ThrowIfCancellationRequested();
                isLoading = Items?.OfType<ObjectReference>().Any(arg => arg.IsLoading);
                await Task.Delay(50);
            }

            token.ThrowIfCancellationRequested();
            // Reruns the manager's search with the current text, tag and ignore-filter flag to get
            // the page as it stands now, without touching Items.
            manager.Refresh();
            token.ThrowIfCancellationRequested();
            int total = manager.PerformSearch(SearchText, FilterTagId, IgnoreFilter, false);
            token.ThrowIfCancellationRequested();
            manager.SetSearchResult(SearchText);

            token.ThrowIfCancellationRequested();
            int from = manager.LimitOffset;
            // Example: offset 50, limit 25 and total 60 give from 50 and to 60.
            int to = Math.Min(manager.LimitOffset + manager.limit, total);
            var oldData = Items?.OfType<ObjectReference>()
                               .Where(arg => (arg.Value) is T)
                               .Select(arg => (T) (arg.Value)).ToList();
            var newData = (manager.DataSet as System.Collections.IEnumerable).OfType<T>().ToList();
            if (oldData == null)
            {
                oldData = new List<T>();
            }

            if (newData == null)
            {
                newData = new List<T>();
            }

            // Compares the displayed objects with the fresh page by position. A different id or
            // UPDATED_AT at any index, an extra new entry, or a different count means the page
            // must be replaced.
            if (oldData.Count == newData.Count)
            {
                for (int i = 0, count = newData.Count; i < count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var newItem = newData.ElementAtOrDefault(i);
                    var originalItem = oldData.ElementAtOrDefault(i);
                    if (newItem != null && originalItem != null)
                    {
                        if (originalItem.id != newItem.id)
                        {
                            refreshNeeded = true;
                            oldData.Insert(i, newItem);
                        }
                        else if (originalItem.UPDATED_AT != newItem.UPDATED_AT)
                        {
                            refreshNeeded = true;
                            oldData[i] = newItem;
                        }
                    }
                    else if (newItem != null)
                    {
                        refreshNeeded = true;
                        oldData.Insert(i, newItem);
                    }
                }
            }
            else
            {
                refreshNeeded = true;
            }

            if (refreshNeeded)
            {
                token.ThrowIfCancellationRequested();
                // IsLoading is set on the UI thread before DataSet is assigned. The DataSet
                // assignment makes the base class rebuild Items through ReloadItems.
                await Application.Instance.InvokeAsync(() =>
                                                       {
                                                           IsLoading = true;
                                                       });
                token.ThrowIfCancellationRequested();
                DataSet = newData;
                TotalRecords = total;
                FromRecords = from;
                ToRecords = to;
                await Application.Instance.InvokeAsync(() =>
                {
                    SetCounts();
                    // Builds the pagination text from the translated from, to and total labels
                    // with the numbers computed above, for example 50, 60 and 60.
                    PaginationString = Prilatix.Language.Translate("prilatix_default_from") + ": " + FromRecords.ToString() + "   " + Prilatix.Language.Translate("prilatix_default_to") + ": " + ToRecords.ToString() + "   " + Prilatix.Language.Translate("prilatix_default_total") + ": " + TotalRecords.ToString();
                    IsLoading = false;
                });
            }

            return refreshNeeded;
        }

        private async Task<bool> ReloadDataInternal(System.Threading.CancellationToken token)
        {
            // Waits the same way as RefreshIfNeededInternal until no row is loading.
            bool? isLoading = true;
            while (isLoading ?? false)
            {
                token.ThrowIfCancellationRequested();
                isLoading = Items?.OfType<ObjectReference>().Any(arg => arg.IsLoading);
                await Task.Delay(50);
            }

            await Task.Run(() =>
            {
                // Asks the manager to reload the objects currently shown and walks the results on
                // a worker thread. When a row's stored UPDATED_AT differs from the reloaded one,
                // the row, both cached form managers and a matching selection all receive the new
                // object.
                foreach (var item in manager.ReloadItems<T>(Items
                                                           .Where(arg => arg is ObjectReference objRef &&
                                                                         objRef.Value is
                                                                             IDatabaseObject).Select(arg =>
                                                                     (arg as ObjectReference).Value as
                                                                         IDatabaseObject)))
                {
                    token.ThrowIfCancellationRequested();
                    var originalItem = Items.FirstOrDefault(arg => arg.Key == item.Key);
                    if (originalItem != null)
                    {
                        if (originalItem is ObjectReference originalRow && originalRow.Value is IOfflineObject origObj)
                        {
                            if (origObj.UPDATED_AT != item.UPDATED_AT)
                            {
                                originalRow.Value = (IListItem) item;
                                if (ManagerCache.TryGetValue(item.Key, out var manager))
                                {
                                    manager.SetObject((IListItem) item, true);
                                    // The "advanced_" manager is updated only when a main manager
                                    // exists for the same key.
                                    if (ManagerCache.TryGetValue(("advanced_" + item.Key), out var manager_adv))
                                    {
                                        manager_adv.SetObject((IListItem) item, true);
                                    }
                                }

                                if (item.Key == SelectedObject?.Key)
                                {
                                    Application.Instance.Invoke(() => { SelectedObject = (IListItem) item; });
                                }
                            }
                        }
                    }

                    if (originalItem is ObjectReference refItem)
                    {
                        // Separately, when RefreshVirtualField reports a change, the row and its
                        // managers receive the reloaded object even if UPDATED_AT matched.
                        if (refItem.Value is T refItemObj &&
                            RefreshVirtualField(refItemObj, item))
                        {
                                refItem.Value = (IListItem) item;
                                if (ManagerCache.TryGetValue(item.Key, out var manager))
                                {
                                    manager.SetObject((IListItem) item, true);
                                    if (ManagerCache.TryGetValue(("advanced_" + item.Key), out var manager_adv))
                                    {
                                        manager_adv.SetObject((IListItem) item, true);
                                    }

                                }

                                if (item.Key == SelectedObject?.Key)
                                {
                                    Application.Instance.Invoke(() => { SelectedObject = (IListItem) item; });
                                }
                        }
                    }
                }
            });


            // Returns false when cancelled after the loop; cancellation inside the loop throws
            // instead.
            return !token.IsCancellationRequested;
        }

        private async Task<bool> ReloadItemsInternal(System.Threading.CancellationToken token)
        {
            await Application.Instance.InvokeAsync(() =>
                                                   {
                                                       // IsDataSetReloading makes the SelectedItem setter
                                                       // ignore assignments until the rebuild ends. A
                                                       // RowHeight of 0 marks the single empty placeholder
                                                       // row left by an empty result, and that row is
                                                       // cleared once real data arrives.
                                                       IsDataSetReloading = true;
                                                       if (RowHeight == 0 && DataSet.Count > 0)
                                                       {
                                                           Items.Clear();
                                                       }
                                                   });
            // A newer reload can cancel this one during the 200 ms pause, before any row is
            // touched.
            await Task.Delay(200);
            if (token.IsCancellationRequested)
            {
                return false;
            }

            // The rebuild is queued on the application dispatcher at Render priority, and
            // cancellation is checked on each row.
            PrilatixApplication.PrilatixInstance.RunDispatcherPriority(() =>
            {
                int visibleRows = 0;
                foreach (object obj in DataSet)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    visibleRows++;
                    IListItem item = obj as IListItem;
                    IListItem refObject = obj as IListItem;
                    if (refObject != null)
                    {
                        if (ManagerCache.TryGetValue(refObject.Key, out var manager))
                        {
                            // A cached form holding a locally changed object, one that is not
                            // Unmodified, wins over the database copy: the row shows the form's
                            // object after its virtual fields are refreshed. Otherwise the fresh
                            // object is pushed into the main and "advanced_" managers.
                            if (manager.RefItem is IOfflineObject _obj && _obj.mobile_sync != Enums.ObjectStatus.Unmodified)
                            {
                                RefreshVirtualField(manager.RefItem, item);
                                item = manager.RefItem;
                            }
                            else
                            {
                                manager.SetObject(item, true);
                                if (ManagerCache.TryGetValue(("advanced_" + refObject.Key), out var manager_adv))
                                {
                                    manager_adv.SetObject(item, true);
                                }
                            }
                        }
                    }

                    // Keeps the selection on the current instance: the selected row's Value when a
                    // row is selected, otherwise SelectedObject.
                    if (SelectedItem != null)
                    {
                        if (item.Key == SelectedItem.Key)
                        {
                            SelectedItem.Value = item;
                        }
                    }
                    else if (item.Key == SelectedObject?.Key)
                    {
                        SelectedObject = item;
                    }

                    // Rows are reused by position and only added or removed at the end. Example: 3
                    // existing rows and 5 objects update rows 0 to 2 and add two. 5 rows and 2
                    // objects update rows 0 and 1 and remove rows 4, 3 and 2 in that order.
                    if (Items.Count < visibleRows)
                    {
                        Items.Add(new ObjectReference { Value = item});
                    }
                    else
                    {
                        (Items[(visibleRows - 1)] as ObjectReference).Value =
                            item;
                    }
                }

                if (visibleRows < Items.Count)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    for (int i = Items.Count - 1; i >= visibleRows; i--)
                    {
                        Items.RemoveAt(i);
                    }
                }

                // An empty result leaves one empty ObjectReference and sets RowHeight to 0. The
                // next non-empty result restores the stored row height.
                if (Items.Count == 0)
                {
                    Items.Add(new ObjectReference());
                    RowHeight = 0;
                }
                else
                {
                    if (RowHeight == 0)
                    {
                        RowHeight = KeyValueDb.RowHeight((int)ColumnsConfigId);
                    }
                }

                // Tells the view to reload the table, ends reload mode, then re-raises
                // SelectedKey.
                ViewCmd = Models.IListingModel.ListtingCommands.ReloadTable;
                IsDataSetReloading = false;
                OnPropertyChanged(nameof(SelectedKey));
            }, IPrilatixApplication.DispatcherPriority.Render);

            return !token.IsCancellationRequested;
        }

        /// <summary>
        /// Refreshes dataset if there are new items
        /// </summary>
        protected async Task<bool> RefreshIfNeeded()
        {
            // The internal task starts as soon as its argument is evaluated, with the runner's
            // token at that moment, and is then handed to the runner. The method returns true
            // whether or not a refresh happened.
            await this.refreshIfNeededRunner.RunSingleTask(
                RefreshIfNeededInternal(refreshIfNeededRunner.CancellationToken));
            return true;
        }


        /// <summary>
        /// Reloads shown items that were changed
        /// </summary>
        protected async Task ReloadData()
        {
            // Cancels a running row rebuild first. ReloadItems cancels this job in turn, so
            // starting either one stops the other.
            CanceReloadItems();
            await this.reloadDataRunner.RunSingleTask(ReloadDataInternal(reloadDataRunner.CancellationToken));
        }

        /// <summary>
        /// Re-links data-set to items. If object in data-set is created/updated reference in items is updated     
        /// </summary>
        protected override async Task ReloadItems()
        {
            try
            {
                // Failures, including cancellation by a newer rebuild, are swallowed.
                CanceReloadData();
                await this.reloadItemsRunner.RunSingleTask(ReloadItemsInternal(reloadItemsRunner.CancellationToken));
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Searches data
        /// </summary>
        protected override async Task Search()
        {
            // A search supersedes the incremental refresh and both reload jobs.
            CancelRefreshIfNeeded();
            CanceReloadData();
            CanceReloadItems();
            await this.searchhRunner.RunSingleTask(SearchInternal(searchhRunner.CancellationToken));
        }
        protected async Task<bool> SearchInternal(System.Threading.CancellationToken token)
        {
            await Task.Run(() =>
            {
                Application.Instance.Invoke(() =>
                {
                    IsLoading = true;
                });
                // PerformSearch returns the total match count, and the range is derived from it:
                // offset 25, limit 25 and total 40 give from 25 and to 40.
                TotalRecords = manager.PerformSearch(SearchText, FilterTagId, IgnoreFilter, false);
                token.ThrowIfCancellationRequested();
                FromRecords = manager.LimitOffset;
                ToRecords = Math.Min(manager.LimitOffset + manager.limit, TotalRecords);
                Application.Instance.Invoke(() =>
                {
                    // Marks the search phase as done on the progress bar before the results are
                    // copied.
                    ProgressBarValue = 85;
                });
                // It's problem to access manager.DataSet from multiple threads. Wait for update..
                System.Threading.Thread.Sleep(25);
                token.ThrowIfCancellationRequested();
                manager.SetSearchResult(SearchText);
                token.ThrowIfCancellationRequested();
                // Assigning DataSet starts ReloadItems through the base change handler, which
                // moves the results into Items.
                DataSet = manager.DataSet;
                Application.Instance.Invoke(() =>
                {
                    SetCounts();
                    PaginationString = Prilatix.Language.Translate("prilatix_default_from") + ": " + FromRecords.ToString() + "   " + Prilatix.Language.Translate("prilatix_default_to") + ": " + ToRecords.ToString() + "   " + Prilatix.Language.Translate("prilatix_default_total") + ": " + TotalRecords.ToString();                    
                    IsLoading = false;
                });
            }, token);
            // Cancellation inside the worker throws OperationCanceledException out of the await,
            // so false covers only cancellation that happens after the worker finished.
            if (token.IsCancellationRequested)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each of these methods cancels only its own runner's current job.
        /// </summary>
        public void CancelRefresh()
        {
            refreshRunner.CancelTask();
        }

        public void CancelRefreshIfNeeded()
        {
            refreshIfNeededRunner.CancelTask();
        }

        public void CancelSearch()
        {
            searchhRunner.CancelTask();
        }

        public void CanceReloadData()
        {
            reloadDataRunner.CancelTask();
        }
        public void CanceReloadItems()
        {
            reloadItemsRunner.CancelTask();
        }

        /// <summary>
        /// Refreshes data
        /// </summary>
        public override async Task Refresh(bool resetPage = false)
        {
            // Cancels every other job before starting a new refresh. Exceptions, including
            // cancellation by a later Refresh, are swallowed.
            CanceReloadItems();
            CanceReloadData();
            CancelRefreshIfNeeded();
            CancelSearch();
            try
            {
                await refreshRunner.RunSingleTask(RefreshInternal(refreshRunner.CancellationToken, resetPage));
            }
            catch
            {
                
            }
            
        }
        


        /// <summary>
        /// Optionally returns to the first record, then on the UI thread resets progress, shows
        /// loading and lets the subclass rebuild its filter. It re-queries through manager.Refresh
        /// and hands over to Search for the count and the page data; it returns false if cancelled
        /// before that.
        /// </summary>
        public async Task<bool> RefreshInternal(System.Threading.CancellationToken token, bool resetPage = false)
        {
            await Task.Run(() =>
            {
                if (resetPage)
                {
                    manager.LimitOffset = 0;
                }

                Application.Instance.Invoke(() =>
                {
                    ProgressBarValue = 0;
                    IsLoading = true;
                    RefreshFilter();
                });

                token.ThrowIfCancellationRequested();
                manager.Refresh();
                token.ThrowIfCancellationRequested();
            }, token);


            if (!token.IsCancellationRequested)
            {
                await Search();
                return true;
            }

            return false;
        }
        
    }
}
