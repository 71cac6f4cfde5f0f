/*
 * Lists the change history of one record in a column list box. When there is internet access,
 * Refresh fetches {apiPath}/history on a background task and joins the arrays under every property
 * of the returned JSON into one list, newest first. On Mac it also groups entries by creation time
 * and author. RefreshUI then runs on the UI thread: it loads the content once and rebuilds the
 * items only when the serialized list differs from the last one shown. Without internet, only
 * RefreshUI runs.
 */
using Prilatix;
using RenlaVio;
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
    public class HistoryLayout : DetailSubLayout
    {
        #region Members
        CdeskListBox _layout;
        string apiPath;
        /// <summary>
        /// Becomes true once a fetch has finished, even an empty or failed one. It decides whether
        /// an empty list reads "no items" or "syncing".
        /// </summary>
        bool downloaded;
        List<History> list;
        #endregion

        #region Accessors
        public override Control Layout
        {
            get
            {
                if (_layout == null)
                {
                    _layout = new CdeskListBox
                    {
                        Style = "unified",
                        BackgroundColor = ColorHelper.White,
                        ColumnsConfig = HistoryColumns.Columns
                    };
                }

                return _layout;
            }
        }

        #endregion

        #region Constructor 

        public HistoryLayout(string title, string apiPath) : base(title)
        {
            this.apiPath = apiPath;
        }

        #endregion
        #region Methods
        public override string GetCount()
        {
            return "";
        }
        public override void LoadContent()
        {
            Eto.Forms.Application.Instance.Invoke(()=> {
                ContentPanel.Items.Clear();
                ContentPanel.Items.Add(new StackLayoutItem
                {
                    Control = Layout,
                    Expand = true,
                    HorizontalAlignment = Eto.Forms.HorizontalAlignment.Stretch,
                    VerticalAlignment = Eto.Forms.VerticalAlignment.Stretch
                });

                RemoveProgressBar();
            });
        }
        /// <summary>
        /// prevHash starts as a string that no serialized list equals, so the first RefreshUI
        /// always fills the list box; hash is overwritten before it is compared.
        /// </summary>
        private string hash = "hash";
        private string prevHash = "prevHash";
        public override void Refresh()
        {
            if (Prilatix.InternetAccess.HasInternetAccess)// if there is no internet, there wont be any change
            {
                Task.Factory.StartNew(() =>
                    {
                        JObject historiesObject;
                        try
                        {
                            historiesObject = ApiPortal.Get<JObject>($"{apiPath}/history", "", "", null, true);
                        }
                        catch
                        {
                            // A failed request is treated as an empty history, which then shows
                            // the "no items" message.
                            historiesObject = new JObject();
                        }

                        list = new List<History>();
                        foreach (KeyValuePair<string, JToken> property in historiesObject)
                        {
                            // Each property holds an array of History entries; a value that
                            // deserializes to null is skipped.
                            var histories = JsonConvert.DeserializeObject<List<History>>(property.Value.ToString());
                            if (histories != null)
                            {
                                list.AddRange(histories);
                            }
                        }

                        list = list.OrderByDescending(arg => arg.created.at).ToList();
                        if (PrilatixApplication.PrilatixInstance.GetPlatform == Platform.Mac)
                        {
                            TransformHistory(list);
                        }
                        downloaded = true;
                        RefreshUI();
                    });
            }
            else
            {
                RefreshUI();
            }
        }

        private void RefreshUI()
        {
            Eto.Forms.Application.Instance.Invoke(() => {
                    // The content panel is built only on the first refresh.
                    if (first)
                    {
                        first = false;
                        LoadContent();
                    }

                    hash = JsonConvert.SerializeObject(list);
                    // When the serialized list matches the previous one, the items are left alone
                    // instead of being rebuilt on every refresh.
                    if (Layout is CdeskListBox prilatixListBox && prevHash != hash)
                    {
                        prilatixListBox.Items.Clear();
                        if (list != null && list.Count > 0)
                        {
                            prilatixListBox.ChangeCellStyle(CellStyle.Columns, false);
                            prilatixListBox.Items.AddRange(list);
                        }
                        else
                        {
                            prilatixListBox.ChangeCellStyle(CellStyle.LargeText, false);
                            // The message depends on state: no internet shows the no-network text,
                            // a finished download shows "no items", and otherwise the "syncing"
                            // text is shown.
                            prilatixListBox.Items.Add(new ListItem { Text = !InternetAccess.HasInternetAccess ? Language.Translate("prilatix_no_network_connection_lbl") : downloaded ? Language.Translate("cm_no_items_filter") : Language.Translate("prilatix_syncing") });
                        }
                    }

                    prevHash = hash;
                    SetTabTitle();
                
            });

        }
        /// <summary>
        /// Builds a new list from groups of entries that share creation time and author, keyed as
        /// "at_by". Each group gets a header entry with IsGroup set, copied from the group's first
        /// entry, followed by the group's entries. Example: two entries from the same user at the
        /// same time become a header plus both entries.
        /// </summary>
        private void TransformHistory(List<History> histories)
        {
            Dictionary<string, List<History>> historires = new Dictionary<string, List<History>>();
            foreach (var history in histories)
            {
                string key = history.created.at.ToString() + "_" + history.created.by.ToString();
                if (historires.ContainsKey(key))
                {
                    historires[key].Add(history);
                }
                else
                {
                    historires.Add(key, new List<History>());
                    historires[key].Add(history);
                }
            }
            list = new List<History>();
            foreach (var historyItem in historires)
            {
                list.Add(new History { created = historyItem.Value[0].created, IsGroup = true, detail = historyItem.Value[0].detail, operation = historyItem.Value[0].operation });
                foreach (var item in historyItem.Value)
                {
                    list.Add(item);
                }
            }
        }
        #endregion
    }
}
