/*
 * Base for panels that show one record. Assigning Item or Object raises a property change that
 * OnPropertyChanged turns into a rights check, then SetTabVisibility, the subclass's Init and
 * SetReadOnly, in that order. Subclasses supply CreateManager and Init. GetManager caches the
 * managers it creates per object key outside listing panels, and HandleCancelationToken lets each
 * new Init cancel the previous one. RegisterHandlers hooks NotificationManager events to virtual
 * handlers, which typically call RefreshList; it rebuilds a list only when CheckListForRefresh
 * sees different keys, counts or UPDATED_AT values. Changing Object also releases a record lock
 * this client holds on the outgoing record.
 */
using Prilatix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Prilatix.Enums;
using RenlaVio.v2.Views.FormField;
using Eto.Forms;
using RenlaVio.v2.Models;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    /// <summary>
    /// Holds the state and workflow that do not depend on the record type. DetailViewModel&lt;T&gt;
    /// adds the typed service and the save and delete operations.
    /// </summary>
    public abstract class DetailViewModel : BaseViewModel
    {
        protected const int CancelationTimeout = 200;
        /// <summary>
        /// The source created for the most recent Init. HandleCancelationToken cancels and replaces
        /// it each time it is called.
        /// </summary>
        protected CancellationTokenSource prevCancellationTokenSource;

        public abstract int? TableId { get; }
        protected abstract Acl.Modules AclModule { get; }
        protected abstract bool IsReadOnly { get; }

        public abstract Task DeleteItem(IListItem item);
        public abstract Task ReSyncItem(IListItem item);
        public abstract Task<(bool success, string message)> Save();
        public abstract Task<(bool success, string message)> SaveLocal();
        /// <summary>
        /// A null return means there is nothing to manage. GetManager then returns null without
        /// caching anything.
        /// </summary>
        protected abstract ObjectBaseManager CreateManager(string prefix = "");
        /// <summary>
        /// Reload and OnPropertyChanged always pass a fresh, uncancelled token, so earlier runs are
        /// cancelled only through HandleCancelationToken.
        /// </summary>
        protected abstract Task Init(CancellationToken cancelToken);
        protected abstract void ObjectSaved(object sender, ObjectSavedEventArgs arg);
        protected abstract void ObjectSavedLocal(object sender, IDatabaseObject arg);


        /// <summary>
        /// Raised through OnHandleRecordLock so the hosting view can react to record lock
        /// situations.
        /// </summary>
        public event EventHandler HandleRecordLock;

        private bool _canRefresh;

        public bool CanRefresh
        {
            get => _canRefresh;
            set
            {
                if (_canRefresh != value)
                {
                    _canRefresh = value;
                    OnPropertyChanged("CanRefresh");
                }
            }
        }

        private string _editInfo;

        public string EditInfo
        {
            get => _editInfo;
            protected set
            {
                if (_editInfo != value)
                {
                    _editInfo = value;
                    OnPropertyChanged("EditInfo");
                }
            }
        }

        private bool _hasChanged;

        /// <summary>
        /// Unlike the other properties, this notifies even when the value is unchanged, so
        /// reassigning the same value still reaches listeners.
        /// </summary>
        public bool HasChanged
        {
            get => _hasChanged;
            set
            {
                _hasChanged = value;
                OnPropertyChanged("HasChanged");
            }
        }

        private bool _isBusy;

        public bool IsBusy
        {
            get => _isBusy;
            protected set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        /// <summary>
        /// When true, ManagerCache stays null, so managers are rebuilt on each request.
        /// DetailViewModel&lt;T&gt; also ignores save notifications in this mode.
        /// </summary>
        public bool IsListingPanel { get; protected set; }


        private bool _isLoading;

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged("IsLoading");
                }
            }
        }

        private bool _isLockedByWS;

        /// <summary>
        /// A change here makes OnPropertyChanged re-apply the read-only state and set SaveEnabled
        /// to its inverse.
        /// </summary>
        public bool IsLockedByWS
        {
            get => _isLockedByWS;
            set
            {
                if (_isLockedByWS != value)
                {
                    _isLockedByWS = value;
                    OnPropertyChanged();
                }
            }
        }

        private ObjectReference _item;

        /// <summary>
        /// Assigning null always passes the check, even when Item is already null, so Object is
        /// reset and listeners are notified each time. Otherwise Object becomes the referenced
        /// value, which starts the load chain.
        /// </summary>
        public ObjectReference Item
        {
            get => _item;
            set
            {
                if (_item != value || value == null)
                {
                    _item = value;
                    Object = Item?.Value;
                    OnPropertyChanged();
                }
            }
        }

        private Dictionary<string, Eto.Forms.Control[]> _cache =
            new Dictionary<string, Eto.Forms.Control[]>();

        public Dictionary<string, Eto.Forms.Control[]> Cache
        {
            get => _cache;
            set
            {
                if (_cache != value)
                {
                    _cache = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Keys are Object.Key for primary managers and prefix plus "_" plus Key otherwise, for
        /// example "advanced_17". It is null in listing panels.
        /// </summary>
        private Dictionary<string, ObjectBaseManager> _managerCache;

        public Dictionary<string, ObjectBaseManager> ManagerCache
        {
            get => _managerCache;
            set
            {
                if (_managerCache != value)
                {
                    _managerCache = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _notification;

        public string Notification
        {
            get => _notification;
            set
            {
                if (_notification != value)
                {
                    _notification = value;
                    OnPropertyChanged();
                }
            }
        }

        private IListItem _object;

        /// <summary>
        /// UnlockObject runs before the field changes, so the lock released is the one on the
        /// outgoing record.
        /// </summary>
        public IListItem Object
        {
            get => _object;
            set
            {
                if (_object != value)
                {
                    UnlockObject();
                    _object = value;
                    OnPropertyChanged();
                }
            }
        }

        private ObjectBaseManager _primaryTabManager;

        public ObjectBaseManager PrimaryTabManager
        {
            get => _primaryTabManager;
            set
            {
                if (_primaryTabManager != value)
                {
                    _primaryTabManager = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Starts enabled and is switched off while IsLockedByWS is true.
        /// </summary>
        private bool _saveEnabled = true;

        public bool SaveEnabled
        {
            get => _saveEnabled;
            protected set
            {
                if (_saveEnabled != value)
                {
                    _saveEnabled = value;
                    OnPropertyChanged();
                }
            }
        }


        private bool _deleteEnabled;

        public bool DeleteEnabled
        {
            get => _deleteEnabled;
            protected set
            {
                if (_deleteEnabled != value)
                {
                    _deleteEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        private ObjectBaseManager _secondaryTabManger;

        public ObjectBaseManager SecondaryTabManger
        {
            get => _secondaryTabManger;
            set
            {
                if (_secondaryTabManger != value)
                {
                    _secondaryTabManger = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _secondaryTabAvailable;

        public bool SecondaryTabAvailable
        {
            get => _secondaryTabAvailable;
            set
            {
                if (_secondaryTabAvailable != value)
                {
                    _secondaryTabAvailable = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _subTitle;

        public string SubTitle
        {
            get => _subTitle;
            set
            {
                if (_subTitle != value)
                {
                    _subTitle = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _title;

        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged();
                }
            }
        }

        private FieldFocus _valueHasFocus;

        /// <summary>
        /// Always notifies, even for the same value, so repeated focus reports reach the view.
        /// </summary>
        public FieldFocus FieldEditedByUser
        {
            get => _valueHasFocus;
            set
            {
                _valueHasFocus = value;
                OnPropertyChanged();
            }
        }

        private string _windowTitle;

        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                if (_windowTitle != value)
                {
                    _windowTitle = value;
                    OnPropertyChanged();
                }
            }
        }


        /// <summary>
        /// Only non-listing panels get a manager cache.
        /// </summary>
        public DetailViewModel(bool _isListingPanel)
        {
            IsListingPanel = _isListingPanel;
            Cache = new Dictionary<string, Control[]>();
            if (!IsListingPanel)
            {
                ManagerCache = new Dictionary<string, ObjectBaseManager>();
            }
        }


        #region delegates

        //Triggered whenever the syncservice syncs
        //Has to be called after subclasses Register methods
        public void RegisterHandlers()
        {
            NotificationManager.SyncCompleted += SyncCompleted;
            NotificationManager.ItemSavedToDB += LocalDbItemSaved;
            NotificationManager.ObjectSaved += ObjectSaved;
            NotificationManager.ObjectSavedLocal += ObjectSavedLocal;
        }

        /// <summary>
        /// Unsubscribes the same four handlers. The NotificationManager events keep calling this
        /// instance until they are removed.
        /// </summary>
        public void RemoveHandlers()
        {
            NotificationManager.SyncCompleted -= SyncCompleted;
            NotificationManager.ItemSavedToDB -= LocalDbItemSaved;
            NotificationManager.ObjectSaved -= ObjectSaved;
            NotificationManager.ObjectSavedLocal -= ObjectSavedLocal;
        }

        #endregion

        #region SavingAndRecordLocking

        /// <summary>
        /// Releases the lock only when it is active and owned by this client (my_lock). The id is
        /// captured first, so the background unlock targets this record even after Object has
        /// changed. The unlock is not awaited.
        /// </summary>
        public void UnlockObject()
        {
            var lockable = Object as ILockable;
            if (lockable != null && lockable.recordLock != null &&
                (lockable.recordLock.active && lockable.recordLock.my_lock))
            {
                int lockId = lockable.recordLock.id;
                Task.Run(() => { RecordLock.UnlockRecord(lockId); });
            }
        }

        #endregion


        #region methods

        /// <summary>
        ///   Returns a cached manager object for the current object
        ///   It creates a new one if needed
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        protected async Task<ObjectBaseManager> GetManager(string prefix = "")
        {
            if (Object == null)
            {
                return null;
            }

            // With Key "17", an empty prefix gives "17" and prefix "advanced" gives "advanced_17".
            string objKey = string.IsNullOrEmpty(prefix) ? Object.Key : prefix + "_" + Object.Key;


            //check managers cache
            if (ManagerCache != null && ManagerCache.TryGetValue(objKey, out var manager))
            {
                //manager might be not for current object
                if (manager.RefItem != Object)
                {
                    // A cached manager may still hold another instance with the same key, such as
                    // a reloaded copy. It is rebound to the current Object before being returned.
                    await manager.SetObject(Object, true);
                }

                return manager;
            }

            try
            {
                manager = CreateManager(prefix);
                if (manager == null) //list view
                {
                    return null;
                }

                await manager.SetObject(Object, true);
                // If a manager was stored under this key after the lookup above, that stored one
                // is returned and the new one is dropped, keeping one manager per key.
                if (ManagerCache != null && !ManagerCache.TryAdd(objKey, manager))
                {
                    //allready added before
                    return ManagerCache[objKey];
                }

                //assign manager key to item
                //  this is only needed for accessing the current manager from ReferenceObject
                //    which holds the title of the object for displaying in links
                if (Item != null && Item.Key == Object.Key)
                {
                    Item.RefreshManager = objKey;
                }

                return manager;
            }
            catch (Exception ex)
            {
                // Any failure while creating or binding the manager is logged and turns into null.
                // Init treats a null manager like an empty tab.
                PrilatixLogger.Log("GetManager", ex, "", false);
                return null;
            }
        }

        /// <summary>
        ///   Cancelation must be implemented manually in our async methods
        /// </summary>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        protected CancellationTokenSource HandleCancelationToken(CancellationToken cancelToken)
        {
            // The new source, linked to the caller's token, becomes current before the previous
            // one is cancelled, so the older run's checks fire. The final check throws at once if
            // the caller's token was already cancelled.
            var prevCancToken = prevCancellationTokenSource;
            var newCancToken = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
            prevCancellationTokenSource = newCancToken;

            //cancel prev if not canceled
            //   could happen if user is clicking through object list
            if (prevCancToken != null)
            {
                prevCancToken.Cancel();
            }

            newCancToken.Token.ThrowIfCancellationRequested();

            return newCancToken;
        }

        /// <summary>
        ///   Implements specified access right checks
        ///   and is called from inside the object_property_changed handler
        ///   Override this class to provide your own logic
        /// </summary>
        protected virtual bool CheckRights()
        {
            // Null or non-offline objects always pass. Otherwise Acl.ObjectOpenDenied decides from
            // the module and the record's sync status.
            var item = Object as IOfflineObject;
            if (item == null)
            {
                return true; //nothing to check on
            }


            if (Acl.ObjectOpenDenied(AclModule, item.mobile_sync))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        ///   Is needed for the mobilemaster when in searchlist;
        ///   has to be with public accessor, so that we can call it from the main thread
        /// </summary>
        public async void Reload()
        {
            // Uses a fresh token and does not await anything for the caller, who gets control back
            // at the first await inside Init.
            await Init(new CancellationToken());
        }

        /// <summary>
        ///   is overriden in the  add/edit/delete Viewmodel delegates
        /// </summary>
        protected virtual void LocalDbItemSaved(object sender, IDatabaseObject arg)
        {
        }

        protected void OnHandleRecordLock()
        {
            HandleRecordLock?.Invoke(this, EventArgs.Empty);
        }

        protected override async void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            switch (propertyName)
            {
                case "Object":
                    // Empty when Object is null or has no offline title.
                    WindowTitle = (Object as IOfflineObject)?.GetObjectTitle() ?? "";
                    var offlineOBject = Object as IOfflineObject;
                    // True only for an offline record that is not New. A null Object gives false.
                    CanRefresh = offlineOBject is { mobile_sync: not ObjectStatus.New };

                    //only set tab visibility and load if rights are sufficient
                    if (!CheckRights())
                    {
                        // Clearing Item sets Object to null, which re-enters this handler.
                        // CheckRights passes for null, so Init then clears the panel.
                        Item = null;
                        MessageBox.Show(Language.Translate("prilatix_default_perm_denied"),
                            MessageBoxType.Warning);
                    }
                    else
                    {
                        // SetReadOnly runs only after Init has been awaited, so it applies to the
                        // managers Init has just assigned.
                        SetTabVisibility();
                        await Init(new CancellationToken());
                        SetReadOnly();
                    }

                    break;
                case "IsLockedByWS":
                    SetReadOnly();
                    SaveEnabled = !IsLockedByWS;
                    break;
            }
        }

        /// <summary>
        ///   Won't replace the list if same items and if item hasn't been modified
        /// </summary>
        protected async Task<int> RefreshList<T>(FilterCollection<IListItem> currentList, string query)
            where T : class, IDatabaseObject, new()
        {
            // The query runs on the thread pool with Object?.Key as its single parameter. The list
            // is rebuilt on the UI thread through Application.Instance.Invoke, and only when
            // CheckListForRefresh reports a difference. The returned count is read after the
            // rebuild.
            await Task.Run(() =>
            {
                var newItems = PrilatixRepository.Query<T>(query, Object?.Key);
                if (CheckListForRefresh(currentList, newItems.OfType<IListItem>().ToList()))
                {
                    Application.Instance.Invoke(() =>
                    {
                        currentList ??= new FilterCollection<IListItem>();
                        currentList.Clear();
                        currentList.AddRange(newItems.OfType<IListItem>());
                    });
                }
            });

            return currentList?.Count ?? 0;
        }

        /// <summary>
        ///   Won't replace the list if same items and if item hasn't been modified
        /// </summary>
        protected async Task<int> RefreshList<T>(FilterCollection<IListItem> currentList,
            Task<List<IListItem>> getAction) where T : class, IDatabaseObject, new()
        {
            // Takes a task the caller has already started. A null result is treated as an empty
            // list, so an empty current list is left alone.
            await Task.Run(async () =>
            {
                var newItems = await getAction;
                newItems ??= new List<IListItem>();

                if (CheckListForRefresh(currentList, newItems.OfType<IListItem>().ToList()))
                {
                    Application.Instance.Invoke(() =>
                    {
                        currentList ??= new FilterCollection<IListItem>();
                        currentList.Clear();
                        currentList.AddRange(newItems.OfType<IListItem>());
                    });
                }
            });

            return currentList?.Count ?? 0;
        }

        protected virtual void SetReadOnly()
        {
            if (PrimaryTabManager?.Cells != null)
            {
                // Copies the cell map before iterating it. It then applies IsReadOnly to the
                // manager and sets ViewEnabled on every cell to its inverse.
                var cells = PrimaryTabManager.Cells.Select(x => new KeyValuePair<FormCell.Section, List<FormCell>>(x.Key, x.Value)).ToDictionary(t => t.Key, t => t.Value);
                PrimaryTabManager.ReadOnly = IsReadOnly;
                foreach (var pair in cells)
                {
                    foreach (var cell in pair.Value)
                    {
                        cell.ViewEnabled = !IsReadOnly;
                    }
                }
            }

            if (SecondaryTabManger?.Cells != null)
            {
                    // Same treatment for the secondary manager's cells.
                    var cells = SecondaryTabManger.Cells.Select(x => new KeyValuePair<FormCell.Section, List<FormCell>>(x.Key, x.Value)).ToDictionary(t => t.Key, t => t.Value);

                SecondaryTabManger.ReadOnly = IsReadOnly;
                foreach (var pair in cells)
                {
                    foreach (var cell in pair.Value)
                    {
                        cell.ViewEnabled = !IsReadOnly;
                    }
                }
            }
        }

        protected virtual void SetTabVisibility()
        {
            //nop
        }

        protected virtual void SyncCompleted(object sender, string arg)
        {
            //nop
        }

        /// <summary>
        ///   get Readable info  for EditInfo Field
        /// </summary>
        protected string UpdateEditInfo(int insertedBy, int updatedBy, DateTime? insert, DateTime? update,
            string creator = null)
        {
            // Builds two lines: the creation time and user, then a newline, then the last update
            // time and user. A missing user or date, or a date whose year is 1 (the DateTime
            // default), shows "-". A non-null creator replaces the inserting user's name.
            var insUser = PrilatixRepository.GetItem<User>(insertedBy);
            var updUser = PrilatixRepository.GetItem<User>(updatedBy);

            string insertUser = insUser != null ? insUser.name : "-";
            var createInfo = Language.Translate("prilatix_default_created_at") + ": " +
                             (insert == null ? "-" : insert.Value.Year == 1 ? "-" : insert.Value.DateWithTime()) + ", "
                             + (creator != null ? creator : insertUser) + "\n";

            string updtUser = updUser != null ? updUser.name : "-";
            var logString = Language.Translate("cm_watch_last_updated") + ": " +
                            (update == null ? "-" : update.Value.Year == 1 ? "-" : update.Value.DateWithTime()) + ", " + updtUser;
            return createInfo + logString;
        }

        /// <summary>
        ///  Checks the required fields of the primary and secondary tab
        /// </summary>
        /// <returns></returns>
        protected virtual bool ValidateRequiredFields()
        {
            // A missing manager counts as valid. Both checks always run, so each manager can mark
            // its own fields.
            var primary = PrimaryTabManager?.CheckRequiredFields() ?? true;
            var secondary = SecondaryTabManger?.CheckRequiredFields() ?? true;

            return primary && secondary;
        }

        protected virtual string GetInvalidRequiredFields()
        {
            // The two texts are joined with no separator, in primary-then-secondary order.
            var primary = PrimaryTabManager?.GetInvalidRequiredFields() ?? "";
            var secondary = SecondaryTabManger?.GetInvalidRequiredFields() ?? "";
            return primary + secondary;
        }

        /// <summary>
        /// Returns true when the counts differ, when a new key is absent from the current list, or
        /// when matching offline items differ in UPDATED_AT. For example, current keys [1,2] and
        /// new keys [2,1] with equal timestamps return false, and no rebuild happens.
        /// </summary>
        private bool CheckListForRefresh(FilterCollection<IListItem> currentList, List<IListItem> newList)
        {
            try
            {
                int newCount = newList?.Count ?? 0;
                int currentCount = currentList?.Count ?? 0;
                if (newCount != currentCount)
                {
                    return true;
                }

                foreach (var task in newList)
                {
                    var currentItem = currentList?.FirstOrDefault(arg => arg.Key == task.Key);
                    if (currentItem == null) //its not contained
                    {
                        return true;
                    }

                    if (task is IOfflineObject ofl1)
                    {
                        if (currentItem is IOfflineObject offl2)
                        {
                            if (ofl1.UPDATED_AT != offl2.UPDATED_AT)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any error is shown to the user and forces a rebuild.
                MessageBox.Show(ex.Message + "\n\n" + ex.StackTrace, MessageBoxType.Information);
                return true; //if error forces an update
            }
        }

        #endregion
    }
}
