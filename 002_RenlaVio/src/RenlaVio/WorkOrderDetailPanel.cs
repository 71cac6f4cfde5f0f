/*
 * Detail panel for a work order, optionally tied to a request. It loads or creates the order,
 * shows a general tab plus related-order, fill, object and history tabs chosen by access rights,
 * and sends the order to the server. The request is looked up in the constructor from req_id; for
 * an existing order it is looked up again from request_id when Object is first read. lastState
 * holds the status id seen at load or sync and drives SetReadOnly. Post keeps the server response,
 * an id, in a field that PostSuccess reads before syncing again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Reflection;
using Eto.Forms;
using Eto.Drawing;
using Prilatix;

namespace RenlaVio
{
    public class WorkOrderDetailPanel : MainDetailPanel<WorkOrder>
    {
        /// <summary>
        /// Status id as last loaded or synced, not as edited in the form. SetReadOnly decides from
        /// this value; for example, 8 leaves only the status and solver comment cells possibly
        /// enabled.
        /// </summary>
        public int lastState = 0;

        /// <summary>
        /// Each cached list below is refetched on next access once it is set to null.
        /// </summary>
        List<BaseFill> _fills;
        ListSubLayout<BaseFill> _fillsTab;
        CellSubLayout _general;
        HistoryLayout _history;
        WorkOrderObjectsLayout _objectsTab;
        List<WorkOrder> _workOrders;
        ListSubLayout<WorkOrder> _workOrderTab;

        /// <summary>
        /// May be null. A new order then gets an empty applicant and description, zero ids and
        /// year-1 dates.
        /// </summary>
        Request request;

        public override Acl.Modules AclModule
        {
            get
            {
                return Acl.Modules.request_workorder_record;
            }
        }

        public List<BaseFill> Fills
        {
            get
            {
                if (_fills == null)
                {
                    // Keyed by the order's id. Reading Object here may build a new order first.
                    _fills = BaseFill.GetWorkOrderFills(this.Object.id);
                }

                return _fills;
            }
            set
            {
                _fills = value;
            }
        }

        public override WorkOrder Object
        {
            get
            {
                if (_object == null)
                {
                    // A negative id means a new order. It takes the same highest-id-plus-offset local
                    // id, status 1, and, when opened from a request, that request's applicant,
                    // text and dates.
                    if (Id_obj < 0)
                    {
                        // The current user becomes the solver only when flagged as one; otherwise
                        // the solver is 0. entered_by falls back to 0 when the request has no
                        // user_entered_by.
                        _object = new WorkOrder()
                        {
                            id = PrilatixRepository.MaxId<WorkOrder>() + 123456,
                            mobile_sync = Enums.ObjectStatus.New,
                            status_id = 1,
                            solver_id = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0,
                            files = new List<Attachment>(),
                            entered_by = request == null ? 0 : (request.user_entered_by ?? 0),
                            applicant = request == null ? "" : request.applicant,
                            request_id = request == null ? 0 : request.id,
                            description = request == null ? "" : (request.req_text),
                            due_date = request == null ? new DateTime(1, 1, 1) : request.req_due_date,
                            assign_due_date = request == null ? new DateTime(1, 1, 1) : request.assign_due_date,
                        };

                        Id_obj = _object.id;
                    }
                    else
                    {
                        _object = PrilatixRepository.GetItem<WorkOrder>(Id_obj);
                        // An existing order reloads its request from request_id, replacing
                        // whatever the constructor found.
                        request = PrilatixRepository.GetItem<Request>(_object.request_id);
                    }
                    // Set on both paths, so a new order starts with lastState 1.
                    lastState = _object.status_id;
                }

                return _object;
            }

            set
            {
                _object = value;
            }
        }

        public List<WorkOrder> WorkOrders
        {
            get
            {
                if (_workOrders == null)
                {
                    // Lists every stored order sharing this order's request_id, including this
                    // order once it is stored. company_name comes through MainWorkOrderManager's
                    // join clause. An order with request_id 0 matches all orders whose request_id
                    // is 0.
                    _workOrders = PrilatixRepository.Query<WorkOrder>($"SELECT WorkOrder.*, Company.name as company_name FROM WorkOrder {MainWorkOrderManager.joinUserAndCompany} WHERE WorkOrder.request_id = ?", Object.request_id);
                }

                return _workOrders;
            }
            set
            {
                _workOrders = value;
            }
        }

        protected override Action<string> AddFileAction
        {
            get
            {
                return new Action<string>((path) =>
                {
                    Object.files.Add(new Attachment() { filename = path });
                    RefreshContent();
                });
            }
        }

        protected override List<DetailSubLayout> SubLayouts
        {
            get
            {
                if (_subLayouts == null)
                {
                    // Only General is always present. The other tabs are added on the UI thread
                    // after ACL read checks. A New order can get at most the related-orders tab
                    // besides General. The fills tab also needs the global fill setting to be
                    // present and enabled.
                    _subLayouts = new List<DetailSubLayout>() {
                        General,
                    };

                    Application.Instance.Invoke(() =>
                    {
                        if (Acl.Access(Acl.Modules.request_workorder_record_tab_relatedworkorders, Acl.Action.Read, false))
                        {
                            _subLayouts.Add(WorkOrderTab);
                        }
                        if (Object.mobile_sync != Enums.ObjectStatus.New && PrilatixApp.Config.GlobalSettings.fill != null && PrilatixApp.Config.GlobalSettings.fill.enabled && Acl.Access(Acl.Modules.request_workorder_record_tab_fill, Acl.Action.Read, false))
                        {
                            _subLayouts.Add(FillsTab);
                        }
                        if (Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.request_workorder_record_tab_objects, Acl.Action.Read, false))
                        {
                            _subLayouts.Add(ObjectsTab);
                        }
                        if (Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.request_workorder_record_tab_history, Acl.Action.Read, false))
                        {
                            _subLayouts.Add(History);
                        }
                    });

                   
                }
                return _subLayouts;
            }
        }

        protected override int TableId
        {
            get
            {
                return 47;
            }
        }

        /// <summary>
        /// Layout for fills tab
        /// </summary>
        ListSubLayout<BaseFill> FillsTab
        {
            get
            {
                if (_fillsTab == null)
                {
                    _fillsTab = new ListSubLayout<BaseFill>(Fills, Language.Translate("req_fulfillments_section"), (obj) =>
                    {
                        // An id of -1 opens an empty fill form. Any other id finds the fill:
                        // internal fills open in InternalFillDetailPanel with their fill_id, and
                        // the rest open in FillDetailPanel. Closing any of these forms reloads the
                        // lists.
                        int id = Convert.ToInt32(obj);
                        if (id == -1)
                        {
                            FormObjectModal<Fill> fillModal = new FormObjectModal<Fill>(new FillDetailPanel(id, 4, Id_obj, Object.id));
                            fillModal.Closed += (s, e) =>
                            {
                                RefreshLists();
                            };
                            fillModal.Show();
                        }
                        else
                        {
                            var selectedItem = Fills.Where(arg => arg.id == id).First();

                            if (selectedItem != null)
                            {
                                if (selectedItem._internal == true)
                                {
                                    FormObjectModal<InteralFill> fillModal = new FormObjectModal<InteralFill>(new InternalFillDetailPanel(id, selectedItem.fill_id));
                                    fillModal.Closed += (s, e) =>
                                    {
                                        RefreshLists();
                                    };
                                    fillModal.Show();
                                }
                                else
                                {
                                    FormObjectModal<Fill> fillModal = new FormObjectModal<Fill>(new FillDetailPanel(id, 4, Id_obj, Object.id));
                                    fillModal.Closed += (s, e) =>
                                    {
                                        RefreshLists();
                                    };
                                    fillModal.Show();
                                }
                            }
                        }
                    }, (index) =>
                    {
                        try
                        {
                            // The menu's callback drops the cached fills and hands a fresh query
                            // to the tab. Any exception here, such as an index out of range, is
                            // swallowed.
                            FillContextMenu.Show(Fills[index], () =>
                            {
                                Fills = null;
                                _fillsTab.List = Fills;
                                _fillsTab.Refresh();
                            }, this); ;
                        }
                        catch
                        {

                        }
                    }, CellStyle.Fill);

                    // Create rights on general fills turn on the add button.
                    if (Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Create, false))
                    {
                        _fillsTab.AddButtonSupported = true;
                    }

                    // Create rights on internal fills add a separate orange button. It opens a new
                    // internal fill for this order, with the request's company, or company 0 when
                    // there is no request.
                    if (Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create, false))
                    {
                        _fillsTab.AltButton = new Button((sender, e) =>
                        {
                            FormObjectModal<InteralFill> fillModal = new FormObjectModal<InteralFill>(new InternalFillDetailPanel(4, this.Id_obj, request == null ? 0 : request.id_company));
                            fillModal.Closed += (s, e2) =>
                            {
                                RefreshLists();
                            };
                            fillModal.Show();
                        })
                        {
                            Text = "+ " + Language.Translate("req_fulfillments_internalListControladd_lbl"),
                            BackgroundColor = ColorHelper.CdeskInternalFillOrange,
                            TextColor = ColorHelper.White,
                            ImagePosition=ButtonImagePosition.Right,
                            Style= "orange"
                        };
                    }
                }

                return _fillsTab;
            }
        }

        //get layout for general tab
        CellSubLayout General
        {
            get
            {
                if (_general == null)
                {
                    _general = new CellSubLayout(Language.Translate("req_request_general"));
                    _general.CellManager = new WorkOrderBasicManager(this, _general.Layout as StackLayout);
                }

                return _general;
            }
        }

        /// <summary>
        /// History layout
        /// </summary>
        HistoryLayout History
        {
            get
            {
                if (_history == null)
                {
                    // The history endpoint is fixed when the layout is first built, using Id_obj
                    // at that time.
                    _history = new HistoryLayout(Language.Translate("req_history_section"), "api/workorder/" + Id_obj.ToString());
                }

                return _history;
            }
        }

        /// <summary>
        /// Objects layout
        /// </summary>
        WorkOrderObjectsLayout ObjectsTab
        {
            get
            {
                if (_objectsTab == null)
                {
                    // Holds the Object instance from first access. A later SyncObject assigns a
                    // new instance to Object without passing it to this layout.
                    _objectsTab = new WorkOrderObjectsLayout(Language.Translate("req_section_object"), Object);
                }

                return _objectsTab;
            }
        }

        //get tab for workorders
        ListSubLayout<WorkOrder> WorkOrderTab
        {
            get
            {
                if (_workOrderTab == null)
                {
                    // Tapping a row opens that order in a new panel with the same request id.
                    // Closing it reloads this panel's lists.
                    _workOrderTab = new ListSubLayout<WorkOrder>(WorkOrders, Language.Translate("wo_relative_wo"), (obj) =>
                    {
                        FormObjectModal<WorkOrder> workorderModal = new FormObjectModal<WorkOrder>(new WorkOrderDetailPanel(Convert.ToInt32(obj), Object.request_id));
                        workorderModal.Closed += (s, e) =>
                        {
                            RefreshLists();
                        };
                        workorderModal.Show();
                    }, (index) =>
                    {
                        try
                        {
                            WorkOrderContextMenu.Show(WorkOrders[index], () =>
                            {
                                // Setting WorkOrders to null makes the next read query again
                                // before the tab gets the list.
                                WorkOrders = null;
                                _workOrderTab.List = WorkOrders;
                                _workOrderTab.Refresh();
                            }, this); ;
                        }
                        catch
                        {

                        }
                    }, CellStyle.WorkOrder);

                    if (Acl.Access(Acl.Modules.request_workorder_record, Acl.Action.Create, false))
                        _workOrderTab.AddButtonSupported = true;
                }

                return _workOrderTab;
            }
        }

        /// <summary>
        /// req_id defaults to -1. The request is looked up before InitView runs, so a new order
        /// built later can copy its data.
        /// </summary>
        public WorkOrderDetailPanel(int id, int req_id = -1) : base()
        {
            Id_obj = id;
            request = PrilatixRepository.GetItem<Request>(req_id);
            InitView();
        }

        public WorkOrderDetailPanel(SectionPanel<WorkOrder> sectionPanel, int id, int req_id = -1) : base(sectionPanel)
        {
            Id_obj = id;
            request = PrilatixRepository.GetItem<Request>(req_id);
            InitView();
        }

        #region Override from DetailPanel<WorkOrder>
        public override bool CheckReadOnly()
        {
            return false;
        }

        public override string InitTitle()
        {
            if (Object == null)
            {
                return "";
            }
            else
            {
                string title = "";
                if (Object.mobile_sync == Enums.ObjectStatus.New)
                {
                    title = Language.Translate("wo_new");
                }
                else
                {
                    // A saved order shows its number and name, e.g. "105: Pump repair".
                    title = Object.number + ": " + Object.name;
                }

                Application.Instance.Invoke(() =>
                {
                    DetailLayout.DetailTitle.Text = title;

                    if (sectionPanel != null)
                    {
                        sectionPanel.SetDesktopPageValues(title);
                    }
                });

                return title;
            }
        }

        /// <summary>
        /// Open the request with given id
        /// </summary>
        /// <param name="id">Id of the request</param>
        public async void OpenRequest(int id)
        {
            // This local variable hides the request field, which stays unchanged.
            var request = new RequestDetailPanel(id);
            await navigationService.NavigateToObjectModal<Request>(request);
        }

        /// <summary>
        /// Post fills this field with the server's id as an int, and PostSuccess reads it.
        /// </summary>
        ApiPortal.ApiResponse<int> response;
        public override ValroRo.InovaMsg Post()
        {
            response = null;
            // A New order goes to api/workorder; any other order goes to api/workorder/{id}.
            if (Object.mobile_sync == Enums.ObjectStatus.New)
            {
                response = ApiPortal.PostObject<int>("api/workorder", Object);
            }
            else
            {
                response = ApiPortal.PostObject<int>("api/workorder/" + Object.id.ToString(), Object);
            }

            return response.Msg;
        }

        public override void PostSuccess()
        {
            try
            {
                // The server id replaces the local one, for example a local 123470 becomes the id
                // returned. The order is marked Unmodified before SyncObject and InitTitle. A null
                // response throws into the catch and is only logged.
                Id_obj = response.Data;
                Object.id = Id_obj;
                Object.mobile_sync = Enums.ObjectStatus.Unmodified;
                SyncObject();
                InitTitle();
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e);
            }
        }

        public override void RefreshLists()
        {
            // Runs on a worker thread; clearing both caches makes the next reads query again.
            // Reading WorkOrderTab and FillsTab here builds them if they are missing, even when
            // SubLayouts left them out.
            Task.Factory.StartNew(() =>
            {
                _workOrders = null;
                _fills = null;

                WorkOrderTab.List = WorkOrders;
                WorkOrderTab.Refresh();

                FillsTab.List = Fills;
                FillsTab.Refresh();
            });
        }

        public override void SetReadOnly(bool value)
        {
            //existing wo where states are for submitted and/or rejected
            if (Object.mobile_sync != Enums.ObjectStatus.New && lastState == 1 || lastState == 3)
            {
                this.ReadOnlyMode1();
            }
            //existing wo status closed
            else if (lastState == 8)
            {
                this.ReadOnlyMode2();
            }
            //new wo
            else if (Object.mobile_sync == Enums.ObjectStatus.New)
            {
                this.ReadOnlyMode3();
            }
            else
            {
                this.ReadOnlyMode4();
            }
        }

        public override void SyncObject()
        {
            // The work-order sync passes an empty query string, and a null result ends it. The old
            // timestamp and sync state are kept before Object is replaced. lastState is taken from
            // the server copy, so SetReadOnly follows the server's status. AfterSync receives both
            // old values.
            WorkOrder item = PostManager.SyncObject(Object, "api/workorder/mdevice/", "",
            () =>
            {
                RefreshContent(); //Refresh from previous data
            },
            tokenSource);
            if (item == null) { return; }

            DateTime OUTDATED_AT = Object.UPDATED_AT;
            Enums.ObjectStatus oldState = Object.mobile_sync;
            Object = item;
            lastState = Object.status_id;
            AfterSync(OUTDATED_AT, oldState);
            return;
        }

        protected override void DisposeManagers()
        {
            DisposeManager(_general);
            DisposeManager(_workOrderTab);
            DisposeManager(_fillsTab);
            DisposeManager(_objectsTab);
            DisposeManager(_history);
        }

        protected override void InitControls()
        {
            // Clearing first keeps repeated calls from duplicating the save and close buttons.
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Insert(0, DetailLayout.GenerateMenuItem(Language.Translate("save"), "RenlaVio.Resources.fa.small.save.png", ColorHelper.CdeskOrange, () =>
            {
                SaveObject();
            }));
            DetailLayout.ToolbarLayout.Items.Add(DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_close"), "RenlaVio.Resources.fa.small.close.png", Brushes.Gray.Color, OnBackPressed));
            DetailLayout.SupportsBottomToolbar = true;

            // The web button and edit info are added only for a saved order; a New order's bottom
            // bar stays empty here.
            if (Object.mobile_sync != Enums.ObjectStatus.New)
            {

                DetailLayout.ToolbarBottom.Items.Add(
                    new Button((sender, e) =>
                    {
                        // The menu is rebuilt on each click. "Open" shows the order in a web
                        // section, and "copy" puts the direct link on the clipboard. The copied
                        // link uses Id_obj at click time, while the tooltip keeps the id from when
                        // the toolbar was built.
                        ContextMenu contextMenu = new ContextMenu();

                        Command openInWebCommand = new Command(async (sender2, e2) =>
                        {
                            await navigationService.NavigateToWebModal(new SectionWeb(MenuManager.Section.WorkOrder, Id_obj.ToString()) { title = InitTitle() }, InitTitle());
                        })
                        { MenuText = Language.Translate("cdesk_default_open") };

                        Command copyToClipboardCommand = new Command((sender2, e2) =>
                        {
                            Clipboard.Instance.Clear();
                            Clipboard.Instance.Text = Connection.GetServerProtocol(PrilatixApp.Config.Server, false) + "?env_hsm=1/#!/cdesk/workorder/" + Id_obj.ToString() + "?direct_link=true";
                        })
                        { MenuText = Language.Translate("cdesk_default_copy") };

                        contextMenu.Items.Add(openInWebCommand);
                        contextMenu.Items.Add(copyToClipboardCommand);
                        contextMenu.Show();
                    })
                    {
                        ToolTip = Connection.GetServerProtocol(PrilatixApp.Config.Server, false) + "?env_hsm=1/#!/cdesk/workorder/" + Id_obj.ToString() + "?direct_link=true",
                        Image = new Bitmap(Bitmap.FromResource("RenlaVio.Resources.controls.web.png"), 35, 35, ImageInterpolation.High),
                        ImagePosition = ButtonImagePosition.Overlay,
                        Width = 35,
                        Height = 35
                    }
                );

                DetailLayout.ToolbarBottom.Items.Add(new StackLayoutItem() { Expand = true });
                DetailLayout.ToolbarBottom.Items.Add(EditInfo);
            }
        }

        /// <summary>
        /// Readonly mode for existing work order where status is Submitted/Rejected
        /// </summary>
        void ReadOnlyMode1()
        {
            foreach (KeyValuePair<FormCell.Section, List<FormCell>> pair in General.CellManager.Cells)
            {
                foreach (FormCell cell in pair.Value)
                {
                    cell.ViewEnabled = false;
                }
            }
        }

        /// <summary>
        /// Readonly mode for existing work order where status is closed
        /// </summary>
        void ReadOnlyMode2()
        {
            // Only the status and solver comment cells may stay enabled, each when the user has
            // Edit rights on that field. All other cells are turned off.
            foreach (KeyValuePair<FormCell.Section, List<FormCell>> pair in General.CellManager.Cells)
            {
                foreach (FormCell cell in pair.Value)
                {
                    if (cell.AclField == Acl.Modules.request_workorder_fields_statusId)
                    {
                        cell.ViewEnabled = Acl.Access(cell.AclField, Acl.Action.Edit, false);
                    }
                    else if (cell.AclField == Acl.Modules.request_workorder_fields_solverComment)
                    {
                        cell.ViewEnabled = Acl.Access(cell.AclField, Acl.Action.Edit, false);
                    }
                    else
                    {
                        cell.ViewEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Readonly editmode
        /// </summary>
        void ReadOnlyMode3()
        {
            // Used for New orders: every cell is enabled, whatever the user's rights.
            foreach (KeyValuePair<FormCell.Section, List<FormCell>> pair in General.CellManager.Cells)
            {
                foreach (FormCell cell in pair.Value)
                {
                    cell.ViewEnabled = true;
                }
            }
        }

        /// <summary>
        /// New Work order
        /// </summary>
        void ReadOnlyMode4()
        {
            // Used for saved orders whose lastState is not 1, 3 or 8. Each cell follows Edit
            // rights on its field, except that approval_id is off when Object.status_id is 3. That
            // value can differ from lastState.
            foreach (KeyValuePair<FormCell.Section, List<FormCell>> pair in General.CellManager.Cells)
            {
                foreach (FormCell cell in pair.Value)
                {
                    if (cell.key == "approval_id" && Object.status_id == 3)
                    {
                        cell.ViewEnabled = false;
                    }
                    else
                    {
                        cell.ViewEnabled = Acl.Access(cell.AclField, Acl.Action.Edit, false);
                    }
                }
            }
        }
        #endregion
    }
}
