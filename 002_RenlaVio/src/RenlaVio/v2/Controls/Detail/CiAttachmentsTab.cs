/*
 * Builds an attachments tab for a CmdbCi that shows the CI's own files plus three optional lists:
 * files from its custom properties, from the requests linked to it, and from requests related to
 * those. InitOtherSources adds a checkbox and a disabled browser for each list. Toggling any
 * checkbox, or a matching sync notification, runs OnObjectChanged. That method is guarded by a
 * one-slot semaphore and gathers the lists on worker threads, drops duplicates by hash, moves
 * files whose names contain the CI name or a request title to the top and bolds them, then updates
 * the title. Render and SetTitle push results to the UI through Application.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Controls.Detail
{
    public class CiAttachmentsTab : AttachmentsTab
    {
        /// <summary>
        /// Browsers for the three extra lists, created in InitOtherSources and kept disabled.
        /// </summary>
        private AttachmentBrowser requestBrowser;
        private AttachmentBrowser relatedRequestBrowser;
        private AttachmentBrowser propertiesBrowser;

        /// <summary>
        /// Each checkbox decides whether its list is gathered on reload; all three start checked
        /// when Config.VeltanorWarehouse is true.
        /// </summary>
        private CheckBox requestCheckBox;
        private CheckBox relatedRequestCheckBox;
        private CheckBox propertiesRequestCheckBox;

        /// <summary>
        /// Lets only one OnObjectChanged run at a time. That method is async void and fires from
        /// checkboxes and sync events, so later calls wait here instead of interleaving writes to
        /// the shared lists.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim reloadLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Results of the last reload. For a CmdbCi, each reload ends by assigning new sorted lists
        /// to all three, so a reference taken earlier keeps the old contents.
        /// </summary>
        public List<Attachment> PropertyFiles { get; private set; } = new List<Attachment>();
        public List<Attachment> RequestFiles { get; private set; } = new List<Attachment>();
        public List<Attachment> RelatedRequestFiles { get; private set; } = new List<Attachment>();

        public CiAttachmentsTab() : base(false)
        {
        }

        /// <summary>
        /// Appends one vertical section per extra list, in the order properties, request, related
        /// requests. Each section puts the checkbox, scaled horizontally only, above its browser,
        /// which scales both ways.
        /// </summary>
        protected override void InitOtherSources()
        {
            propertiesBrowser = new AttachmentBrowser { Enabled = false };
            propertiesRequestCheckBox = new CheckBox
                {Text = Language.Translate("req_fulfillments_files_lbl") + " - "+ Language.Translate("custom_properties"), Checked = PrilatixApp.Config.VeltanorWarehouse};
            dynamicLayout.BeginVertical();
            dynamicLayout.Add(propertiesRequestCheckBox, true, false);
            dynamicLayout.Add(propertiesBrowser, true, true);
            dynamicLayout.EndVertical();

            requestBrowser = new AttachmentBrowser { Enabled = false };
            requestCheckBox = new CheckBox
                { Text = Language.Translate("req_fulfillments_files_lbl") + " - " + Language.Translate("req_request_section"), Checked = PrilatixApp.Config.VeltanorWarehouse };
            dynamicLayout.BeginVertical();
            dynamicLayout.Add(requestCheckBox, true, false);
            dynamicLayout.Add(requestBrowser, true, true);
            dynamicLayout.EndVertical();

            relatedRequestBrowser = new AttachmentBrowser { Enabled = false };
            relatedRequestCheckBox = new CheckBox
                { Text = Language.Translate("req_fulfillments_files_lbl") + " - " + Language.Translate("request_to_request_relations"), Checked = PrilatixApp.Config.VeltanorWarehouse };
            dynamicLayout.BeginVertical();
            dynamicLayout.Add(relatedRequestCheckBox, true, false);
            dynamicLayout.Add(relatedRequestBrowser, true, true);
            dynamicLayout.EndVertical();
        }

        /// <summary>
        /// Handlers attached here are removed in OnUnLoad, so an unloaded tab stops reacting to
        /// checkbox and sync events.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            propertiesRequestCheckBox.CheckedChanged += PropertiesRequestCheckBox_CheckedChanged;
            requestCheckBox.CheckedChanged += PropertiesRequestCheckBox_CheckedChanged;
            relatedRequestCheckBox.CheckedChanged += PropertiesRequestCheckBox_CheckedChanged;
            NotificationManager.SyncCompleted += SyncCompleted;
        }

        /// <summary>
        /// Shared by all three checkboxes: any toggle reloads every list, not only the one whose
        /// box changed.
        /// </summary>
        private new void PropertiesRequestCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            OnObjectChanged();
        }

        protected override void OnUnLoad(EventArgs e)
        {
            propertiesRequestCheckBox.CheckedChanged -= PropertiesRequestCheckBox_CheckedChanged;
            requestCheckBox.CheckedChanged -= PropertiesRequestCheckBox_CheckedChanged;
            relatedRequestCheckBox.CheckedChanged -= PropertiesRequestCheckBox_CheckedChanged;
            NotificationManager.SyncCompleted -= SyncCompleted;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Resets the header to the translated label, or to an empty header with the label as
        /// tooltip when the tab is unselected and TrimTabHeader is set. It then empties and unbinds
        /// the main browser before clearing the three extra browsers.
        /// </summary>
        protected override void ClearAttachments()
        {
            if (IsSelected || !TrimTabHeader)
            {
                Text = Language.Translate("attachments");
                ToolTip = null;
            }
            else
            {
                Text = "";
                ToolTip = Language.Translate("attachments");
            }
            attachmentBrowser.Clear();
            attachmentBrowser.Unbind();
            attachmentBrowser.Attachments = null;

            propertiesBrowser?.Clear();
            propertiesBrowser.Attachments = null;

            requestBrowser?.Clear();
            requestBrowser.Attachments = null;

            relatedRequestBrowser?.Clear();
            relatedRequestBrowser.Attachments = null;
        }

        /// <summary>
        /// Rebuilds all three lists for the current CmdbCi, reorders them and the CI's own files,
        /// then refreshes the title and icons. It renders only if the tab is selected. For any
        /// other Object it does nothing beyond unbinding and clearing the browsers.
        /// </summary>
        public override async void OnObjectChanged()
        {
            await reloadLock.WaitAsync();
            try
            {
            // Detaching the main binding and nulling the extra browsers' lists keeps stale data
            // off screen while the new lists are built.
            attachmentBrowser.Unbind();
            propertiesBrowser.Attachments = null;
            requestBrowser.Attachments = null;
            relatedRequestBrowser.Attachments = null;
            // Names that decide which files are promoted and bolded: the CI name plus the title of
            // every request loaded below.
            var reqNames = new List<string>();
            if (Object is CmdbCi ci)
            {
                reqNames.Add(ci.name);
                if (propertiesRequestCheckBox.Checked == true)
                {
                    PropertyFiles?.Clear();

                    await Task.Run(() =>
                    {
                        if (ci.Properties != null)
                        {
                            foreach (var property in ci.Properties)
                            {
                                if (property.values != null)
                                {
                                    foreach (var value in property.values)
                                    {
                                        if (value.baseproperties != null)
                                        {
                                            foreach (var baseProperty in value.baseproperties)
                                            {
                                                // Only base properties with type_id 11 and a
                                                // non-null file_list contribute, and from them only
                                                // files larger than MinAttachmentSize.
                                                if (baseProperty.type_id == 11 && baseProperty.file_list != null)
                                                {
                                                    foreach (var attachment in baseProperty.file_list)
                                                    {
                                                        if (attachment.filesize > PrilatixApp.Config.MinAttachmentSize)
                                                        {
                                                            PropertyFiles.Add(attachment);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Drops duplicates keyed by filehash. Files without a hash are keyed by
                        // the instance itself, so they are not merged by hash. For example, two
                        // files both hashed "h" leave only the first. Hashless files are kept, and
                        // hashed files only if above MinAttachmentSize.
                        PropertyFiles = PropertyFiles?.DistinctBy(arg => string.IsNullOrEmpty(arg.filehash) ? (object)arg : arg.filehash)
                            .Where(arg => string.IsNullOrEmpty(arg.filehash) ||
                                          !string.IsNullOrEmpty(arg.filehash) &&
                                          arg.filesize > PrilatixApp.Config.MinAttachmentSize)
                            .ToList();
                    });
                }
                else
                {
                    PropertyFiles.Clear();
                }

                // The Count > 0 check also ensures the IN list built below is never empty.
                if (requestCheckBox.Checked == true && ci.RequestRelations != null &&
                    ci.RequestRelations.Count > 0)
                {
                    await Task.Run(() =>
                    {
                        RequestFiles?.Clear();
                        // Loads every linked request in one query whose IN list joins the
                        // request_id values, so ids 4 and 9 give "id IN (4, 9)".
                        var reqs = PrilatixRepository.Query<Request>("SELECT * FROM REQUEST WHERE id IN (" +
                                                                  string.Join(", ",
                                                                      ci.RequestRelations.Select(arg => arg.request_id)) +
                                                                  ")").ToList();
                        foreach (var req in reqs)
                        {
                            reqNames.Add(req.title);
                            if (req.files != null)
                            {
                                foreach (var attachment in req.files)
                                {
                                    if (attachment.filesize > PrilatixApp.Config.MinAttachmentSize)
                                    {
                                        RequestFiles.Add(attachment);
                                    }
                                }
                            }

                            // Discussion files skip the size check, and only names ending in .eml
                            // are dropped here. The dedup step below then removes hashed ones at
                            // or below MinAttachmentSize.
                            var disc = DiscussionManager.Get(req.id);
                            foreach (var d in disc)
                            {
                                if (d.files != null && d.files.Count > 0)
                                {
                                    RequestFiles.AddRange(d.files.Where(arg => !arg.filename.EndsWith(".eml")));
                                }
                            }
                        }

                        RequestFiles = RequestFiles?.DistinctBy(arg => string.IsNullOrEmpty(arg.filehash) ? (object)arg : arg.filehash)
                            .Where(arg => string.IsNullOrEmpty(arg.filehash) ||
                                          !string.IsNullOrEmpty(arg.filehash) &&
                                          arg.filesize > PrilatixApp.Config.MinAttachmentSize)
                            .ToList();
                    });
                }
                else
                {
                    RequestFiles.Clear();
                }

                if (relatedRequestCheckBox.Checked == true && ci.RequestRelations != null &&
                    ci.RequestRelations.Count > 0)
                {
                    await Task.Run(() =>
                    {
                        RelatedRequestFiles.Clear();
                        var firstReqs = PrilatixRepository.Query<Request>("SELECT * FROM REQUEST WHERE id IN (" +
                                                                       string.Join(", ",
                                                                           ci.RequestRelations.Select(arg =>
                                                                               arg.request_id)) +
                                                                       ")").ToList();
                        // Fills ReqToReqRelations on the first-level requests in one pass, which
                        // the loop below reads to find the second level.
                        Request.MassLoadReqToReqRelations(firstReqs);

                        var relatedRequestIdLst = new List<int>();
                        foreach (var req in firstReqs)
                        {
                            if (req.ReqToReqRelations != null)
                                relatedRequestIdLst.AddRange(req.ReqToReqRelations.Select(arg => (int)arg.id));
                        }

                        // Removes repeated ids, so a request related to several linked requests is
                        // queried once.
                        relatedRequestIdLst = relatedRequestIdLst.DistinctBy(arg => arg).ToList();

                        var reqs =
                            PrilatixRepository.Query<Request>("SELECT * FROM REQUEST WHERE id IN (" +
                                                           string.Join(", ", relatedRequestIdLst) +
                                                           ")").ToList();
                        foreach (var req in reqs)
                        {
                            reqNames.Add(req.title);
                            // A request's own files are skipped when it is also directly linked to
                            // the CI, because it belongs to the request list. Its discussion files
                            // are still added below.
                            if (req.files != null &&
                                firstReqs.FirstOrDefault(arg => arg.id == req.id) == null)
                            {
                                foreach (var attachment in req.files)
                                {
                                    if (attachment.filesize > PrilatixApp.Config.MinAttachmentSize)
                                    {
                                        RelatedRequestFiles.Add(attachment);
                                    }
                                }
                            }

                            var disc = DiscussionManager.Get(req.id);
                            foreach (var d in disc)
                            {
                                if (d.files != null && d.files.Count > 0)
                                {
                                    RelatedRequestFiles.AddRange(d.files.Where(arg => !arg.filename.EndsWith(".eml")));
                                }
                            }
                        }

                        RelatedRequestFiles = RelatedRequestFiles?.DistinctBy(arg => string.IsNullOrEmpty(arg.filehash) ? (object)arg : arg.filehash)
                            .Where(arg => string.IsNullOrEmpty(arg.filehash) ||
                                          !string.IsNullOrEmpty(arg.filehash) &&
                                          arg.filesize > PrilatixApp.Config.MinAttachmentSize)
                            .ToList();
                    });
                }
                else
                {
                    RelatedRequestFiles.Clear();
                }

                reqNames = reqNames.DistinctBy(ci => ci).ToList();

                var reqNamesSet = new HashSet<string>(reqNames);

                // Sorting descending on a bool puts files whose name contains any collected name
                // first. ThenBy on the original index keeps the existing order inside each group.
                // For example, [a, b, c] where only b matches becomes [b, a, c]. IndexOf still
                // sees the old list because assignment happens after ToList.
                ci.files = ci.files.OrderByDescending(file => reqNamesSet.Any(reqName => file.filename.Contains(reqName)))
                    .ThenBy(file => ci.files.IndexOf(file)).ToList();
                RelatedRequestFiles = RelatedRequestFiles.OrderByDescending(file => reqNamesSet.Any(reqName => file.filename.Contains(reqName)))
                    .ThenBy(file => RelatedRequestFiles.IndexOf(file)).ToList();
                RequestFiles = RequestFiles.OrderByDescending(file => reqNamesSet.Any(reqName => file.filename.Contains(reqName)))
                    .ThenBy(file => RequestFiles.IndexOf(file)).ToList();
                PropertyFiles = PropertyFiles.OrderByDescending(file => reqNamesSet.Any(reqName => file.filename.Contains(reqName)))
                    .ThenBy(file => PropertyFiles.IndexOf(file)).ToList();

                // Only ever sets IsBold to true and never clears it, so a file bolded in an
                // earlier reload stays bold.
                void MarckCorrectFiles(List<Attachment> list)
                {
                    foreach (var file in list)
                    {
                        if (reqNamesSet.Any(reqName => file.filename.Contains(reqName)))
                        {
                            file.IsBold = true;
                        }
                    }
                }

                MarckCorrectFiles(ci.files);
                MarckCorrectFiles(RequestFiles);
                MarckCorrectFiles(PropertyFiles);
                MarckCorrectFiles(RelatedRequestFiles);

                // Title and icons refresh on every reload, but the lists reach the browsers only
                // when the tab is selected.
                SetTitle();
                SetScrollableIcons();
                if (Selected)
                {
                    Render();
                }
            }
            }
            finally
            {
                // Released in finally so an exception during loading does not block every later
                // reload.
                reloadLock.Release();
            }
        }

        /// <summary>
        /// Posts the work to the UI thread without waiting. It binds the main browser two-way to
        /// ci.files so edits flow back to the CI, and hands the three lists to their browsers by
        /// reference.
        /// </summary>
        protected override void Render()
        {
            if (Object is CmdbCi ci)
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    attachmentBrowser.Bind(c => c.Attachments, ci, m => m.files,
                        DualBindingMode.TwoWay);
                    attachmentBrowser.BrowserTitle = ci.GetObjectTitle();

                    propertiesBrowser.Attachments = PropertyFiles;
                    requestBrowser.Attachments = RequestFiles;
                    relatedRequestBrowser.Attachments = RelatedRequestFiles;
                });
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread. If Object is a Request, it counts that request's
        /// files that are hashless or above MinAttachmentSize, then adds the sizes of the three
        /// lists. For example, 2 property files and 3 request files show the label followed by
        /// "(5)", or just "(5)" when the header is trimmed.
        /// </summary>
        protected override void SetTitle()
        {
            Application.Instance.Invoke(() =>
            {
                int count = 0;
                if (Object is Request request && request.files != null)
                {
                    count += request.files.Count(arg =>
                        string.IsNullOrEmpty(arg.filehash) || (!string.IsNullOrEmpty(arg.filehash)) && arg.filesize > PrilatixApp.Config.MinAttachmentSize);
                }

                if (PropertyFiles != null)
                { 
                    count += PropertyFiles.Count;
                }
                
                if (RequestFiles != null)
                {
                    count += RequestFiles.Count;
                }
                
                if (RelatedRequestFiles != null)
                {
                    count += RelatedRequestFiles.Count;
                }

                if (IsSelected || !TrimTabHeader)
                {
                    Text = Language.Translate("attachments") + " (" + count.ToString() + ")";
                    ToolTip = null;
                }
                else
                {
                    Text = "(" + count.ToString() + ")";
                    ToolTip = Language.Translate("attachments");
                }
            });
        }

        /// <summary>
        /// A null or empty sync tag, or one containing "req", "disc" or "ci", triggers a full
        /// reload through PrilatixApplication.PrilatixInstance.Invoke. Other tags are ignored.
        /// </summary>
        private void SyncCompleted(object sender, string arg)
        {
            if (string.IsNullOrEmpty(arg) || arg.Contains("req") ||
                arg.Contains("disc") || arg.Contains("ci"))
            {
                PrilatixApplication.PrilatixInstance.Invoke(OnObjectChanged);
            }
        }
    }
}
