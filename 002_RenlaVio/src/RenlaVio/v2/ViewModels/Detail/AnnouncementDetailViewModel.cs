/*
 * Loads an announcement's detail view. Init clears the header when there is no object, and builds
 * only the manager for an unsaved record (id 0). For other records it fills the title, subtitle
 * and delete flag, then runs three loads in parallel: the manager build, the edit-info text and,
 * for Unmodified records, a service fetch. Once they finish it publishes the edit info and the
 * manager. If the fetched copy carries a different UPDATED_AT, it reloads that copy from the local
 * database and swaps it into both the manager and Object.
 */
using Prilatix;
using RenlaVio.v2.Services;
using Eto.Forms;
using System;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    public class AnnouncementDetailViewModel : DetailViewModel<Prilatix.Announcement>
    {
        public Prilatix.Announcement Object
        {
            get { return base.Object as Prilatix.Announcement; }
            set { base.Object = value; }
        }
        /// <summary>
        /// Typed view of the base manager; the setter raises the PrimaryTabManager change only when
        /// the reference differs, so reassigning the same manager sends no notification.
        /// </summary>
        public new Prilatix.AnnouncementManager PrimaryTabManager
        {
            get { return base.PrimaryTabManager as Prilatix.AnnouncementManager; }
            set { if (base.PrimaryTabManager != value) { base.PrimaryTabManager = value; OnPropertyChanged("PrimaryTabManager"); } }
        }

        protected new IAnnouncementService service
        {
            get { return base.service as IAnnouncementService; }
            set { base.service = value; }
        }

        public override int? TableId => 56;

        protected override Prilatix.Acl.Modules AclModule
        {
            get { return Acl.Modules.announcement_record; }
        }
        protected override bool IsReadOnly => false;

        public AnnouncementDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
            service = new AnnouncementService();
        }

        protected override Prilatix.ObjectBaseManager CreateManager(string prefix = "")
        {
            // Without an object there is nothing to wrap, so the manager build yields null and
            // callers must allow for that.
            if (Object == null) return null;
            return new AnnouncementManager(Object);
        }

        protected override async Task Init(CancellationToken cancelToken)
        {
            try
            {
                if (Object == null)
                {
                    Title = "";
                    SubTitle = "";
                    EditInfo = "";
                    PrimaryTabManager = null;
                    return;
                }
                if (Object.id == 0)//New record
                {
                    // An unsaved record needs only its manager: no header text, edit info or
                    // service fetch applies, and IsLoading is never set on this path.
                    PrimaryTabManager = await GetManager() as Prilatix.AnnouncementManager;
                    return;
                }
                //Text
                DeleteEnabled = Object.mobile_sync == Prilatix.Enums.ObjectStatus.New;
                // Records still marked New get the translated new-announcement label; others get
                // the translated word plus the id, so id 42 gives "<translated>: 42".
                Title = Object.mobile_sync == Prilatix.Enums.ObjectStatus.New ? Prilatix.Language.Translate("prilatix_anno_new") : Prilatix.Language.Translate("announcement") + ": " + Object.id.ToString();
                SubTitle = Object.title;
                EditInfo = "";

                //Opening
                IsLoading = true;
                // Everything below checks the token of the source returned here rather than
                // cancelToken directly.
                var linkedTokenSource = HandleCancelationToken(cancelToken);
                // If cancellation arrives during this 200 ms pause, the check that follows throws
                // before any loading starts, so quickly switching records does not begin work for
                // the abandoned one.
                await Task.Delay(200);
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                Task<Prilatix.ObjectBaseManager> primaryTab = GetManager();
                Task<string> editInfo = Task.Run(() => UpdateEditInfo(Object.created_by, Object.updated_by, Object.created_at, Object.UPDATED_AT));
                // Starts as an already completed task with a null result, so WhenAll can await
                // three tasks uniformly and the reload check later sees null for records that were
                // not Unmodified.
                Task<Prilatix.Announcement> getAnno = Task.FromResult<Prilatix.Announcement>(null);
                if (Object.mobile_sync == Prilatix.Enums.ObjectStatus.Unmodified)
                {
                    getAnno = service.Get(Object.id, linkedTokenSource);
                }

                // Any failure or cancellation during the parallel loads ends Init quietly; IsLoading
                // stays set only on cancellation.
                if (!await Task.Run(async () =>
                {
                    try
                    {
                        await Task.WhenAll(primaryTab, editInfo, getAnno);
                        linkedTokenSource.Token.ThrowIfCancellationRequested();
                        return true;
                    }
                    catch { return false; }
                }, linkedTokenSource.Token))
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    IsLoading = false;
                    return;
                }

                // Reading Result does not block here, because WhenAll above has already completed
                // every task.
                EditInfo = editInfo.Result;
                PrimaryTabManager = primaryTab.Result as AnnouncementManager;
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                IsLoading = false;
                // For New records the await is skipped; for other statuses that are not
                // Unmodified, getAnno still holds its null result, so no reload happens.
                if (Object.mobile_sync != Prilatix.Enums.ObjectStatus.New)
                {
                    Prilatix.Announcement anno = await getAnno;
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    // Only a fetched copy whose UPDATED_AT differs replaces the shown one; with
                    // equal timestamps the current object and manager stay in place.
                    if (anno != null && Object.UPDATED_AT != anno.UPDATED_AT)
                    {
                        anno = await service.ReloadFromLocalDB(anno);
                        // The manager and Object both move to the reloaded copy, so the tab and
                        // the view model refer to the same instance.
                        PrimaryTabManager.SetObject(anno);
                        Object = anno;
                    }
                }
            }
            catch (OperationCanceledException) { }
        }
    }
}
