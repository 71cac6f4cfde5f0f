/*
 * Shows and manages the local items of twelve object types that are not yet synced, five at a
 * time. Each type has its own service: the type-switch methods route one item to the service
 * matching its runtime type, while GetNotSyncedItemsAll merges every service's pending list.
 * Refresh sorts that list newest first, cuts a page at Offset and writes it into the fixed slots
 * of DataSet on the UI thread. Changing Offset refreshes at once. Between RegisterHandlers and
 * RemoveHandlers, save and delete notifications restart a two-second one-shot timer, which
 * refreshes once the events go quiet.
 */
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using Eto.Forms;
using RenlaVio.v2.Views.Detail;

namespace RenlaVio.v2.ViewModels
{
    public class SyncInfoViewModel : BaseViewModel
    {
        private IAnnouncementService announcementService;
        private IApprovalService approvalService;
        private ICmdbService cmdbService;
        private ICompanyService companyService;
        private IContactService contactService;
        private IContractService contractService;
        private IDiscussionService discussionService;
        private IFillService fillService;
        private Services.INavigationService navigationService;
        private IRequestService requestService;
        private ITaskService taskService;
        private IWallService wallService;
        private IWorkOrderService workOrderService;

        /// <summary>
        /// Page size and number of DataSet slots. NextPage, PrevPage, the Take in GetNotSyncedItems
        /// and the "to" value of the pagination text all step by it.
        /// </summary>
        private const int MaxCount = 5;
        private bool _dropDownOpen;
        private int _errorCount;
        private bool _invalidate;
        /// <summary>
        /// True while MultiSave runs; it is set and cleared inside UI-thread Invoke calls.
        /// </summary>
        private bool _isSyncing;
        private int _notSyncedCount;

        /// <summary>
        /// Index of the first shown item in the sorted not-synced list. Setting it to a new value
        /// triggers Refresh through OnPropertyChanged.
        /// </summary>
        private int _offset;
        private string _paginationString;

        /// <summary>
        /// Count of all not-synced items across services. GetNotSyncedItems sets it on a worker
        /// thread, and NextPage uses it as the upper bound.
        /// </summary>
        private int _total;

        /// <summary>
        /// One-shot timer used to debounce refreshes. Its Elapsed handler runs on a thread-pool
        /// thread, not the UI thread.
        /// </summary>
        private Timer refreshTimer;
        /// <summary>
        /// Holds exactly MaxCount slots created in the constructor. Refresh only swaps each slot's
        /// Value and never adds or removes slots, so bound views keep the same items.
        /// </summary>
        public FilterCollection<ObjectReference> DataSet { get; set; }

        public int ErrorCount
        {
            get { return _errorCount; }
            set
            {
                if (_errorCount != value)
                {
                    _errorCount = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one raises PropertyChanged on every assignment, so
        /// Refresh setting it to true again still notifies listeners.
        /// </summary>
        public bool Invalidate
        {
            get { return _invalidate; }
            set
            {
                _invalidate = value;
                OnPropertyChanged();
            }
        }

        public bool IsDropDownOpen
        {
            get { return _dropDownOpen; }
            set
            {
                if (_dropDownOpen != value)
                {
                    _dropDownOpen = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsSyncing
        {
            get { return _isSyncing; }
            set
            {
                if (_isSyncing != value)
                {
                    _isSyncing = value;
                    OnPropertyChanged();
                }
            }
        }

        public int NotSyncedCount
        {
            get { return _notSyncedCount; }
            set
            {
                if (_notSyncedCount != value)
                {
                    _notSyncedCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public int Offset
        {
            get { return _offset; }
            set
            {
                if (value != _offset)
                {
                    _offset = value;
                    OnPropertyChanged();
                }
            }
        }

        public int Page
        {
            get { return _page; }
            set
            {
                if (_page != value)
                {
                    _page = value;
                    OnPropertyChanged();
                }
            }
        }

        public string PaginationString
        {
            get { return _paginationString; }
            set
            {
                if (_paginationString != value)
                {
                    _paginationString = value;
                    OnPropertyChanged();
                }
            }
        }

        public int Total
        {
            get { return _total; }
            set
            {
                if (_total != value)
                {
                    _total = value;
                    OnPropertyChanged();
                }
            }
        }

        private int _page = 1;

        public SyncInfoViewModel()
        {
            // AutoReset false makes it fire once per Start; the notification handlers restart it.
            refreshTimer = new Timer(2000d) { AutoReset = false };

            announcementService = new AnnouncementService();
            approvalService = new ApprovalService();
            cmdbService = new CmdbService();
            companyService = new CompanyService();
            contactService = new ContactService();
            contractService = new ContractService();
            discussionService = new DiscussionService();
            fillService = new FillService();
            requestService = new RequestService();
            taskService = new TaskService();
            wallService = new WallService();
            workOrderService = new WorkOrderService();
            navigationService = new Services.NavigationService();

            DataSet = new FilterCollection<ObjectReference>();
            for (var a = 0; a < MaxCount; a++)
            {
                DataSet.Add(new ObjectReference());
            }
        }

        /// <summary>
        /// Passes the object to the DeleteLocal of every service whose type test it passes. The
        /// tests are separate ifs, not else-ifs, so an object matching none is ignored and one
        /// matching several types reaches each matching service.
        /// </summary>
        public async Task DeleteLocalItem(Prilatix.IOfflineObject offlineObject)
        {
            if (offlineObject is Prilatix.Announcement) await announcementService.DeleteLocal((Prilatix.Announcement)offlineObject);
            if (offlineObject is Prilatix.Approval) await approvalService.DeleteLocal((Prilatix.Approval)offlineObject);
            if (offlineObject is Prilatix.CmdbCi) await cmdbService.DeleteLocal((Prilatix.CmdbCi)offlineObject);
            if (offlineObject is Prilatix.Company) await companyService.DeleteLocal((Prilatix.Company)offlineObject);
            if (offlineObject is Prilatix.Contact) await contactService.DeleteLocal((Prilatix.Contact)offlineObject);
            if (offlineObject is Prilatix.Contract) await contractService.DeleteLocal((Prilatix.Contract)offlineObject);
            if (offlineObject is Prilatix.BaseFill) await fillService.DeleteLocal((Prilatix.BaseFill)offlineObject);
            if (offlineObject is Prilatix.Request) await requestService.DeleteLocal((Prilatix.Request)offlineObject);
            if (offlineObject is Prilatix.Task) await taskService.DeleteLocal((Prilatix.Task)offlineObject);
            if (offlineObject is Prilatix.Wall) await wallService.DeleteLocal((Prilatix.Wall)offlineObject);
            if (offlineObject is Prilatix.WorkOrder) await workOrderService.DeleteLocal((Prilatix.WorkOrder)offlineObject);
            if (offlineObject is Prilatix.Discussion) await discussionService.DeleteLocal((Prilatix.Discussion)offlineObject);
        }

        /// <summary>
        /// Runs on a worker thread. It shows the busy indicator and sets IsSyncing on the UI
        /// thread, then awaits each service's SaveAllNotSynced one after another in the fixed order
        /// below. The finally block hides the indicator and clears IsSyncing even when a save
        /// throws; that exception faults the returned task, and the services after it are not
        /// saved.
        /// </summary>
        public Task MultiSave()
        {
            return Task.Run(async () =>
            {
                try
                {
                    Eto.Forms.Application.Instance.Invoke(() =>
                    {
                        PrilatixApplication.PrilatixInstance?.Main?.ShowBusy();
                        IsSyncing = true;
                    });

                    await ((IObjectService<Prilatix.CmdbCi>)cmdbService).SaveAllNotSynced(true);
                    await ((IObjectService<Prilatix.Request>)requestService).SaveAllNotSynced(true);
                    await ((IObjectService<Prilatix.Task>)taskService).SaveAllNotSynced(true);
                    await ((IObjectService<Prilatix.Announcement>)announcementService).SaveAllNotSynced(true);
                    await ((IObjectService<Prilatix.Approval>)approvalService).SaveAllNotSynced(true);
                    await ((IObjectService<Prilatix.Company>)companyService).SaveAllNotSynced(true);
                    await ((IObjectService<Prilatix.Contact>)contactService).SaveAllNotSynced(true);
                    await ((IObjectService<Prilatix.Contract>)contractService).SaveAllNotSynced(true);
                    await ((IObjectService<Prilatix.Discussion>)discussionService).SaveAllNotSynced(true);
                    await ((IObjectService<Prilatix.BaseFill>)fillService).SaveAllNotSynced(true);
                    await ((IObjectService<Prilatix.Wall>)wallService).SaveAllNotSynced(true);
                    await ((IObjectService<Prilatix.WorkOrder>)workOrderService).SaveAllNotSynced(true);
                }
                finally
                {
                    Eto.Forms.Application.Instance.Invoke(() =>
                    {
                        PrilatixApplication.PrilatixInstance?.Main?.HideBusy();
                        IsSyncing = false;
                    });
                }
            });
        }

        /// <summary>
        /// Moves Offset forward one page only while the new offset still points inside the list.
        /// Example: with Total 12 and Offset 5, the new value 10 is accepted; from 10, the next
        /// value 15 is not below 12, so it returns false and Offset stays.
        /// </summary>
        public bool NextPage()
        {
            var offset = Offset + MaxCount;
            if (offset < Total)
            {
                Offset = offset;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Closes the drop-down first. A discussion tied to a request is added to that request, as
        /// a Note when its type is "I" and as a Discussion otherwise. Any other object, or a
        /// discussion with no request, goes to the generic OpenObject.
        /// </summary>
        public void OpenObject(Prilatix.IOfflineObject offlineObject)
        {
            IsDropDownOpen = false;
            if(offlineObject is Prilatix.Discussion discussion && discussion.Request != null)
            {
                navigationService.AddDiscussion(discussion.Request, discussion.type == "I" ? Prilatix.DiscussionType.Note : Prilatix.DiscussionType.Discussion);
            } else
            {
                navigationService.OpenObject(offlineObject, true);
            }
            
        }

        /// <summary>
        /// Steps Offset back by MaxCount but never below zero. From Offset 3, the result -2 is
        /// rejected and false is returned.
        /// </summary>
        public bool PrevPage()
        {
            var offset = Offset - MaxCount;
            if (offset >= 0)
            {
                Offset = offset;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns early when the main window exists but is hidden, or when reading its visibility
        /// throws. Otherwise it loads the current page, writes item i into slot i, clears the slots
        /// past the page's end, then sets Invalidate to signal the view.
        /// </summary>
        public async Task Refresh()
        {
            try
            {
                bool? skip = true;
                // Visibility is read on the UI thread. If the instance or Main is null, the lifted
                // comparison with false is false, so skip becomes false and the refresh goes
                // ahead.
                Eto.Forms.Application.Instance.Invoke(() => skip = PrilatixApplication.PrilatixInstance?.Main?.Visible == false);
                if (skip.HasValue && skip.Value)
                {
                    //skip
                    return;
                }
            }
            catch
            {
                //skip
                return;
            }

            var items = await GetNotSyncedItems();
            var i = 0;
            // Invoke waits for the UI thread, so each lambda reads i before the increment. With
            // three items, slots 0 to 2 get them and slots 3 and 4 are set to null. An item that
            // is not an IListItem also ends up as null.
            foreach (var objRef in DataSet)
            {
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    objRef.Value = items.Count > i ? items[i] as Eto.Forms.IListItem : null;
                });
                i++;
            }

            Invalidate = true;
        }

        /// <summary>
        /// Subscribes to save and local-delete notifications and to the timer, and must be paired
        /// with RemoveHandlers. Calling this twice subscribes twice; each RemoveHandlers call
        /// removes one subscription per event.
        /// </summary>
        public void RegisterHandlers()
        {
            Prilatix.NotificationManager.ObjectSaved += ObjectSaved;
            Prilatix.NotificationManager.ObjectSavedLocal += ObjectSavedLocal;
            Prilatix.NotificationManager.ObjectDeletedLocal += ObjectDeletedLocal;
            refreshTimer.Elapsed += RefreshTimer_Elapsed;
        }

        public void RemoveHandlers()
        {
            Prilatix.NotificationManager.ObjectSaved -= ObjectSaved;
            Prilatix.NotificationManager.ObjectSavedLocal -= ObjectSavedLocal;
            Prilatix.NotificationManager.ObjectDeletedLocal -= ObjectDeletedLocal;
            refreshTimer.Elapsed -= RefreshTimer_Elapsed;
        }

        /// <summary>
        /// Same dispatch as DeleteLocalItem, passing silent on to each matching service's Save.
        /// </summary>
        public async Task SaveItem(Prilatix.IOfflineObject offlineObject, bool silent = false)
        {
            if (offlineObject is Prilatix.Announcement) await ((IObjectService<Prilatix.Announcement>)announcementService).Save((Prilatix.Announcement)offlineObject, silent);
            if (offlineObject is Prilatix.Approval) await ((IObjectService<Prilatix.Approval>)approvalService).Save((Prilatix.Approval)offlineObject, silent);
            if (offlineObject is Prilatix.CmdbCi) await ((IObjectService<Prilatix.CmdbCi>)cmdbService).Save((Prilatix.CmdbCi)offlineObject, silent);
            if (offlineObject is Prilatix.Company) await ((IObjectService<Prilatix.Company>)companyService).Save((Prilatix.Company)offlineObject, silent);
            if (offlineObject is Prilatix.Contact) await ((IObjectService<Prilatix.Contact>)contactService).Save((Prilatix.Contact)offlineObject, silent);
            if (offlineObject is Prilatix.Contract) await ((IObjectService<Prilatix.Contract>)contractService).Save((Prilatix.Contract)offlineObject, silent);
            if (offlineObject is Prilatix.BaseFill) await ((IObjectService<Prilatix.BaseFill>)fillService).Save((Prilatix.BaseFill)offlineObject, silent);
            if (offlineObject is Prilatix.Request) await ((IObjectService<Prilatix.Request>)requestService).Save((Prilatix.Request)offlineObject, silent);
            if (offlineObject is Prilatix.Task) await ((IObjectService<Prilatix.Task>)taskService).Save((Prilatix.Task)offlineObject, silent);
            if (offlineObject is Prilatix.Wall) await ((IObjectService<Prilatix.Wall>)wallService).Save((Prilatix.Wall)offlineObject, silent);
            if (offlineObject is Prilatix.WorkOrder) await ((IObjectService<Prilatix.WorkOrder>)workOrderService).Save((Prilatix.WorkOrder)offlineObject, silent);
            if (offlineObject is Prilatix.Discussion) await ((IObjectService<Prilatix.Discussion>)discussionService).Save((Prilatix.Discussion)offlineObject, silent);
        }

        /// <summary>
        /// Same dispatch as DeleteLocalItem, calling Resync with a null second argument.
        /// </summary>
        public async Task SyncItem(Prilatix.IOfflineObject offlineObject)
        {
            if (offlineObject is Prilatix.Announcement) await announcementService.Resync((Prilatix.Announcement)offlineObject, null);
            if (offlineObject is Prilatix.Approval) await approvalService.Resync((Prilatix.Approval)offlineObject, null);
            if (offlineObject is Prilatix.CmdbCi) await cmdbService.Resync((Prilatix.CmdbCi)offlineObject, null);
            if (offlineObject is Prilatix.Company) await companyService.Resync((Prilatix.Company)offlineObject, null);
            if (offlineObject is Prilatix.Contact) await contactService.Resync((Prilatix.Contact)offlineObject, null);
            if (offlineObject is Prilatix.Contract) await contractService.Resync((Prilatix.Contract)offlineObject, null);
            if (offlineObject is Prilatix.BaseFill) await fillService.Resync((Prilatix.BaseFill)offlineObject, null);
            if (offlineObject is Prilatix.Request) await requestService.Resync((Prilatix.Request)offlineObject, null);
            if (offlineObject is Prilatix.Task) await taskService.Resync((Prilatix.Task)offlineObject, null);
            if (offlineObject is Prilatix.Wall) await wallService.Resync((Prilatix.Wall)offlineObject, null);
            if (offlineObject is Prilatix.WorkOrder) await workOrderService.Resync((Prilatix.WorkOrder)offlineObject, null);
            if (offlineObject is Prilatix.Discussion) await discussionService.Resync((Prilatix.Discussion)offlineObject, null);
        }

        /// <summary>
        /// Only Offset triggers a refresh, so NextPage and PrevPage reload the page as soon as they
        /// change it. The setter does not wait for the reload to finish.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "Offset")
            {
                await Refresh();
            }
        }

        /// <summary>
        /// Loads every not-synced item and stores the count in Total. It then updates the
        /// pagination text and counters on the UI thread and returns one page. Example: Offset 10
        /// with 12 items gives from 10, to min(15, 12) = 12, total 12, and returns the last two
        /// items of the newest-first order.
        /// </summary>
        private Task<List<Prilatix.IOfflineObject>> GetNotSyncedItems()
        {
            return Task.Run(async () =>
            {
                var res = await GetNotSyncedItemsAll();
                // Total is set here on the worker thread, before the UI-thread block reads it for
                // the text.
                Total = res.Count;
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    PaginationString =
                      Prilatix.Language.Translate("prilatix_default_from") + ": " + Offset + "   "
                    + Prilatix.Language.Translate("prilatix_default_to") + ": " + Math.Min(Offset + MaxCount, Total).ToString() + "   "
                    + Prilatix.Language.Translate("prilatix_default_total") + ": " + Total.ToString();
                    // Items whose automatic sync failed count as errors; items with
                    // auto_sync_failed equal to false count as waiting.
                    ErrorCount = res.Count(arg => arg.auto_sync_failed == true);
                    NotSyncedCount = res.Count(arg => arg.auto_sync_failed == false);
                });

                // The page is cut after sorting by updated_at_local with the newest first, so page
                // one holds the most recently changed local items.
                return res.OrderByDescending(arg => arg.updated_at_local).Skip(Offset).Take(MaxCount).ToList();
            });
        }

        /// <summary>
        /// Collects pending items from all twelve services into one list, in the order below.
        /// Discussions contribute their drafts instead of a not-synced list.
        /// </summary>
        private Task<List<Prilatix.IOfflineObject>> GetNotSyncedItemsAll()
        {
            return Task.Run(async () =>
            {
                var res = new List<Prilatix.IOfflineObject>();
                res.AddRange((await announcementService.GetNotSynced())?.OfType<Prilatix.IOfflineObject>());
                res.AddRange((await approvalService.GetNotSynced())?.OfType<Prilatix.IOfflineObject>());
                res.AddRange((await cmdbService.GetNotSynced())?.OfType<Prilatix.IOfflineObject>());
                res.AddRange((await companyService.GetNotSynced())?.OfType<Prilatix.IOfflineObject>());
                res.AddRange((await contactService.GetNotSynced())?.OfType<Prilatix.IOfflineObject>());
                res.AddRange((await contractService.GetNotSynced())?.OfType<Prilatix.IOfflineObject>());
                res.AddRange((await discussionService.GetDrafts())?.OfType<Prilatix.IOfflineObject>());
                res.AddRange((await fillService.GetNotSynced())?.OfType<Prilatix.IOfflineObject>());
                res.AddRange((await requestService.GetNotSynced())?.OfType<Prilatix.IOfflineObject>());
                res.AddRange((await taskService.GetNotSynced())?.OfType<Prilatix.IOfflineObject>());
                res.AddRange((await wallService.GetNotSynced())?.OfType<Prilatix.IOfflineObject>());
                res.AddRange((await workOrderService.GetNotSynced())?.OfType<Prilatix.IOfflineObject>());

                return res;
            });
        }

        #region RefreshTimer

        /// <summary>
        /// Raised off the UI thread; Refresh marshals its UI work through Invoke.
        /// </summary>
        private async void RefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            await Refresh();
        }

        #endregion RefreshTimer

        #region Subject Observer Pattern

        /// <summary>
        /// Each notification restarts the countdown, so a burst of saves or deletes produces a
        /// single Refresh two seconds after the last event.
        /// </summary>
        private void ObjectDeletedLocal(object sender, Prilatix.IDatabaseObject e)
        {
            refreshTimer.Stop();
            refreshTimer.Start();
        }

        /// <summary>
        /// Restarts the countdown in the same way as ObjectDeletedLocal.
        /// </summary>
        private void ObjectSaved(object sender, Prilatix.ObjectSavedEventArgs e)
        {
            refreshTimer.Stop();
            refreshTimer.Start();
        }

        /// <summary>
        /// Restarts the countdown in the same way as ObjectDeletedLocal.
        /// </summary>
        private void ObjectSavedLocal(object sender, Prilatix.IDatabaseObject e)
        {
            refreshTimer.Stop();
            refreshTimer.Start();
        }

        #endregion Subject Observer Pattern
    }
}
