/*
 * Backs a discussion detail pane. Init reads the bound Discussion and shows one of two things: its
 * linked Request (header, title, refresh allowed) or, when there is none, the Email found by
 * id_email. It then sets tab visibility and loads edit info in the background. Saving is switched
 * off: Save and SaveLocal return (false, "") and CreateManager returns no manager. ReSyncItem
 * pulls discussion rows from the portal API into the local repository. FastComplete runs the
 * request service's fast-complete off the UI thread and sends the busy flags and result message
 * back through Application.Instance.Invoke.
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
    public class DiscussionDetailViewModel : DetailViewModel<Prilatix.Discussion>
    {
        public bool CanCompleteRequest
        {
            get => _canCompleteRequest;
            set { if (_canCompleteRequest != value) { _canCompleteRequest = value; OnPropertyChanged(); } }
        }
        public int DiscussionId
        {
            get => _discussionId;
            // Unlike the other setters, this one raises PropertyChanged even when the value is
            // unchanged, so assigning default on each empty Init still notifies.
            set { _discussionId = value; OnPropertyChanged(); }
        }
        public Email Email
        {
            get => _email;
            set { if (_email != value) { _email = value; OnPropertyChanged(); } }
        }
        public bool IsDiscussionVisible
        {
            get => _isDiscussionVisible;
            set { if (_isDiscussionVisible != value) { _isDiscussionVisible = value; OnPropertyChanged(); } }
        }
        public bool IsRelatedDiscssionEnabled
        {
            get => _isRelatedDiscssionEnabled;
            set { if (_isRelatedDiscssionEnabled != value) { _isRelatedDiscssionEnabled = value; OnPropertyChanged(); } }
        }
        public bool IsEmailVisible
        {
            get => _isEmailVisible; set { if (_isEmailVisible != value) { _isEmailVisible = value; OnPropertyChanged(); } }
        }
        public bool IsFillListVisible
        {
            get => _isFillListVisible; set { if (_isFillListVisible != value) { _isFillListVisible = value; OnPropertyChanged(); } }
        }
        /// <summary>
        /// Hides base.Object with a typed view; the "as" cast yields null when the base holds
        /// something other than a Discussion.
        /// </summary>
        public new Prilatix.Discussion Object
        {
            get => base.Object as Discussion;
            set => base.Object = value;
        }
        public Request Request
        {
            get => _request;
            set { if (_request != value) { _request = value; OnPropertyChanged(); } }
        }
        /// <summary>
        /// Every discussion passes the rights check here, whatever its ACL data.
        /// </summary>
        protected override bool CheckRights()
        {
            return true;
        }

        public override int? TableId
        {
            get => null;
        }
        protected override Prilatix.Acl.Modules AclModule => Prilatix.Acl.Modules.request_tab_discussion;
        protected override bool IsReadOnly => false;
        /// <summary>
        /// Typed view of base.service; a service not implementing IDiscussionService reads back as
        /// null.
        /// </summary>
        protected new RenlaVio.v2.Services.IDiscussionService service
        {
            get => base.service as RenlaVio.v2.Services.IDiscussionService; set => base.service = value;
        }
        private int _discussionId = default;
        private Email _email;
        private bool _isDiscussionVisible;
        private bool _isRelatedDiscssionEnabled = false;

        private bool _isEmailVisible;

        private bool _isFillListVisible;

        private Request _request;
        private bool _canCompleteRequest;
        private readonly IRequestService requestService;
        /// <summary>
        /// Both services are constructed here rather than passed in. SaveEnabled starts false,
        /// matching the no-op Save methods.
        /// </summary>
        public DiscussionDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
            service = new RenlaVio.v2.Services.DiscussionService();
            requestService = new RenlaVio.v2.Services.RequestService();
            SaveEnabled = false;
        }

        public override async Task ReSyncItem(IListItem item)
        {
            IsBusy = true; IsLoading = true;
            await Task.Run(() =>
                {
                // The token is the value of the setting stored under id 0. A missing setting or
                // empty value gives "", and then no API call is made.
                var setting = PrilatixRepository.GetItem<DbSetting>(0);
                var token = setting != null && !String.IsNullOrEmpty(setting.value) ? setting.value : "";
                if (!String.IsNullOrEmpty(token))
                {
                    var data = ApiPortal.Get<ApiPortal.MdeviceSync>("api/mdevice/pg:" + "1" + "/pp:all", token.ToString(), "objects=disc");
                    // The repository is written only when the response has at least one disc
                    // entry; a null response or an empty list leaves local data as it was.
                    if (data != null && data.disc?.Count > 0)
                    {
                        Prilatix.PrilatixRepository.SaveItems(data.disc);
                    }
                }
            });

            IsLoading = false; IsBusy = false;
        }
        /// <summary>
        /// The work runs inside Task.Run, so the await does not resume on the UI thread; each
        /// property change goes through Application.Instance.Invoke instead.
        /// </summary>
        public Task<SaveReponse<Request>> FastComplete(Request item, bool blockNotify)
        {
            return Task.Run(async () =>
            {
                Application.Instance.Invoke(() => 
                { 
                    IsBusy = true; 
                    IsLoading = true;
                });
                SaveReponse<Request> rs = null;
                try
                {
                    rs = await requestService.FastComplete(item, blockNotify, false);
                }
                finally
                {
                    Application.Instance.Invoke(() => 
                    { 
                        IsBusy = false; 
                        IsLoading = false; 
                        if (rs != null)
                            Notification = rs.Message;
                    });
                }
                return rs;
            });
        }
        public override Task<(bool, string)> Save()
        {
            return Task.FromResult((false, string.Empty));
        }
        public override Task<(bool, string)> SaveLocal()
        {
            return Task.FromResult((false, string.Empty));
        }
        protected override ObjectBaseManager CreateManager(string prefix = "")
        {
            return null;
        }
        protected override async Task Init(CancellationToken cancelToken)
        {
            try
            {
                // With no object bound, the displayed fields are blanked and Init returns before
                // IsLoading is ever set.
                if (Object == null)
                {
                    Title = "";
                    SubTitle = "";
                    Email = null;
                    Request = null;
                    DiscussionId = default;
                    return;
                }
                IsLoading = true;
                // Evaluated before the pause below, so it reflects the object as it was when Init
                // started.
                CanCompleteRequest = Object?.Request != null ? Object.Request.CanComplete : false;
                var linkedTokenSource = HandleCancelationToken(cancelToken);
                // If the linked token is cancelled during the 200 ms pause, Init stops here before
                // Request, Email or the titles change.
                await Task.Delay(200);
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                if (Object.Request != null)
                {
                    Request = Object.Request;
                    Title = Request.Header;
                    SubTitle = Request.req_title;
                    Email = null;
                    CanRefresh = true;
                }
                else
                {
                    Request = null;
                    // The lookup can return null, in which case SubTitle becomes null and the
                    // email tab stays hidden.
                    Email = PrilatixRepository.GetItem<Email>(Object.id_email);
                    Title = Language.Translate("sent_message");
                    SubTitle = Email?.subject;
                    CanRefresh = false;
                }


                DiscussionId = Object.id;
                // Must follow the branch above, because visibility is computed from the Request
                // and Email just assigned.
                SetTabVisibility();
                var editInfo = Task.Run(() =>
                {
                    // Discussions without a request get an empty edit-info string.
                    return Object.Request != null ? UpdateEditInfo(Object.Request.insertedby, Object.Request.updatedby, Object.Request.idatetime, Object.Request.UPDATED_AT, Object.Request.creator) : "";
                });



                // Failures and cancellation inside the wait collapse to false, and the method then
                // returns; IsLoading stays true only on cancellation.
                var tasks = await Task.Run(async () =>
                {
                    try
                    {

                        await Task.WhenAll(editInfo);
                        linkedTokenSource.Token.ThrowIfCancellationRequested();
                        return true;
                    }
                    catch { return false; }
                }, linkedTokenSource.Token);
                if (!tasks)
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    IsLoading = false;
                    return;
                }

                // The task has already completed at this point, so Result returns without
                // blocking.
                EditInfo = editInfo.Result;


                IsLoading = false;
            }
            catch (OperationCanceledException)
            {
            }
        }

        protected override void SetTabVisibility()
        {
            // Example: an email-based discussion gives email tab on and discussion tab off. A
            // request-based one turns on the discussion tab, and turns on the fill list too only
            // if the request is no longer New, fulfillment read access is granted and fills are
            // enabled globally.
            IsEmailVisible = Email != null;
            IsDiscussionVisible = Request != null;
            IsFillListVisible = Request != null && Request.mobile_sync != Prilatix.Enums.ObjectStatus.New && Prilatix.Acl.Access(Prilatix.Acl.Modules.fulfillment, Prilatix.Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.fill.enabled;

        }
    }
}
