/*
 * Lists requests that have unanswered chat messages and at least one linked CI. Selecting a
 * request shows its CIs and its first discussion, selecting a CI raises CiSelected, and
 * double-clicking a request opens it in a modal detail view. InitAsync rebuilds a map from each
 * request to its CI ids on a background thread, then Refresh binds the map's keys to the request
 * list and restores the previous selection by id. While loaded, a saved Request or a completed
 * sync reloads the whole panel on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Forms;

namespace RenlaVio.Preview
{
    public class VeltanorDiscussionPanel : DynamicLayout
    {
        private GroupBox ciLabel;
        private ListBox ciListBox;
        private DisucssionPreviewRow disucssionPreviewRow;
        private GroupBox reqLabel;
        private ListBox reqListBox;
        /// <summary>
        /// The request last selected in the list; Refresh uses its id to reselect it after a
        /// reload.
        /// </summary>
        private Request request;
        /// <summary>
        /// Maps each listed request to the device ids of its CIs. Only requests with at least one
        /// relation become keys, and these keys are the instances Refresh binds to the request
        /// list.
        /// </summary>
        private Dictionary<Request, List<int>> requestCiRelations;
        private List<Request> requests;
        private NavigationService navigationService = new NavigationService();
        private ProgressBar spinner;
        public event EventHandler<DiscussionCiEventArg> CiSelected;
        public VeltanorDiscussionPanel()
        {
            InitLayout();
        }

        public async Task InitAsync()
        {
            // The progress bar stays indeterminate while the background queries run.
            spinner.Indeterminate = true;
            await Task.Run(() =>
            {
                try
                {
                    // aktualisiere CIs
                    requests = PrilatixRepository.Query<Request>("SELECT * FROM Request WHERE chat_unanswered_count > 0");
                    // Loads related requests onto each request so their ids can be added to the
                    // relation query below.
                    Request.MassLoadReqToReqRelations(requests);

                    List<int> reqIds = requests.Select(arg => arg.id).ToList();
                    var parentReqIds = requests.Where(arg => arg.ReqToReqRelations != null).SelectMany(arg => arg.ReqToReqRelations);
                    // The ids of the listed requests and of all their related requests go into one
                    // IN list, so a single query fetches relations for both.
                    reqIds.AddRange(parentReqIds.Select(arg => (int)arg.id));
                    var distReqIds = reqIds.Distinct();

                    // This local list of relation rows is separate from the field of the same
                    // name. Rows are kept only when device_id is positive and both deletion dates
                    // equal the minimum date.
                    var requestCiRelations = PrilatixRepository.Query<RequestToCIRelations>("SELECT * FROM RequestToCIRelations WHERE " +
                        " request_id in (" + String.Join(",", reqIds) + ") " +
                        " AND device_id > 0 AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND datetime(req_deleted_at) = datetime('0001-01-01 00:00:00')");
                    this.requestCiRelations = new Dictionary<Request, List<int>>();

                    foreach (var request in requests)
                    {
                        // A relation belongs to a request if it names the request itself or any of
                        // its related requests. If request 5 relates to request 12, rows (5,
                        // device 100) and (12, device 200) give request 5 the list [100, 200].
                        var filtered = requestCiRelations.Where(arg =>
                            arg.request_id == request.id
                            || (request.ReqToReqRelations != null && request.ReqToReqRelations.Where(arg2 => arg2.id is int && (int)arg2.id == arg.request_id).Count() > 0));

                        // Requests with no matching relation are never added, so they never appear
                        // in the list.
                        if (filtered != null && filtered.Count() > 0)
                        {
                            if (!this.requestCiRelations.ContainsKey(request))
                            {
                                this.requestCiRelations.Add(request, filtered.Select(arg => arg.device_id).ToList());
                            }
                            else
                            {
                                this.requestCiRelations[request].AddRange(filtered.Select(arg => arg.device_id).ToList());
                            }

                            this.requestCiRelations[request].Distinct();
                        }
                    }
                }
                catch (Exception)
                {
                    // On any failure both collections are reset to empty, so Refresh shows an
                    // empty list instead of stale data.
                    requests = new List<Request>();
                    this.requestCiRelations = new Dictionary<Request, List<int>>();
                }
            });
            spinner.Indeterminate = false;
            Refresh();
        }

        public void Refresh()
        {
            // The request list shows only requests that have linked CIs.
            var finishedReqs = requestCiRelations.Select(arg => arg.Key).ToList();
            reqListBox.DataStore = finishedReqs;
            if (request != null)
            {
                // Matched by id rather than by reference because InitAsync creates new Request
                // instances on every reload.
                reqListBox.SelectedIndex = finishedReqs.FindIndex(arg => arg.id == request.id);

                if (reqListBox.SelectedIndex == -1)
                {
                    // The previous request is no longer listed, so the remembered selection is
                    // dropped.
                    request = null;
                }
            }
            else
            {
                reqListBox.SelectedIndex = -1;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            NotificationManager.ItemSavedToDB += DBChanged;
            NotificationManager.SyncCompleted += SyncCompleted;

            base.OnLoad(e);
        }

        protected override void OnUnLoad(EventArgs e)
        {
            NotificationManager.ItemSavedToDB -= DBChanged;
            NotificationManager.SyncCompleted -= SyncCompleted;

            base.OnUnLoad(e);
        }

        private void CiListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            var ciPreviews = ciListBox.DataStore as List<DiscussionCiEventArg>;
            if (ciPreviews != null)
            {
                // With no selection the index is -1, ElementAtOrDefault returns null, and no event
                // is raised.
                var selectedCiPreview = ciPreviews.ElementAtOrDefault(ciListBox.SelectedIndex);
                if (selectedCiPreview != null)
                {
                    CiSelected?.Invoke(this, selectedCiPreview);
                }
            }
        }

        private void DBChanged(object sender, IDatabaseObject item)
        {
            // Only saved requests trigger a reload. AsyncInvoke moves the reload onto the UI
            // thread because the notification may arrive from elsewhere.
            if (item is Request)
            {
                Application.Instance.AsyncInvoke(async () =>
                {
                    await InitAsync();
                });
            }
        }

        /// <summary>
        /// Stacks four vertical sections: the thin progress bar, the request group (which takes the
        /// spare space), the CI group padded 10 above and below, and the discussion row, which
        /// stays hidden until a request with CIs is selected.
        /// </summary>
        private void InitLayout()
        {
            spinner = new ProgressBar { Enabled = true, Height = 5 };
            spinner.Style = "unified";
            spinner.Indeterminate = false;
            spinner.BackgroundColor = PrilatixColors.DefaultBackground;

            reqListBox = new ListBox();
            reqListBox.Style = "unified";
            ciListBox = new ListBox()
            {
                Height = 80,
            };
            ciListBox.Style = "unified";
            disucssionPreviewRow = new DisucssionPreviewRow()
            {
                PopupLocation = DisucssionPreviewRow.ShowPopupLocation.Right,
                Height = 250,
                Visible = false,
            };

            reqLabel = new GroupBox
            {
                Font = FormHelper.SansProBold,
                Text = Language.Translate("cdesk_request_lbl"),
                Content = reqListBox,
                Style = "preview"
            };

            ciLabel = new GroupBox
            {
                Font = FormHelper.SansProBold,
                Text = Language.Translate("linked_ci"),
                Content = ciListBox,
                Style = "preview"
            };

            this.reqListBox.SelectedIndexChanged += ReqListBox_SelectedIndexChanged;
            this.reqListBox.MouseDoubleClick += ReqListBox_MouseDoubleClick;
            this.ciListBox.SelectedIndexChanged += CiListBox_SelectedIndexChanged;

            BeginVertical();
            Add(spinner);
            EndVertical();

            BeginVertical(xscale: true, yscale: true);
            Add(reqLabel, true, true);
            EndVertical();

            BeginVertical(padding: new Eto.Drawing.Padding(0, 10));
            Add(ciLabel, true, true);
            EndVertical();

            BeginVertical();
            Add(disucssionPreviewRow, true);
            EndVertical();
        }

        private async void ReqListBox_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            var requestPreviewArg = reqListBox.DataStore as List<Request>;
            if (requestPreviewArg != null)
            {
                var selectedRequestPreview = requestPreviewArg.ElementAtOrDefault(reqListBox.SelectedIndex);
                if (selectedRequestPreview == null)
                {
                    return;
                }

                // Opens the detail view of the double-clicked request as a modal; a double-click
                // with nothing selected does nothing.
                await navigationService.NavigateToObjectModal<Request>(new RequestDetailPanel(selectedRequestPreview.id, "", "", 0, 0));
            }
        }

        private async void ReqListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            var requestPreviewArg = reqListBox.DataStore as List<Request>;
            if (requestPreviewArg != null)
            {
                var selectedRequestPreview = requestPreviewArg.ElementAtOrDefault(reqListBox.SelectedIndex);
                List<int> ciIds = null;
                // The lookup works because the list's items are the dictionary's own key
                // instances. With no selection or no entry, the CI list is cleared and the
                // discussion row is hidden.
                if (selectedRequestPreview == null || !requestCiRelations.TryGetValue(selectedRequestPreview, out ciIds))
                {
                    disucssionPreviewRow.Visible = false;
                    ciListBox.DataStore = null;

                    return;
                }

                this.request = selectedRequestPreview;
                // The id and name columns are aliased to CiId and CiName so the query fills
                // DiscussionCiEventArg directly.
                var ciPreviews = PrilatixRepository.Query<DiscussionCiEventArg>("SELECT id as CiId, name as CiName FROM CmdbCi WHERE id in (" + string.Join(",", ciIds) + ")");

                foreach(var ciPreview in ciPreviews)
                {
                    // Each CI row carries the request id, so a CiSelected handler knows which
                    // request the CI was chosen under.
                    ciPreview.RequestId = request.id;
                }

                ciListBox.DataStore = ciPreviews;

                // Picks the request's first discussion whose type is not "I".
                var firstDiscussion = DiscussionManager.Get(request.id).FirstOrDefault(arg => arg.type != "I");

                disucssionPreviewRow.Visible = true;
                await disucssionPreviewRow.InitAsync(request, firstDiscussion, default);
            }
        }

        private void SyncCompleted(object sender, String args)
        {
            // A completed sync always reloads, whatever was synced, and does so on the UI thread.
            Application.Instance.AsyncInvoke(async () =>
            {
                await InitAsync();
            });
        }

        /// <summary>
        /// Serves as both a CI list row and the CiSelected payload. Key is the CI id as text, and
        /// Text reads and writes CiName.
        /// </summary>
        public class DiscussionCiEventArg : IListItem
        {
            public int CiId { get; set; }
            public string CiName { get; set; }

            public string Key
            {
                get { return CiId.ToString(); }
            }

            public int RequestId { get; set; }

            public string Text
            {
                get { return CiName; }
                set { CiName = value; }
            }
        }
    }
}
