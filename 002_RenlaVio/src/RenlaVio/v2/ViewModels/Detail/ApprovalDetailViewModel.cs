/*
 * Backs a read-only approval detail view with the same Init shape as other detail views, but it
 * awaits the service fetch before starting the parallel manager build and edit-info text. When the
 * fetched approval has a different UPDATED_AT, or the shown one is not yet Loaded, the fetched
 * copy is marked Loaded, pushed into the manager and made the new Object. ProcessStep sends the
 * current Object and a message to the service; on success it swaps the returned item in the same
 * way. Saving is switched off in the constructor, and the rights check asks only for read access.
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
    public class ApprovalDetailViewModel : DetailViewModel<Prilatix.Approval>
	{
		public Prilatix.Approval Object
		{
			get { return base.Object as Prilatix.Approval; }
			set { base.Object = value; }
		}
        public new Prilatix.ApprovalManager PrimaryTabManager
        {
            get { return base.PrimaryTabManager as Prilatix.ApprovalManager; }
            set { if (base.PrimaryTabManager != value) { base.PrimaryTabManager = value; OnPropertyChanged("PrimaryTabManager"); } }
        }

        protected new IApprovalService service
        {
            get { return base.service as IApprovalService; }
            set { base.service = value; }
        }

        public override int? TableId => 16;

        protected override Prilatix.Acl.Modules AclModule
        {
            get { return Acl.Modules.approval; }
        }
        protected override bool IsReadOnly => true;

        public ApprovalDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
		{
            service = new ApprovalService();
            SaveEnabled = false;
        }

        /// <summary>
        /// Returns the service's success flag and message unchanged; on failure Object and the
        /// manager stay as they were. IsBusy is cleared in both cases, while IsLoading ends equal
        /// to success: it stays set after a successful step and is cleared after a failed one.
        /// </summary>
        public async Task<(bool success, string message)> ProcessStep(string message)
        {
            IsBusy = IsLoading = true;
            bool success;
            string resultMessage;
            var result = await service.ProcessStep(Object, message);
            if (result.Success)
            {
                resultMessage = result.Message;
                success = true;
                PrimaryTabManager.SetObject(result.Item, true);
                Object = result.Item;
            }
            else
            {
                resultMessage = result.Message;
                success = false;
            }
            IsBusy = false;
            IsLoading = success;
            return (success, resultMessage);
		}

        #region Common methods
        protected override Prilatix.ObjectBaseManager CreateManager(string prefix = "")
        {
            if (Object == null) return null;
            return new Prilatix.ApprovalManager(Object);
        }
        /// <summary>
        /// Read access alone opens this view, in line with IsReadOnly being true and SaveEnabled
        /// being false.
        /// </summary>
        protected override bool CheckRights()
        {
            return Acl.Access(AclModule, Acl.Action.Read, false);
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
                    PrimaryTabManager = await GetManager() as Prilatix.ApprovalManager;
                    return;
                }
                //Text
                Title = Object.id.ToString();
                SubTitle = Object.name;
                EditInfo = "";

                //Opening
                IsLoading = true;
                var linkedTokenSource = HandleCancelationToken(cancelToken);
                await Task.Delay(200);
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                // Awaited on its own before the other loads start, so a slow fetch delays the
                // manager build; a null result leaves the current Object in place further down.
                Prilatix.Approval syncedApproval = await service.Get(Object.id, linkedTokenSource);
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                Task<Prilatix.ObjectBaseManager> primaryTab = GetManager();
                Task<string> editInfo = Task.Run(() => UpdateEditInfo(Object.created_by, Object.updated_by, Object.created_at, Object.UPDATED_AT));
                
                // Any failure or cancellation in the manager build or edit-info task ends Init
                // quietly; IsLoading is cleared only when the token is not cancelled.
                if (!await Task.Run(async () =>
                {
                    try
                    {
                        await Task.WhenAll(primaryTab, editInfo);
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

                EditInfo = editInfo.Result;
                Prilatix.ApprovalManager primaryTabObj = primaryTab.Result as Prilatix.ApprovalManager;

                // The fetched copy replaces the shown one when the timestamps differ or the shown
                // one is not Loaded. For example, a row with equal timestamps but Loaded false
                // still takes the fetched copy. Marking that copy Loaded means a later Init with
                // matching timestamps keeps it.
                if (syncedApproval != null && (Object.UPDATED_AT != syncedApproval.UPDATED_AT || !Object.Loaded))
                {
                    syncedApproval.Loaded = true;
                    if (primaryTabObj != null)
                        primaryTabObj.SetObject(syncedApproval, true);
					PrimaryTabManager = primaryTabObj;
                    Object = syncedApproval;
                    // This branch returns with IsLoading still set; only the path below clears it.
                    return;
                }
                PrimaryTabManager = primaryTabObj;
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                IsLoading = false;
            }
            catch (OperationCanceledException) { }
        }
        #endregion
    }
}
