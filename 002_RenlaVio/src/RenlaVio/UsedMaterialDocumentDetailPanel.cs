/*
 * Edits a material document in a panel with a general section and a list of its entries. For a
 * negative id it builds a new document of doc_type 1, filled with the fulfilment's id, company and
 * contract when a fill is given. While the fill is missing or not yet synced, saving only
 * validates and stores the document offline. Otherwise the base SaveObject is used: Post saves
 * locally and PUTs the document to the warehouse endpoint, and PostSuccess moves the entries to
 * the server id and resyncs. Closing an entry dialog clears the cached entries and reloads the
 * list.
 */
using Prilatix;
using static Prilatix.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenlaVio
{
    public class UsedMaterialDocumentDetailPanel : MainDetailPanel<Prilatix.UsedMaterialDocument>
    {
        /// <summary>
        /// The fulfilment this document belongs to, possibly null. It seeds new documents and
        /// decides in SaveObject whether saving stays offline.
        /// </summary>
        public BaseFill fill;
        public override Prilatix.Acl.Modules AclModule
        {
            get
            {
                return Prilatix.Acl.Modules.warehouse_warehouseDocument_record;
            }
        }
        CellSubLayout _general;

        public override Prilatix.UsedMaterialDocument Object
        {
            get
            {
                if (_object == null)
                {
                    if (Id_obj < 0)
                    {
                        // Without a fill, the fill, company and contract ids default to 0. The
                        // issue date is the current time and the fiscal year is the current year.
                        _object = new Prilatix.UsedMaterialDocument()
                        {
                            id = PrilatixRepository.MaxId<Prilatix.UsedMaterialDocument>() + 123456,
                            fill_id = fill != null ? fill.id : 0,
                            doc_type = 1, //=Выдача
                            mobile_sync = ObjectStatus.New,
                            company_id = fill != null ? fill.company_id : 0,
                            issued_at = DateTime.Now,
                            fiscal_year = DateTime.Now.Year,
                            cd_real_contract_id = fill != null ? fill.GetContractIdByLink() : 0
                        };
                        Id_obj = Object.id;
                    }
                    else
                    {
                        _object = PrilatixRepository.GetItem<Prilatix.UsedMaterialDocument>(Id_obj);
                    }
                }
                return _object;
            }
            set
            {
                _object = value;
            }
        }

        protected override List<DetailSubLayout> SubLayouts
        {
            get
            {
                if (_subLayouts == null)
                {
                    // General always comes before the entries tab.
                    _subLayouts = new List<DetailSubLayout>() { General, UsedMaterialDocumentEntryTab };
                }
                return _subLayouts;
            }
        }
        protected override int TableId
        {
            get
            {
                return 0;
            }
        }
        private CellSubLayout General
        {
            get
            {
                if (_general == null)
                {
                    _general = new CellSubLayout(Language.Translate("req_request_general"));
                    _general.CellManager = new UsedMaterialDocumentManager(this, _general.Layout as Eto.Forms.StackLayout);
                }
                return _general;
            }
        }
        private ListSubLayout<UsedMaterialDocumentEntry> _usedMaterialDocumentEntryTab;
        private ListSubLayout<UsedMaterialDocumentEntry> UsedMaterialDocumentEntryTab
        {
            get
            {
                if (_usedMaterialDocumentEntryTab == null)
                {
                    // The tab lists Object.Entries. A click opens the entry form with the clicked
                    // id and this document, so new entries are tied to it.
                    _usedMaterialDocumentEntryTab = new ListSubLayout<UsedMaterialDocumentEntry>(Object.Entries, Language.Translate("cdesk_default_items"), obj =>
                    {
                        FormObjectModal<UsedMaterialDocumentEntry> dialog = new FormObjectModal<UsedMaterialDocumentEntry>(new UsedMaterialDocumentEntryDetailPanel(Convert.ToInt32(obj), Object));
                        dialog.Show();
                        dialog.Closed += Dialog_Closed;
                    }, null, CellStyle.Columns, UsedMaterialDocumentEntryColumns.Columns);
                    // Adding entries is offered without a rights check in this panel.
                    _usedMaterialDocumentEntryTab.AddButtonSupported = true;
                }
                return _usedMaterialDocumentEntryTab;
            }
        }
        Prilatix.ApiPortal.ApiResponse<UsedMaterialDocument> response;

        public UsedMaterialDocumentDetailPanel(SectionPanel<Prilatix.UsedMaterialDocument> sectionPanel, int id, BaseFill fill) : base(sectionPanel)
        {
            Id_obj = id;
            this.fill = fill;
            InitView();
        }
        public UsedMaterialDocumentDetailPanel(int id, BaseFill fill)
        {
            Id_obj = id;
            this.fill = fill;
            InitView();
        }

        public override bool CheckReadOnly()
        {
            return false;
        }
        public override bool CheckRights()
        {
            return true;
        }

        public override string InitTitle()
        {
            if (Object == null || DetailLayout == null)
            {
                return "";
            }
            string title = "";
            title = Language.Translate("cdesk_issue_card");
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                DetailLayout.DetailTitle.Text = title;
                if (sectionPanel != null)
                {
                    sectionPanel.SetDesktopPageValues(title);
                }
            });
            return title;
        }

        public override ValroRo.InovaMsg Post()
        {
			response = null;
            Object.Save();
            // The document is saved locally before it is sent; the response carries the stored
            // document, and PostSuccess reads its id.
            response = Prilatix.ApiPortal.PutObject<UsedMaterialDocument> ("api/warehouse", Object);
            return response.Msg;
        }

        public override void PostError()
        {
        }

        public override void PostSuccess()
        {
            try
            {
                Object.Save();
                // Entries are moved from the local id to the server id before Id_obj is
                // overwritten, because the old id is only available until then.
                UsedMaterialDocument.UpdateEntriesID(Id_obj, response.Data.id);
                Id_obj = response.Data.id;
                Object.id = Id_obj;
                Object.mobile_sync = ObjectStatus.Unmodified;
                Object.AfterSave();
                SyncObject();
                InitTitle();
                RefreshContent();
            }
            catch (global::System.Exception e)
            {
                PrilatixLogger.Log(global::System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + global::System.Reflection.MethodBase.GetCurrentMethod().Name, e);
            }

        }
        public override void RefreshLists()
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
            });
        }
        public override void SaveObject()
        {
            // With no fill, or a fill not yet on the server, the document is only validated and
            // stored offline. Validation errors are shown together in one message box on the UI
            // thread, and nothing is saved.
            if (fill == null || fill.mobile_sync == ObjectStatus.New)
            {
                string errors = ValidateBeforeSave();
                if (!string.IsNullOrEmpty(errors))
                {
                    Eto.Forms.Application.Instance.Invoke(() =>
                    {
                        Eto.Forms.MessageBox.Show(Language.Translate("cdesk_fill_required_fields_lbl") + ":\n" + errors, Eto.Forms.MessageBoxType.Error);
                    });
                    return;
                }
                SaveOffline();
                return;
            }
            base.SaveObject();
        }

        public override void SaveOffline()
        {
            // Prices are recalculated before the offline save, so the stored totals follow the
            // current entries.
            Object.CalculatePrice();
            PostManager.SaveOffline(Object);
        }

        public override void SyncObject()
        {
            if (Object.mobile_sync != ObjectStatus.New)
            {
                // For a saved document, its entries are first fetched by usedmaterial_doc_id and
                // stored locally, so the refreshed list reads current entries.
                var uf = ApiPortal.GetList<UsedMaterialDocumentEntry>("api/warehouse/mdevice/materialdocentry", "", "usedmaterial_doc_id=" + Object.id, skip: null);
                if (uf != null)
                {
                    PrilatixRepository.SaveItems<UsedMaterialDocumentEntry>(uf);
                }
            }
            var obj = PostManager.SyncObject(Object, "api/warehouse/mdevice/materialdoc/", "", () =>
            {
                RefreshContent();
            }, tokenSource);
            if (obj == null)
            {
                return;
            }
            var beforeDate = Object.UPDATED_AT;
            Object = obj;
            // A changed update time refreshes the whole content unless the new time has year 1,
            // the DateTime default that means no real time. In every other case only the read-only
            // state is reapplied.
            if (beforeDate != Object.UPDATED_AT)
            {
                if (Object.UPDATED_AT.Year != 1)
                {
                    RefreshContent();
                    return;
                }
            }
            SetReadOnly(CheckReadOnly());

        }

        protected override void DisposeManagers()
        {
            DisposeManager(_general);
        }

        protected override void InitControls()
        {
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Insert(0, DetailLayout.GenerateMenuItem(Language.Translate("save"), "RenlaVio.Resources.fa.small.save.png", ColorHelper.CdeskOrange, () => { SaveObject(); }));
            DetailLayout.ToolbarLayout.Items.Add(DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_close"), "RenlaVio.Resources.fa.small.close.png", Eto.Drawing.Brushes.Gray.Color, OnBackPressed));
        }

        private void Dialog_Closed(object sender, EventArgs e)
        {
            var dialog = sender as FormObjectModal<UsedMaterialDocumentEntry>;
            if (dialog != null)
            {
                // The handler detaches itself, then sets Entries to null and reads it back for the
                // tab, the same reload pattern used for fills.
                dialog.Closed -= Dialog_Closed;
                Object.Entries = null;
                UsedMaterialDocumentEntryTab.List = Object.Entries;
                UsedMaterialDocumentEntryTab.Refresh();
            }
        }
    }
}
