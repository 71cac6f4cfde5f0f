/*
 * Shows CI records as a list with a splitter whose right pane holds either a lightweight preview
 * or a full detail panel. Selecting a CI in the list loads it into the preview. Expanding the
 * preview, or the list's temporary action, hands the item to the base class's ValueChanged
 * instead. Collapsing the detail panel routes the same item back into the preview. Lookup tables
 * of main groups and types are loaded once into static fields and shared by all instances.
 */
using Prilatix;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using RenlaVio.Preview;
using Eto.Forms;

namespace RenlaVio
{
    public class SectionCmdbCI : SectionPanel<CmdbCi>
    {
        static Dictionary<int, string> _maingroups;
        static Dictionary<int, string> _types;
        /// <summary>
        /// Loaded from CmdbMaingroup on first access and not reloaded by this class afterwards. Add
        /// throws if two entries share an id.
        /// </summary>
        public static Dictionary<int, string> Maingroups { get {
                if(_maingroups == null)
                {
                    var lst = CmdbMaingroup.GetMaingroups();
                    _maingroups = new Dictionary<int, string>();
                    foreach(var l in lst)
                    {
                        _maingroups.Add(l.id, l.name);
                    }
                }
                return _maingroups;
            } }
        /// <summary>
        /// Same one-time cache as Maingroups, filled from CmdbType.
        /// </summary>
        public static Dictionary<int, string> Types { get {
                if (_types == null)
                {
                    var lst = CmdbType.GetTypes();
                    _types = new Dictionary<int, string>();
                    foreach (var l in lst)
                    {
                        _types.Add(l.id, l.name);
                    }
                }
                return _types;
            }
        }
        public override MenuManager.Section SectionId => MenuManager.Section.CmdbCi;

        public override string TabIconPath => "RenlaVio.Resources.fa_black.small.folder-open.png";
        /// <summary>
        /// Uses the configured list title when it is non-empty, otherwise "CI".
        /// </summary>
        public override string Title => !string.IsNullOrEmpty(PrilatixApp.Config.CiList_title) ? PrilatixApp.Config.CiList_title : "CI";

        protected override MainListPanel ListPanel
        {
            get
            {
                if (_listPanel == null)
                {
                    _listPanel = new CmdbCiListPanel(initWithMode);
                    _listPanel.SizeChanged += Resize;
                    _listPanel.ValueChanged += ValueChanged;
                    _listPanel.AddClicked += _listPanel_AddClicked;
                    _listPanel.CloseDetail += _listPanel_CloseDetail;
                    _listPanel.LayoutModeChanged += (sender, e) => SetLayoutMode(_listPanel.ListingMode);
                    _listPanel.RowEdited += _listPanel_RowEdited;
                    // Sends CI items straight to the base ValueChanged, skipping this class's
                    // override and so its preview path. Items of any other type are ignored.
                    _listPanel.TempAction = (item) =>
                    {
                        var obj = item as CmdbCi;
                        if (obj != null)
                        {
                            base.ValueChanged(_listPanel, new Prilatix.EventArgs.Object(obj));
                        }
                    };
                }

                return _listPanel;
            }
        }

        public SectionCmdbCI(CmdbCiDetailPanel detailPanel) : base(detailPanel)
        {
        }

        public SectionCmdbCI(int id = 0, Dictionary<string, object> keyValues = null) : base(id, keyValues)
        {
        }

        /// <summary>
        /// The throwaway panel with id -1 exists to read its AclModule for the create check.
        /// Without create rights it is disposed and a message is shown; otherwise it is opened
        /// modally.
        /// </summary>
        public override async void AddNewItem()
        {
            CmdbCiDetailPanel panel = new CmdbCiDetailPanel(-1);
            if (Acl.Access(panel.AclModule, Acl.Action.Create) == false)
            {
                panel.DetachAndDispose(true);
                MessageBox.Show(Language.Translate("prilatix_default_perm_denied"), MessageBoxType.Information);
                return;
            }
            await navigationService.NavigateToObjectModal<CmdbCi>(panel);
        }

        /// <summary>
        /// Acts only when the right pane holds a detail panel. It empties the pane, waits 10 ms,
        /// then calls ValueChanged with the detail's object. Because Panel2 is now null, that call
        /// takes the preview branch, so the same CI is shown in the preview. The detail panel is
        /// disposed afterwards.
        /// </summary>
        public override async void CollapseDetail()
        {
            var rcontrol = Splitter.Panel2;
            if (rcontrol is CmdbCiDetailPanel requestDetailPanel)
            {
                Splitter.Panel2.Visible = false;
                Splitter.Panel2MinimumSize = 0;
                Splitter.Panel2.Width = 0;
                Splitter.Panel2 = null;
                await Task.Delay(10);
                ValueChanged(this, new Prilatix.EventArgs.Object(requestDetailPanel.Object));
                requestDetailPanel.DetachAndDispose();
                detailPanel = null;
            }
        }

        protected override void CreateDetailPanel(int id, Dictionary<string, object> keyValues)
        {
            detailPanel = new CmdbCiDetailPanel(this, id);
        }

        /// <summary>
        /// Anything that is not a CI, including a null payload, empties the right pane. While a
        /// detail panel is showing, the same id (compared as text) is ignored and a different one
        /// goes to the base handler. Otherwise the CI is loaded into the preview.
        /// </summary>
        protected override async void ValueChanged(object sender, Prilatix.EventArgs.Object e)
        {
            if (!(e.Data is CmdbCi cmdbci))
            {
                if (Splitter.Panel2 != null)
                {
                    Splitter.Panel2.Visible = false;
                    Splitter.Panel2MinimumSize = 0;
                    Splitter.Panel2.Width = 0;
                    Splitter.Panel2 = null;
                }
                return;
            }

            if (Splitter.Panel2 is CmdbCiDetailPanel)
            {
                if (detailPanel != null)
                    if (detailPanel.Id_obj.ToString() == cmdbci.id.ToString())
                        return;

                base.ValueChanged(sender, new Prilatix.EventArgs.Object(cmdbci));
            }
            else
            {
                // The preview is created and its events wired only once, then reused for later
                // selections.
                if (previewPanel == null)
                {
                    previewPanel = new CmdbPreview();
                    previewPanel.ExpandClicked += PreviewPanel_ExpandClicked;
                    previewPanel.ObjectSaved += PreviewPanel_ObjectSaved;
                    previewPanel.CloseClicked += PreviewPanel_CloseClicked;
                }

                // When the pane holds another control or nothing, the preview is installed hidden
                // and the sizes are set: 400 pixels minimum for the list, 350 minimum and 400
                // starting width for the pane. It is then made visible.
                if (!(Splitter.Panel2 is CmdbPreview))
                {
                    Splitter.Panel2 = previewPanel;
                    Splitter.Panel2.Visible = false;
                    Splitter.Panel1MinimumSize = 400;
                    Splitter.Panel2MinimumSize = 350;
                    Splitter.Panel2.Width = 400;
                    Splitter.Panel2.Visible = true;
                }

                // Each call uses a new token that is never cancelled; the preview itself stops an
                // earlier load when a newer one starts.
                await previewPanel.InitAsync(cmdbci, new CancellationTokenSource().Token);
            }
        }

        private void _listPanel_AddClicked(object sender, string e)
        {
            AddNewItem();
        }

        /// <summary>
        /// After a row edit, reloads the preview with that row's item if a preview is showing. An
        /// out-of-range row or a non-CI item leaves ci null, and nothing happens.
        /// </summary>
        private async void _listPanel_RowEdited(object sender, int row)
        {
            var preview = Splitter.Panel2 as CmdbPreview;
            if (preview != null)
            {
                var ds = ListPanel.Table.DataStore as IList<IListItem>;
                if (ds != null)
                {
                    CmdbCi ci = null;
                    try
                    {
                        ci = ds[row] as CmdbCi;
                    }
                    catch
                    {
                    }

                    if (ci != null)
                    {
                        await preview.InitAsync(ci, new CancellationTokenSource().Token);
                    }
                }
            }
        }

        /// <summary>
        /// Empties the right pane without disposing the preview, which ValueChanged reuses later.
        /// </summary>
        private void PreviewPanel_CloseClicked(object sender, System.EventArgs e)
        {
            Splitter.Panel2MinimumSize = 0;
            Splitter.Panel2.Width = 0;
            Splitter.Panel2.Visible = false;
            Splitter.Panel2 = null;
        }

        /// <summary>
        /// Hands the previewed CI to the base handler rather than the override, so it does not land
        /// back in the preview.
        /// </summary>
        private void PreviewPanel_ExpandClicked(object sender, CmdbCi e)
        {
            base.ValueChanged(sender, new Prilatix.EventArgs.Object(e));
        }

        /// <summary>
        /// After a save in the preview the list resumes bulk editing. The cast relies on ListPanel
        /// being the CmdbCiListPanel created above.
        /// </summary>
        private void PreviewPanel_ObjectSaved(object sender, CmdbCi item)
        {
            (ListPanel as CmdbCiListPanel).ContinueBulkEditing<CmdbCi>();
        }
    }
}
