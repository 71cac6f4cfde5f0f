/*
 * Edits a single entry of a material document, with the parent document passed in; for a negative
 * id a new entry gets a placeholder id and the parent's id. When the parent is missing or not yet
 * synced, saving validates and stores the entry offline, then recalculates and saves the parent.
 * Otherwise the base SaveObject is used: Post PUTs the entry as a one-element list under the
 * parent's endpoint, and PostSuccess takes the server id, fetches the parent document again into
 * the repository and resyncs the entry.
 */
using Prilatix;
using static Prilatix.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenlaVio
{
    public class UsedMaterialDocumentEntryDetailPanel : MainDetailPanel<Prilatix.UsedMaterialDocumentEntry>
    {
        public override Prilatix.Acl.Modules AclModule
        {
            get
            {
                return Prilatix.Acl.Modules.warehouse_warehouseDocument_record;
            }
        }
        CellSubLayout _general;

        public override Prilatix.UsedMaterialDocumentEntry Object
        {
            get
            {
                if (_object == null)
                {
                    if (Id_obj < 0)
                    {
                        // document must be set when the id is negative, because its id becomes
                        // usedmaterial_doc_id.
                        _object = new Prilatix.UsedMaterialDocumentEntry()
                        {
                            id = PrilatixRepository.MaxId<Prilatix.UsedMaterialDocumentEntry>() + 123456,
                            usedmaterial_doc_id = document.id,
                            mobile_sync = ObjectStatus.New
                        };
                        Id_obj = Object.id;
                    }
                    else
                    {
                        _object = PrilatixRepository.GetItem<Prilatix.UsedMaterialDocumentEntry>(Id_obj);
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
                    _subLayouts = new List<DetailSubLayout>() { General};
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
                    _general.CellManager = new UsedMaterialDocumentEntryManager(this, _general.Layout as Eto.Forms.StackLayout);
                }
                return _general;
            }
        }
        /// <summary>
        /// The parent document; it supplies the endpoint path and is recalculated and saved after
        /// each offline save.
        /// </summary>
        Prilatix.UsedMaterialDocument document;
        Prilatix.ApiPortal.ApiResponse<List<UsedMaterialDocumentEntry>> response;

        public UsedMaterialDocumentEntryDetailPanel(SectionPanel<Prilatix.UsedMaterialDocumentEntry> sectionPanel, int id, Prilatix.UsedMaterialDocument document) : base(sectionPanel)
        {
            Id_obj = id;
            this.document = document;
            InitView();
        }
        public UsedMaterialDocumentEntryDetailPanel(int id, Prilatix.UsedMaterialDocument document)
        {
            Id_obj = id;
            this.document = document;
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
            title = Language.Translate("cdesk_usedmaterial_entry");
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
            // The entry is saved locally first and sent wrapped in a list, and the response comes
            // back as a list too.
            response = Prilatix.ApiPortal.PutObject<List<UsedMaterialDocumentEntry>>("api/warehouse/" + document.id + "/usedMaterialDocEntries", new List<UsedMaterialDocumentEntry>() { Object });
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
                // Only the first returned entry is read, matching the single entry that was sent.
                Id_obj = response.Data[0].id;
                Object.id = Id_obj;
                Object.mobile_sync = ObjectStatus.Unmodified;
                // The parent is fetched again after the entry is stored, so the local copy matches
                // the server's document with this entry included; a null result leaves the local
                // copy as it was.
                var doc = ApiPortal.Get<UsedMaterialDocument>("api/warehouse/mdevice/materialdoc/" + document.id, "", "");
                if (doc != null)
                {
                    PrilatixRepository.SaveItem<Prilatix.UsedMaterialDocument>(doc);
                }
                SyncObject();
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
            // For a missing or unsynced parent, the entry is only validated and stored offline.
            // Validation errors are listed in a message box on the UI thread, and nothing is
            // saved.
            if (document == null || document.mobile_sync == ObjectStatus.New)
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
            PostManager.SaveOffline<UsedMaterialDocumentEntry>(Object);
            if (document != null)
            {
                document.CalculatePrice();
                // A parent still marked New keeps that status, so it is still created as new. A
                // parent in any other state becomes Edited, recording the price change.
                if (document.mobile_sync != ObjectStatus.New)
                {
                    document.mobile_sync = ObjectStatus.Edited;
                }
                document.Save();
            }
        }

        public override void SyncObject()
        {
            // Follows the document panel's pattern: a null sync result stops here, a changed
            // update time outside year 1 refreshes the content, and otherwise the read-only state
            // is reapplied.
            var obj = PostManager.SyncObject<UsedMaterialDocumentEntry>(Object, "api/warehouse/mdevice/materialdocentry/", "", () =>
            {
                RefreshContent();
            }, tokenSource);
            if (obj == null)
            {
                return;
            }
            var beforeDate = Object.UPDATED_AT;
            Object = obj;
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
    }
}
