/*
 * Fetches a record's change history from the server in the background and shows it in a list box,
 * with a centred label above for progress, a missing connection or an empty result. Setting Object
 * resets the loaded id and reloads only while the tab is selected. Selecting the tab reloads when
 * the loaded id differs from the current record's id. LoadHistory runs the request on a worker
 * thread and drops the result if Object changed in the meantime. It then fills the list on the UI
 * thread, either grouped through the platform style or as a flat data store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prilatix;
using Prilatix.Managers;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Controls.Detail
{
    /// <summary>
    /// Tab with the change history of the record, fetched from the server when the tab is shown
    /// and grouped by time and author. Renderer turns each change into its line of text.
    /// </summary>
    public class HistoryTab : DetailSection, ISectionTab, IDetailScrollable
    {
        /// <summary>
        /// Part of the request URL between "api/" and the record id; a value of "requests" with id
        /// 42 gives api/requests/42/history.
        /// </summary>
        private readonly string apiPath;
        private readonly ListBox listBox;
        private readonly Label messageLbl;
        private IDatabaseObject _object;
        /// <summary>
        /// Id of the record whose history is shown; -1 means nothing is loaded, so the next
        /// selection of the tab fetches again.
        /// </summary>
        private int loadedId = -1;

        public HistoryTab(string apiPath)
        {
            this.apiPath = apiPath;

            listBox = new ListBox
            {
                Style = "HistoryView",
                BackgroundColor = PrilatixColors.DefaultBackground,
                Font = FormHelper.PoppinsRegular
            };
            messageLbl = new Label
            {
                Font = FormHelper.PoppinsItalic,
                TextColor = PrilatixColors.PlaceholderForeground,
                TextAlignment = TextAlignment.Center
            };

            // The message row keeps its natural height, and only the list box grows vertically
            // with the tab.
            var layout = new DynamicLayout { Padding = new Padding(10) };
            layout.BeginVertical();
            layout.Add(messageLbl, true, false);
            layout.EndVertical();
            layout.BeginVertical(yscale: true);
            layout.Add(listBox, true, true);
            layout.EndVertical();
            Content = layout;
        }

        /// <summary>
        /// Makes the text of each change, per record type.
        /// </summary>
        public HistoryRenderer Renderer { get; set; }

        public bool SupportSecondaryTab { get; set; } = true;

        public IDatabaseObject Object
        {
            get => _object;
            set
            {
                // Assigning the same object again keeps the shown history and sends no request.
                if (_object != value)
                {
                    _object = value;
                    // Reset so that a new object with the same id as the old one is still fetched
                    // when the tab is next selected.
                    loadedId = -1;
                    OnPropertyChanged();
                    if (IsSelected)
                    {
                        // The returned task is discarded, so the setter does not wait for the
                        // load.
                        _ = LoadHistory();
                    }
                }
            }
        }

        /// <summary>
        /// True whenever the list has at least one entry; this is not measured against the
        /// control's height.
        /// </summary>
        public bool ScrollbarVisible => listBox.DataStore != null && listBox.DataStore.Any();

        public void ScrollToTop()
        {
            if (listBox.DataStore != null && listBox.DataStore.Any())
            {
                listBox.SelectedIndex = 0;
            }
        }

        public void ScrollToBottom()
        {
            // Count() walks the data store, and a null store counts as 0, so an empty or unset
            // list leaves the selection alone.
            var count = listBox.DataStore?.Count() ?? 0;
            if (count > 0)
            {
                listBox.SelectedIndex = count - 1;
            }
        }

        public override void OnSelectedChanged()
        {
            base.OnSelectedChanged();
            // Loads only when the tab becomes selected and nothing is loaded yet (-1) or the shown
            // history belongs to another id.
            if (IsSelected && Object != null && loadedId != Object.id)
            {
                _ = LoadHistory();
            }
        }

        protected override void SetTitle()
        {
            ShowHeader(Language.Translate("req_history_section"));
        }

        /// <summary>
        /// The answer holds one list of changes per part of the record; all are merged and shown
        /// newest first. Without a connection the tab says so.
        /// </summary>
        private async Task LoadHistory()
        {
            // Captured once, so the request, the saved id and the staleness check all refer to the
            // same record.
            var obj = Object;
            if (obj == null)
            {
                return;
            }

            if (!InternetAccess.HasInternetAccess)
            {
                ShowMessage(Language.Translate("prilatix_no_network_connection_lbl"));
                return;
            }

            ShowMessage(Language.Translate("prilatix_syncing"));
            // Read here on the calling thread and then given to every History entry inside the
            // worker.
            var renderer = Renderer;
            var histories = await Task.Run(() =>
            {
                var list = new List<History>();
                try
                {
                    // Blocking call made on the thread pool; each property of the returned object
                    // holds an array of History entries for one part of the record.
                    var response = ApiPortal.Get<JObject>("api/" + apiPath + "/" + obj.id + "/history", "", "", null, true);
                    if (response != null)
                    {
                        foreach (var property in response)
                        {
                            // Each property value is turned back into JSON text and parsed as a
                            // list; a null result is skipped.
                            var items = JsonConvert.DeserializeObject<List<History>>(property.Value.ToString());
                            if (items != null)
                            {
                                list.AddRange(items);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failure is only logged, so whatever entries were collected before it are
                    // still shown, possibly none.
                    PrilatixLogger.Log("HistoryTab", ex);
                }
                foreach (var item in list)
                {
                    item.Renderer = renderer;
                }
                // Entries without a created time compare as null, which sorts below every value
                // and so ends up last in descending order.
                return list.OrderByDescending(arg => arg.created?.at).ToList();
            });

            // The record may have changed while the history was loading.
            if (obj != Object)
            {
                // The result belongs to an earlier record and is discarded, and loadedId keeps its
                // old value.
                return;
            }

            loadedId = obj.id;
            // Invoke runs the update on the UI thread and waits for it to finish.
            Application.Instance.Invoke(() =>
            {
                // A platform style that supports grouping gets the entries grouped by each
                // History's GroupText, with no extra sort keys. Otherwise the list box receives
                // the flat newest-first list.
                if (listBox.Handler is IListBoxStyle style)
                {
                    style.SetGroupList(histories, nameof(History.GroupText), new Dictionary<string, ListSortDirection>());
                }
                else
                {
                    listBox.DataStore = histories;
                }
                // Null hides the label; an empty result shows the no-items text instead.
                ShowMessage(histories.Count == 0 ? Language.Translate("cm_no_items_filter") : null);
            });
        }

        private void ShowMessage(string text)
        {
            // Posted to the UI thread without waiting, so it can be called from any thread; a null
            // or empty text hides the label.
            Application.Instance.AsyncInvoke(() =>
            {
                messageLbl.Text = text;
                messageLbl.Visible = !string.IsNullOrEmpty(text);
            });
        }
    }
}
