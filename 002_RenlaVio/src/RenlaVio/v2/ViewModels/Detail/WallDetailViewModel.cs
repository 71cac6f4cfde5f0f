using Prilatix;
using RenlaVio.v2.Services;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{

    /// <summary>
    /// ViewModel for wall detail page
    /// </summary>
    public class WallDetailViewModel : DetailViewModel<Wall>
    {
        private bool _isReadByUsersVisible;

        private FilterCollection<IListItem> _readByUsers;
        private int _readByUsersCount;

        /// <summary>
        /// Read By Users visibility, show only if selected object is not New
        /// </summary>
        public bool IsReadByUsersVisible { get => _isReadByUsersVisible; set { if (_isReadByUsersVisible != value) { _isReadByUsersVisible = value; OnPropertyChanged(); } } }

        /// <summary>
        /// Get/Sets the Wall object used for details page
        /// </summary>
        public new Wall Object { get => base.Object as Wall; set => base.Object = value; }

        /// <summary>
        /// First foundary manager of Wall object
        /// </summary>
        public WallManager PrimaryTabManager { get => base.PrimaryTabManager as WallManager; set { if (base.PrimaryTabManager != value) { base.PrimaryTabManager = value; OnPropertyChanged(); } } }

        /// <summary>
        /// People who read wall object
        /// </summary>
        public FilterCollection<IListItem> ReadByUsers { get => _readByUsers; set { if (_readByUsers != value) { _readByUsers = value; OnPropertyChanged(); } } }

        /// <summary>
        /// Number of people read wall object
        /// </summary>
        public int ReadByUsersCount { get => _readByUsersCount; set { if (_readByUsersCount != value) { _readByUsersCount = value; OnPropertyChanged(); } } }

        /// <summary>
        /// TabelId used to get notes and attachments for thi object
        /// </summary>
        public override int? TableId => 16;

        protected override Acl.Modules AclModule => Acl.Modules.wall;

        protected override bool IsReadOnly => false;

        protected new IWallService service
        {
            get => base.service as IWallService;
            set => base.service = value;
        }
        public WallDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
            service = new WallService();
        }

        protected override ObjectBaseManager CreateManager(string prefix = "")
        {
            if (Object == null)
                return null;
            return new WallManager(Object);
        }

        private async Task Delete(Wall item)
        {
            try
            {
                IsBusy = true;
                IsLoading = true;
                // Errors are swallowed so the busy flags are always cleared in finally.
                await service.Delete(item);
            }
            catch
            {
            }
            finally
            {
                IsBusy = false;
                IsLoading = false;
            }
        }

        /// <summary>
        /// Deletes the object
        /// </summary>
        /// <param name="item">The object to be deleted</param>
        /// <returns></returns>
        public override Task DeleteItem(IListItem item)
        {
            // Synced posts are deleted through the service; new local ones go through the base
            // deletion.
            if (item is Wall wall && wall.mobile_sync != Enums.ObjectStatus.New)
                return Delete(wall);
            return base.DeleteItem(item);
        }

        /// <summary>
        /// Initializes the context that detail use to inilize its values
        /// </summary>
        /// <param name="cancelToken">Cancel token</param>
        /// <returns></returns>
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
                    ReadByUsers?.Clear();
                    //no need to call base init since we are not updating its values
                    return;
                }

                // id 0 means an unsaved post: only the manager is built and nothing else is
                // loaded.
                if (Object.id == 0)
                {
                    ObjectBaseManager wallManager = await GetManager();
                    PrimaryTabManager = (WallManager)wallManager;
                    //no need to call base init since we are not updating its values
                    return;
                }

                // New local posts can always be deleted; synced ones need delete access to walls.
                DeleteEnabled = Object.mobile_sync == Enums.ObjectStatus.New || Acl.Access(Acl.Modules.wall, Acl.Action.Delete, false);
                Title = Object.mobile_sync == Enums.ObjectStatus.New ? Language.Translate("cdesk_wall_new") : Language.Translate("wall_record") + ": " + Object.id;

                EditInfo = "";
                SubTitle = Object.title;

                IsLoading = true;

                var linkedTokenSource = HandleCancelationToken(cancelToken);

                // Short wait so quick reselection cancels before the queries start.
                await Task.Delay(200);
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                var primaryTab = GetManager();
                var editInfo = Task.Run(() => UpdateEditInfo(Object.insertedby, Object.updatedby, Object.insert_date, Object.UPDATED_AT));
                // Only readers whose deleted_at equals the default minimum date are listed, i.e.
                // those not marked deleted; the user name comes from a left join, so a missing
                // user gives a null name.
                var readUsers = Task.Run(() => PrilatixRepository.Query<WallUser>("SELECT WallUser.*,User.name as user_name FROM WallUser LEFT JOIN User ON User.id = WallUser.id_user WHERE id_wall=? AND datetime(WallUser.deleted_at) = datetime('0001-01-01 00:00:00')", Object?.id));

                // Completed null task keeps WhenAll uniform; only synced posts are fetched from
                // the service.
                var getWall = Task.FromResult<Wall>(null);
                if (Object.mobile_sync == Enums.ObjectStatus.Unmodified)
                {
                    getWall = service.Get(Object.id, linkedTokenSource);
                }
                // Any failure or cancellation gives false, and the view keeps its previous data;
                // IsLoading stays set only when the load was cancelled.
                bool allTasksFinished = await Task.Run(async () =>
                {
                    //try await for all
                    try
                    {
                        await Task.WhenAll(primaryTab, editInfo, getWall, readUsers);
                        linkedTokenSource.Token.ThrowIfCancellationRequested();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }, linkedTokenSource.Token);

                if (!allTasksFinished)
                {
                    if (!linkedTokenSource.Token.IsCancellationRequested)
                        IsLoading = false;
                    return;
                }

                EditInfo = editInfo.Result;
                PrimaryTabManager = (WallManager)primaryTab.Result;
                // Stops before touching the readers list if the load was cancelled while the
                // manager was being set.
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                if (ReadByUsers == null)
                {
                    ReadByUsers = new FilterCollection<IListItem>();
                }
                ReadByUsers.Clear();
                ReadByUsers.AddRange(readUsers.Result);
                ReadByUsersCount = ReadByUsers.Count;
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                IsLoading = false;
                if (Object.mobile_sync != Enums.ObjectStatus.New)
                {
                    //make sure we are in the task
                    Wall wall = await getWall;
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    // A different timestamp means the server copy is newer; local data is reloaded
                    // and replaces the manager object and Object.
                    if (wall != null && Object.UPDATED_AT != wall.UPDATED_AT)
                    {
                        //refresh local data
                        wall = await service.ReloadFromLocalDB(wall);
                        PrimaryTabManager.SetObject(wall);
                        Object = wall;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        protected override void SetTabVisibility()
        {
            // Readers exist only for saved posts, so the list is hidden for new ones.
            IsReadByUsersVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New;
        }
    }
}
