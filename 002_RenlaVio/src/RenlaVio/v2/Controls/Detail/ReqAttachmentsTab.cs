/*
 * Shows a request's attachments in one tab, with optional extra sections for files from its
 * discussions, from related requests, from related requests' discussions and, when fills are
 * enabled in the global settings, from its fills. InitOtherSources builds a checkbox and a browser
 * for each extra section. OnObjectChanged reads the checkboxes, collects the lists on a background
 * task, removes duplicates by file hash, drops hashed files at or below the minimum size, moves
 * files whose names contain a request title to the top and marks them bold. It then refreshes the
 * fill files, updates the header count and renders if the tab is selected. Checkbox changes, sync
 * notifications and local fill saves start reloads, and reloadLock lets only one reload or fill
 * refresh run at a time.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Controls.Detail
{
    public class ReqAttachmentsTab : AttachmentsTab
    {
        /// <summary>
        /// Each reload assigns these properties new list instances instead of changing the old
        /// ones, and Render passes those instances to the browsers.
        /// </summary>
        public List<Attachment> DiscussionFiles { get; private set; } = new List<Attachment>();
        public List<Attachment> RelatedDiscussionFiles { get; private set; } = new List<Attachment>();
        public List<Attachment> RelatedRequestFiles { get; private set; } = new List<Attachment>();
        public List<Attachment> FillFiles { get; private set; } = new List<Attachment>();

        /// <summary>
        /// With a count of 1, only one holder runs at a time. OnObjectChanged keeps the lock
        /// through its whole reload, including RefreshFillFiles, so fill refreshes started by
        /// notifications wait until that reload is done.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim reloadLock = new System.Threading.SemaphoreSlim(1, 1);

        public ReqAttachmentsTab(bool isReadOnly = false) : base(isReadOnly)
        {
        }

        private bool _isRelatedDiscssionEnabled;

        public bool IsRelatedDiscssionEnabled
        {
            get => _isRelatedDiscssionEnabled;
            set
            {
                // Raises the change notification only when the value actually changes.
                if (_isRelatedDiscssionEnabled != value)
                {
                    _isRelatedDiscssionEnabled = value;
                    OnPropertyChanged(nameof(IsRelatedDiscssionEnabled));
                }
            }
        }

        private AttachmentBrowser discussionAttachmentBrowser;
        private AttachmentBrowser relatedRequestAttachmentBrowser;
        private AttachmentBrowser relatedDiscussionAttachmentBrowser;
        private AttachmentBrowser fillAttachmentBrowser;

        /// <summary>
        /// Set by every GetDiscussionFiles call to the first discussion that call got back.
        /// SyncCompleted compares it with the current first discussion to decide whether a full
        /// reload is needed.
        /// </summary>
        private Discussion lastDiscussion;

        private CheckBox relatedRequestCheckBox;
        private CheckBox relatedDiscussionCheckBox;
        private CheckBox discussionCheckBox;

        /// <summary>
        /// Adds the extra sections below the base layout in this order: related requests,
        /// discussions, related discussions and then fills. Each new browser starts with Enabled
        /// set to false.
        /// </summary>
        protected override void InitOtherSources()
        {
            // The request's own browser hides attachments in this category.
            attachmentBrowser.IgnoredCategories = new string[] { "request_customer_discussion" };

            // In read-only mode the main browser's title names the request section, so it reads
            // differently from the extra sections below it.
            if (isReadOnly) attachmentBrowser.Title = Language.Translate("req_fulfillments_files_lbl") + " - " + Language.Translate("req_request_section");

            relatedRequestAttachmentBrowser = new AttachmentBrowser() { Enabled = false };
            // Whether the related-request sources start checked follows the VeltanorWarehouse
            // setting.
            relatedRequestCheckBox = new CheckBox { Text = Language.Translate("req_fulfillments_files_lbl") + " - " + Language.Translate("request_to_request_relations"), Checked = PrilatixApp.Config.VeltanorWarehouse };
            dynamicLayout.BeginVertical();
            dynamicLayout.Add(relatedRequestCheckBox, true, false);
            dynamicLayout.Add(relatedRequestAttachmentBrowser, true, true);
            dynamicLayout.EndVertical();

            // Unlike the two related sections, the discussion section starts checked whatever the
            // configuration says.
            discussionCheckBox = new CheckBox { Text = Language.Translate("req_fulfillments_files_lbl") + " - " + Language.Translate("req_discussion_section"), Checked = true };
            discussionAttachmentBrowser = new AttachmentBrowser() { Enabled = false };
            dynamicLayout.BeginVertical();
            dynamicLayout.Add(discussionCheckBox, true, false);
            dynamicLayout.Add(discussionAttachmentBrowser, true, true);
            dynamicLayout.EndVertical();

            relatedDiscussionAttachmentBrowser = new AttachmentBrowser() { Enabled = false };
            relatedDiscussionCheckBox = new CheckBox { Text = Language.Translate("req_fulfillments_files_lbl") + " - " + Language.Translate("request_to_request_relations") + " - " + Language.Translate("req_discussion_section"), Checked = PrilatixApp.Config.VeltanorWarehouse };
            dynamicLayout.BeginVertical();
            dynamicLayout.Add(relatedDiscussionCheckBox, true, false);
            dynamicLayout.Add(relatedDiscussionAttachmentBrowser, true, true);
            dynamicLayout.EndVertical();

            // The fill browser is created only when fill settings exist and are enabled. It has no
            // checkbox, and every later use checks fillAttachmentBrowser for null first.
            if (PrilatixApp.Config.GlobalSettings.fill != null && PrilatixApp.Config.GlobalSettings.fill.enabled)
            {
                fillAttachmentBrowser = new AttachmentBrowser() { Title = Language.Translate("req_fulfillments_files_lbl") + " - " + Language.Translate("req_fulfillments_section"), Enabled = false };
                dynamicLayout.BeginVertical();
                dynamicLayout.Add(fillAttachmentBrowser, true, true);
                dynamicLayout.EndVertical();
            }
        }

        /// <summary>
        /// The header shows the full label when the tab is selected or headers aren't trimmed.
        /// Otherwise the text is empty and the label moves into the tooltip.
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
            // Drops the two-way binding that Render set up before the attachments are set to null.
            attachmentBrowser.Unbind();
            attachmentBrowser.Attachments = null;

            discussionAttachmentBrowser?.Clear();
            discussionAttachmentBrowser.Attachments = null;

            if (fillAttachmentBrowser != null)
            {
                fillAttachmentBrowser?.Clear();
                fillAttachmentBrowser.Attachments = null;
            }

        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Declared async void, so callers get control back at the first await, and overlapping
        /// calls queue on reloadLock. The try/finally releases the lock even if loading throws.
        /// </summary>
        public override async void OnObjectChanged()
        {
            await reloadLock.WaitAsync();
            try
            {
            // The main browser is unbound while req.files is rebuilt on the background task below.
            // Render binds it again once the lists are ready.
            attachmentBrowser.Unbind();
            discussionAttachmentBrowser.Attachments = null;
            // When a discussion is selected, the tab switches to that discussion's parent request
            // and shows the request's files instead.
            if (Object is Discussion discussion)
            {
                _object = discussion.Request;
            }
            if (Object is Request req)
            {
                // The checkbox states are read here, before the background task starts, so the
                // task works only from these captured values. A null Checked state counts as off.
                bool discussionFiles = discussionCheckBox.Checked ?? false;
                bool relatedRquests = relatedRequestCheckBox.Checked ?? false;
                bool relatedDiscussion = relatedDiscussionCheckBox.Checked ?? false;

                // Collects the files of every discussion on the given request and skips names
                // ending in ".eml". For example, a discussion with a.pdf and mail.eml adds only
                // a.pdf.
                List<Attachment> GetDiscussionFiles(int idReq)
                {
                    var files = new List<Attachment>();
                    var discussions = DiscussionManager.Get(idReq);
                    lastDiscussion = discussions.FirstOrDefault();
                    foreach (var disc in discussions)
                    {
                        if (disc.files != null && disc.files.Count > 0)
                            files.AddRange(disc.files.Where(arg => !arg.filename.EndsWith(".eml")));
                    }
                    return files;
                }

                // The work runs on the thread pool. Each list starts empty, and reqNames starts
                // with the current request's title, which later decides ordering and bolding.
                await Task.Run(() =>
                {
                    DiscussionFiles = new List<Attachment>();
                    RelatedRequestFiles = new List<Attachment>();
                    RelatedDiscussionFiles = new List<Attachment>();
                    List<string> reqNames = new List<string>();
                    reqNames.Add(req.title);
                    if (discussionFiles)
                        DiscussionFiles.AddRange(GetDiscussionFiles(req.id));

                    // Relations whose id isn't an int are skipped. Discussion files from all
                    // related requests are added to one list.
                    if (req.ReqToReqRelations != null && relatedDiscussion)
                    {
                        foreach (InovaObject rel in req.ReqToReqRelations)
                        {
                            if (rel.id is int modifiableObjectId)
                            {
                                var relatedFiles = GetDiscussionFiles(modifiableObjectId);
                                RelatedDiscussionFiles.AddRange(relatedFiles);
                            }
                        }
                    }

                    // A related request's title counts toward ordering and bolding only when it
                    // has a files list, even an empty one.
                    if (req.ReqToReqRelations != null && relatedRquests)
                    {
                        foreach (InovaObject rel in req.ReqToReqRelations)
                        {
                            if (rel.id is int modifiableObjectId)
                            {
                                var relatedReq = PrilatixRepository.GetItem<Request>(modifiableObjectId);
                                if (relatedReq != null)
                                    if (relatedReq.files != null)
                                    {
                                        reqNames.Add(relatedReq?.title);
                                        RelatedRequestFiles.AddRange(relatedReq.files);
                                    }
                            }
                        }
                    }
                    reqNames = reqNames.DistinctBy(ci => ci).ToList();
                    var reqNamesSet = new HashSet<string>(reqNames);

                    // Files with a hash keep only the first entry for each hash. Files without a
                    // hash are keyed by the object itself, so each one stays. After that, hashed
                    // files stay only if filesize is greater than MinAttachmentSize. For example,
                    // with two entries hashed h1 of size 5000 and a minimum of 1024, the first
                    // entry is kept. With a minimum of 8000, both are dropped.
                    DiscussionFiles = DiscussionFiles.DistinctBy(arg => string.IsNullOrEmpty(arg.filehash) ? (object)arg : arg.filehash).Where(arg => string.IsNullOrEmpty(arg.filehash) || !string.IsNullOrEmpty(arg.filehash) && arg.filesize > PrilatixApp.Config.MinAttachmentSize).ToList();
                    RelatedDiscussionFiles = RelatedDiscussionFiles.DistinctBy(arg => string.IsNullOrEmpty(arg.filehash) ? (object)arg : arg.filehash).Where(arg => string.IsNullOrEmpty(arg.filehash) || !string.IsNullOrEmpty(arg.filehash) && arg.filesize > PrilatixApp.Config.MinAttachmentSize).ToList();
                    RelatedRequestFiles = RelatedRequestFiles.DistinctBy(arg => string.IsNullOrEmpty(arg.filehash) ? (object)arg : arg.filehash).Where(arg => string.IsNullOrEmpty(arg.filehash) || !string.IsNullOrEmpty(arg.filehash) && arg.filesize > PrilatixApp.Config.MinAttachmentSize).ToList();

                    // Files whose name contains any collected title move first, and the rest keep
                    // their original order. For example, [x.pdf, "Req A.docx", y.txt] with the
                    // title "Req A" becomes ["Req A.docx", x.pdf, y.txt]. The reordered list
                    // replaces req.files on the request itself.
                    if (req.files != null)
                        req.files = req.files
                            .OrderByDescending(file =>
                                reqNamesSet.Any(reqName => file.filename.Contains(reqName))
                            )
                            .ThenBy(file => req.files.IndexOf(file))
                            .ToList();

                    // ToList runs before the assignment, so IndexOf looks up positions in the list
                    // as it was before sorting.
                    DiscussionFiles = DiscussionFiles
                        .OrderByDescending(file =>
                            reqNamesSet.Any(reqName => file.filename.Contains(reqName))
                        )
                        .ThenBy(file => DiscussionFiles.IndexOf(file))
                        .ToList();

                    RelatedDiscussionFiles = RelatedDiscussionFiles
                        .OrderByDescending(file =>
                            reqNamesSet.Any(reqName => file.filename.Contains(reqName))
                        )
                        .ThenBy(file => RelatedDiscussionFiles.IndexOf(file))
                        .ToList();

                    RelatedRequestFiles = RelatedRequestFiles
                        .OrderByDescending(file =>
                            reqNamesSet.Any(reqName => file.filename.Contains(reqName))
                        )
                        .ThenBy(file => RelatedRequestFiles.IndexOf(file))
                        .ToList();

                    // Sets IsBold on each file whose name contains a collected title. It only sets
                    // the flag to true and never to false. A null list is ignored.
                    void MarkRelevantFiles(List<Attachment> list)
                    {
                        if (list == null) return;
                        foreach (var file in list)
                        {
                            if (reqNamesSet.Any(reqName => file.filename.Contains(reqName)))
                            {
                                file.IsBold = true; // Mark the file as bold
                            }
                        }
                    }

                    MarkRelevantFiles(req.files);
                    MarkRelevantFiles(DiscussionFiles);
                    MarkRelevantFiles(RelatedDiscussionFiles);
                    MarkRelevantFiles(RelatedRequestFiles);

                });
                // The fill refresh runs while the lock is still held, because RefreshFillFiles
                // doesn't take the lock itself.
                await RefreshFillFiles();

                SetTitle();
                SetScrollableIcons();
                // When the tab isn't selected, the lists are gathered but not pushed to the
                // browsers here.
                if (Selected)
                {
                    Render();
                }
            }
            }
            finally
            {
                reloadLock.Release();
            }
        }

        /// <summary>
        /// Posts the browser updates to the UI thread without waiting for them. The main browser is
        /// bound two-way to req.files, so changes made in it flow back to the request. The other
        /// browsers get the current list instances directly.
        /// </summary>
        protected override void Render()
        {
            if (Object is Request req)
            {
                Application.Instance.AsyncInvoke(() =>
                {

                    attachmentBrowser.Bind(c => c.Attachments, req, m => m.files, DualBindingMode.TwoWay);
                    attachmentBrowser.BrowserTitle = req.GetObjectTitle();

                    relatedRequestAttachmentBrowser.Attachments = RelatedRequestFiles;
                    relatedRequestAttachmentBrowser.BrowserTitle = req.GetObjectTitle() + " - " + Language.Translate("request_to_request_relations");

                    discussionAttachmentBrowser.Attachments = DiscussionFiles;
                    discussionAttachmentBrowser.BrowserTitle = req.GetObjectTitle() + " - " + Language.Translate("req_discussion_section");

                    relatedDiscussionAttachmentBrowser.Attachments = RelatedDiscussionFiles;
                    relatedDiscussionAttachmentBrowser.BrowserTitle = req.GetObjectTitle() + " - " + Language.Translate("request_to_request_relations") + " - " + Language.Translate("req_discussion_section");

                    if (fillAttachmentBrowser != null)
                    {
                        fillAttachmentBrowser.Attachments = FillFiles;
                        fillAttachmentBrowser.BrowserTitle = req.GetObjectTitle() + " - " + Language.Translate("req_fulfillments_section");
                    }
                });
            }
        }

        /// <summary>
        /// Does nothing unless the fill browser exists and the tab shows a request. Otherwise it
        /// rebuilds FillFiles from the request's fills and their child fills, with the same hash
        /// and size filter as OnObjectChanged but without sorting or bolding. Callers must hold
        /// reloadLock.
        /// </summary>
        private Task RefreshFillFiles()
        {
            return Task.Run(() =>
            {
                if (fillAttachmentBrowser != null && Object is Request req)
                {
                    FillFiles = new List<Attachment>();
                    var fillsWithChilds = BaseFill.GetRequestFillsWithChilds(Object == null ? -1 : Object.id);
                    if (fillsWithChilds != null)
                    {
                        foreach (var fill in fillsWithChilds)
                        {

                            if (fill != null)
                            {
                                var modifiableObject = fill;
                                if (modifiableObject.files != null)
                                {

                                    if (modifiableObject.files != null && modifiableObject.files.Count > 0)
                                    {
                                        FillFiles.AddRange(modifiableObject.files);
                                    }
                                }
                            }

                        }
                    }


                    FillFiles = FillFiles.DistinctBy(arg => string.IsNullOrEmpty(arg.filehash) ? (object)arg : arg.filehash).Where(arg => string.IsNullOrEmpty(arg.filehash) || !string.IsNullOrEmpty(arg.filehash) && arg.filesize > PrilatixApp.Config.MinAttachmentSize).ToList();
                }

            });
        }

        /// <summary>
        /// Hooks up the three checkboxes and the two notification events. OnUnLoad removes exactly
        /// these handlers, so each subscription lasts only as long as the load cycle.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            discussionCheckBox.CheckedChanged += PropertiesRequestCheckBox_CheckedChanged;
            relatedDiscussionCheckBox.CheckedChanged += PropertiesRequestCheckBox_CheckedChanged;
            relatedRequestCheckBox.CheckedChanged += PropertiesRequestCheckBox_CheckedChanged;

            NotificationManager.SyncCompleted += SyncCompleted;
            NotificationManager.ObjectSavedLocal += LocalDbItemSaved;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            NotificationManager.SyncCompleted -= SyncCompleted;
            NotificationManager.ObjectSavedLocal -= LocalDbItemSaved;

            discussionCheckBox.CheckedChanged -= PropertiesRequestCheckBox_CheckedChanged;
            relatedDiscussionCheckBox.CheckedChanged -= PropertiesRequestCheckBox_CheckedChanged;
            relatedRequestCheckBox.CheckedChanged -= PropertiesRequestCheckBox_CheckedChanged;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Any of the three checkboxes starts a full reload. Because OnObjectChanged is async void,
        /// this handler returns before the reload finishes.
        /// </summary>
        private void PropertiesRequestCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            OnObjectChanged();
        }

        /// <summary>
        /// Runs synchronously on the UI thread. The request's own files are counted with the same
        /// size rule used by the filter, and the four extra lists are added as they are, since they
        /// are already filtered. For example, three request files, one of them hashed and below the
        /// minimum, plus four discussion files give a count of 6.
        /// </summary>
        protected override void SetTitle()
        {
            Application.Instance.Invoke(() =>
            {
                int count = 0;
                if (Object is Request req && req.files != null) count += req.files.Count(arg => string.IsNullOrEmpty(arg.filehash) || !string.IsNullOrEmpty(arg.filehash) && arg.filesize > PrilatixApp.Config.MinAttachmentSize);
                if (DiscussionFiles != null) count += DiscussionFiles.Count;
                if (RelatedDiscussionFiles != null) count += RelatedDiscussionFiles.Count;
                if (RelatedRequestFiles != null) count += RelatedRequestFiles.Count;
                if (FillFiles != null) count += FillFiles.Count;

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
        /// An empty argument, or one containing "disc" while a request is shown, checks whether the
        /// request's first discussion has changed. If it has, a full reload runs, which also
        /// refreshes the fills, so the separate fill refresh is skipped. Otherwise, an empty
        /// argument or one containing "fill" refreshes only the fill files and then updates the
        /// fill browser on the UI thread.
        /// </summary>
        private async void SyncCompleted(object sender, string arg)
        {
            bool synced = false;
            if (String.IsNullOrEmpty(arg) || (arg.Contains("disc") && Object is Request)) await Task.Run(() =>
            {
                if (Object is Request rq)
                {
                    var lastDisc = DiscussionManager.Get(rq.id).FirstOrDefault();
                    if (lastDiscussion?.id != lastDisc?.id)
                    {
                        synced = true;
                        // Invoke returns once OnObjectChanged reaches its first await, so the
                        // reload goes on after this task ends.
                        Application.Instance.Invoke(OnObjectChanged);
                    }
                }
            });
            if (!synced)
                if (String.IsNullOrEmpty(arg) || (arg.Contains("fill") || arg.Contains("i_fill")))
                {
                    // Waits for any running reload, so the fill refresh can't overlap with one.
                    await reloadLock.WaitAsync();
                    try
                    {
                        await RefreshFillFiles();
                    }
                    finally
                    {
                        reloadLock.Release();
                    }
                    Application.Instance.Invoke(() =>
                    {
                        if (fillAttachmentBrowser != null)
                        {
                            fillAttachmentBrowser.Attachments = FillFiles;
                            if (Object is Request req)
                                fillAttachmentBrowser.BrowserTitle = req.GetObjectTitle() + " - " + Language.Translate("req_fulfillments_section");
                        }
                    });
                }

        }

        /// <summary>
        /// Only a saved fill whose request_id matches the shown request's id triggers the refresh.
        /// The fill list is rebuilt under the lock, and then the fill browser gets it on the UI
        /// thread.
        /// </summary>
        private async void LocalDbItemSaved(object sender, IDatabaseObject arg)
        {
            if (Object != null && arg is BaseFill fill && fill.request_id == Object.id)
            {
                await reloadLock.WaitAsync();
                try
                {
                    await RefreshFillFiles();
                }
                finally
                {
                    reloadLock.Release();
                }
                Application.Instance.Invoke(() =>
                {
                    if (fillAttachmentBrowser != null)
                    {
                        fillAttachmentBrowser.Attachments = FillFiles;
                        if (Object is Request req)
                            fillAttachmentBrowser.BrowserTitle = req.GetObjectTitle() + " - " + Language.Translate("req_fulfillments_section");
                    }
                });
            }
        }
    }
}
