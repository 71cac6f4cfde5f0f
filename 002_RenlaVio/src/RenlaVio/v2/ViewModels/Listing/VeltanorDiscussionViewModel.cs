/*
 * Loads requests that have unanswered chats and whose newest non-'I' discussion is of type 'C',
 * maps each one to the device ids linked to it or to its related requests, and shows those devices
 * for the selected request. InitAsync cancels any earlier load and runs the query work on a
 * background task. When that work ends, the finally block rebuilds Requests on the UI thread from
 * the keys of RequestCiRelations. Setting SelectedRequestKey runs LoadCis, which reads that same
 * map, while a change to SearchText restarts a one-shot timer that reloads. RegisterHandlers must
 * run first to subscribe to save and sync events and do the first load, and RemoveHandlers undoes
 * the subscriptions.
 */
using RenlaVio.Preview;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using Prilatix;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class VeltanorDiscussionViewModel : BaseViewModel
    {
        #region Commons & Dispose

        /// <summary>
        /// InitAsync cancels this runner's current token before starting a new load, and the load
        /// checks that token between steps, so a superseded load returns false early.
        /// </summary>
        Prilatix.Utils.TaskRunner<bool> searchhRunner; // cancellable async methods

        public VeltanorDiscussionViewModel()
        {
            searchhRunner = new Prilatix.Utils.TaskRunner<bool>() { Debug = $"{nameof(VeltanorDiscussionViewModel)}_Search" };
        }

        #endregion Commons & Dispose

        #region Properties

        bool _ciListVisible;
        public bool CiListVisible
        {
            get { return _ciListVisible; }
            set { if (_ciListVisible != value) { _ciListVisible = value; OnPropertyChanged(); } }
        }

        bool _isLoading;
        public bool IsLoading
        {
            get { return _isLoading; }
            set { if (_isLoading != value) { _isLoading = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Devices of the selected request, refilled on the UI thread by LoadCis.
        /// </summary>
        public FilterCollection<VeltanorDiscussionPanel.DiscussionCiEventArg> Cis { get; private set; } = new FilterCollection<VeltanorDiscussionPanel.DiscussionCiEventArg>();

        public FilterCollection<VeltanorReqDiscussion> Requests { get; private set; } = new FilterCollection<VeltanorReqDiscussion>();

        /// <summary>
        /// Replaced as a whole by each load rather than edited in place, so LoadCis always reads
        /// one complete map; every value list holds at least one distinct device id.
        /// </summary>
        public Dictionary<VeltanorReqDiscussion, List<int>> RequestCiRelations { get; set; }

        VeltanorReqDiscussion _selectedRequest;
        public VeltanorReqDiscussion SelectedRequest
        {
            get { return _selectedRequest; }
            set { _selectedRequest = value; OnPropertyChanged(); }
        }

        string _selectedRequestKey;
        public string SelectedRequestKey
        {
            get { return _selectedRequestKey; }
            set { _selectedRequestKey = value; OnPropertyChanged(); }
        }

        private string _searchText;
        public string SearchText
        {
            get { return _searchText; }
            set { if (_searchText != value) { _searchText = value; OnPropertyChanged(); } }
        }
        /// <summary>
        /// One-shot 250 ms timer; OnPropertyChanged stops and restarts it on each SearchText
        /// change, so one reload fires 250 ms after the last edit.
        /// </summary>
        System.Timers.Timer searchTimer = new System.Timers.Timer(250) { AutoReset = false };

        #endregion Properties

        #region Methods

        public async Task InitAsync()
        {
            searchhRunner.CancelTask();
            await searchhRunner.RunSingleTask(InitAsyncInternal(searchhRunner.CancellationToken));
        }

        // https://docs.microsoft.com/en-us/dotnet/csharp/async#recognize-cpu-bound-and-io-bound-work
        public async Task<bool> InitAsyncInternal(CancellationToken token)
        {
            return await Task.Run(async () =>
            {
                // Set from the background task; the finally block clears it once the list has been
                // rebuilt.
                IsLoading = true;

                List<VeltanorReqDiscussion> reqs = null;
                try
                {
                    // Read once so the WHERE clause and its parameter come from the same value.
                    var search = SearchText;
                    reqs = PrilatixRepository.Query<VeltanorReqDiscussion>("SELECT Request.*, MAX(Discussion.insert_date) as chat_unanswered_last_date, Discussion.type as last_disc_type " +
                                " FROM Request LEFT JOIN Discussion ON Discussion.id_req = Request.id AND Discussion.type != 'I' " +
                                " WHERE " + (string.IsNullOrEmpty(search) ? "" : "Request.req_title MATCH ? AND ") +
                                " (Request.chat_unanswered_count > 0) " +
                                " GROUP BY Request.id " +
                                " ORDER BY  MAX(Discussion.insert_date) DESC",
                                string.IsNullOrEmpty(search) ? new object[0] : new object[] { "%" + search + "%" });
                    // In SQLite, a bare column next to a single MAX() takes its value from the row
                    // holding that maximum, so last_disc_type is the type of the newest non-'I'
                    // discussion; only requests where that type is 'C' are kept.
                    reqs = reqs?.Where(arg => arg.last_disc_type == "C")?.ToList();

                    if (token.IsCancellationRequested)
                        return false;

                    var reqIds = reqs.Select(arg => arg.id).ToList();
                    // Rows whose three deleted dates equal the default date are the undeleted
                    // links; a link counts in either direction.
                    var relationsIds = PrilatixRepository.Query<RequestToRequestRelations>("SELECT RequestToRequestRelations.* FROM RequestToRequestRelations " +
                            " WHERE datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND datetime(req_deleted_at) = datetime('0001-01-01 00:00:00') " +
                            " AND datetime(relation_from_request_deleted_at) = datetime('0001-01-01 00:00:00') AND "
                            + $"(RequestToRequestRelations.request_id IN ({string.Join(",", reqs.Select(arg => arg.id).Distinct().ToList())}) " +
                                $" OR  RequestToRequestRelations.related_request_id IN ({string.Join(",", reqs.Select(arg => arg.id).Distinct().ToList())}))");

                    if (token.IsCancellationRequested)
                        return false;

                    // Related requests' ids are added so their device links are fetched too.
                    reqIds.AddRange(relationsIds.Select(arg => arg.request_id)); // add relations ids;
                    reqIds.AddRange(relationsIds.Select(arg => arg.related_request_id)); // add relations ids;
                    reqIds = reqIds.Distinct().ToList();

                    // Example: for request 5 with links (5→8) and (3→5), reqRelsDict gets 5:[8]
                    // and reqOppositeRelsDict gets 8:[5] and 5:[3].
                    var reqRelsDict = new Dictionary<int, List<int>>();
                    var reqOppositeRelsDict = new Dictionary<int, List<int>>();
                    foreach (var rels in relationsIds)
                    {
                        if (token.IsCancellationRequested)
                            return false;

                        if (!reqRelsDict.ContainsKey(rels.request_id))
                            reqRelsDict.Add(rels.request_id, new List<int>());
                        reqRelsDict[rels.request_id].Add(rels.related_request_id);

                        if (!reqOppositeRelsDict.ContainsKey(rels.related_request_id))
                            reqOppositeRelsDict.Add(rels.related_request_id, new List<int>());
                        reqOppositeRelsDict[rels.related_request_id].Add(rels.request_id);
                    }

                    // device_id > 0 keeps only links that name a device.
                    var cis = PrilatixRepository.Query<RequestToCIRelations>("SELECT * FROM RequestToCIRelations WHERE " + 
                            " request_id in (" + string.Join(",", reqIds) + ") " +
                            " AND device_id > 0 " +
                            " AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND datetime(req_deleted_at) = datetime('0001-01-01 00:00:00') " +
                            " ORDER BY id DESC"
                        );

                    var relations = new Dictionary<VeltanorReqDiscussion, List<int>>();
                    foreach (var item in reqs)
                    {
                        if (token.IsCancellationRequested)
                            return false;

                        // Continuing the example, request 5 collects device links whose request_id
                        // is 5, 8 (through reqRelsDict) or 3 (through reqOppositeRelsDict).
                        var items = cis.Where(arg => arg.request_id == item.id ||
                                (reqRelsDict.TryGetValue(item.id, out var reqRelsIds) && reqRelsIds.FirstOrDefault(arg2 => arg2 == arg.request_id) != 0) ||
                                (reqOppositeRelsDict.TryGetValue(item.id, out var reqOppoRelsIds) && reqOppoRelsIds.FirstOrDefault(arg2 => arg2 == arg.request_id) != 0));
                        // Requests with no matching device links get no entry, and so never appear
                        // in Requests.
                        if (items != null && items.Count() > 0)
                        {
                            if (!relations.ContainsKey(item))
                                relations.Add(item, items.Select(arg => arg.device_id).ToList());
                            else relations[item].AddRange(items.Select(arg => arg.device_id).ToList());
                            // Removes repeats, such as one device linked to both a request and a
                            // related request.
                            relations[item] = relations[item].Distinct().ToList();
                        }
                    }

                    RequestCiRelations = relations;
                    return true;
                }
                catch (Exception e)
                {
                    // An empty map here makes the finally block empty the visible list.
                    reqs = new List<VeltanorReqDiscussion>();
                    RequestCiRelations = new Dictionary<VeltanorReqDiscussion, List<int>>();
                    return false;
                }
                finally
                {
                    // Requests is rebuilt from the map's keys, not from reqs, so only requests
                    // with devices are listed.
                    var uReqs = RequestCiRelations.Select(arg => arg.Key).ToList();  // the real order
                    // Captured before the UI call so the old selection can be restored after
                    // Clear.
                    var temp = SelectedRequestKey;
                    await Application.Instance.InvokeAsync(() =>
                    {
                        Requests.Clear();
                        Requests.AddRange(uReqs);

                        // The key is restored only if that request is still listed; setting it
                        // triggers LoadCis again.
                        if (Requests.Any(arg => arg.Key == temp))
                            SelectedRequestKey = temp;
                    });
                    IsLoading = false;
                }
            });
        }

        /// <summary>
        /// Subscribes before the first load so saves during that load also cause a reload.
        /// </summary>
        public async void RegisterHandlers()
        {
            NotificationManager.SyncCompleted += SyncCompleted;
            NotificationManager.ObjectSaved += ObjectSaved;
            NotificationManager.ObjectSavedLocal += ObjectSavedLocal;
            searchTimer.Elapsed += SearchTimer_Elapsed;

            await InitAsync();
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread; InitAsync does its work off the UI
        /// thread anyway.
        /// </summary>
        private async void SearchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            await InitAsync();
        }

        public void RemoveHandlers()
        {
            NotificationManager.SyncCompleted -= SyncCompleted;
            NotificationManager.ObjectSaved -= ObjectSaved;
            NotificationManager.ObjectSavedLocal -= ObjectSavedLocal;
            searchTimer.Elapsed -= SearchTimer_Elapsed;
        }

        /// <summary>
        /// Routes two property changes to side effects after the normal notification has gone out.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            switch (propertyName)
            {
                // The setter has no equality check, so even assigning the same key reloads the
                // device list.
                case nameof(SelectedRequestKey):
                    await LoadCis();
                    break;
                case nameof(SearchText):
                    searchTimer.Stop();
                    searchTimer.Start();
                    break;
            }
        }

        /// <summary>
        /// Runs wholly on the UI thread because it changes Cis and SelectedRequest, which the view
        /// binds to.
        /// </summary>
        private async Task LoadCis()
        {
            await Application.Instance.InvokeAsync(() =>
            {
                var req = Requests.FirstOrDefault(arg => arg.Key == SelectedRequestKey);
                Cis.Clear();
                // A key that is no longer in the list, or a request without devices, clears
                // SelectedRequest and leaves the device list empty.
                if (req == null || !RequestCiRelations.TryGetValue(req, out var list))
                {
                    SelectedRequest = null;
                    return;
                }
                // One placeholder per device id, with the ids passed as parameters; the list is
                // never empty because the map holds no empty lists.
                Cis.AddRange(PrilatixRepository.Query<VeltanorDiscussionPanel.DiscussionCiEventArg>("SELECT id as CiId, name as CiName FROM CmdbCi WHERE id IN (" + string.Join(",", list.Select(arg => "?")) + ")", list.Cast<object>().ToArray()));
                // Set after Cis is filled so the request and its devices change together.
                SelectedRequest = req;
            });
        }

        /// <summary>
        /// Only saved requests or discussions can change the list, so other objects are ignored.
        /// </summary>
        private async void ObjectSaved(object sender, ObjectSavedEventArgs e)
        {
            if (e.Object is Request || e.Object is Discussion)
            {
                await InitAsync();
            }
        }

        private async void ObjectSavedLocal(object sender, IDatabaseObject e)
        {
            if (e is Request || e is Discussion)
            {
                await InitAsync();
            }
        }

        private async void SyncCompleted(object sender, string arg)
        {
            // An empty sync name, or one containing "req" or "disc", may mean requests or
            // discussions changed.
            if (string.IsNullOrEmpty(arg) || arg.Contains("req") || arg.Contains("disc"))
            {
                await InitAsync();
            }
        }

        #endregion Methods

    }
}
