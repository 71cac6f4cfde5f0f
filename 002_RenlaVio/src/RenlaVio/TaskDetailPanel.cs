/*
 * Shows and edits one task in a detail panel with a general section, a fulfilments list and a
 * history section. The task is read from the local repository, or built as an unsaved task when
 * the id is negative. The Object getter is the hub: sub-layouts, titles, posting and syncing all
 * read it, and it is built lazily on first access. Saving goes through Post, which sends the task
 * to the API and keeps the response in a field, then PostSuccess, which reads that response to
 * swap the local id for the server id and resync. Fulfilments are cached in Fills and reloaded
 * after any fill dialog closes, by clearing the cache and giving the tab the new list.
 */
using Prilatix;
using static Prilatix.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenlaVio
{
    public class TaskDetailPanel : MainDetailPanel<Prilatix.Task>
    {
        List<BaseFill> _fills;
        /// <summary>
        /// Fulfilments of this task, fetched by Object.id on first read and then cached. Assigning
        /// null makes the next read fetch again, which is how every refresh path reloads the list.
        /// </summary>
        public List<BaseFill> Fills
        {
            get
            {
                if (_fills == null)
                {
                    _fills = BaseFill.GetTaskFills(Object.id);
                }
                return _fills;
            }
            set
            {
                _fills = value;
            }
        }
        private ListSubLayout<BaseFill> _fillsTab;
        CellSubLayout _general;
        HistoryLayout _history;
        /// <summary>
        /// Which link to preset on a new task, with assign_value holding the id to put there. Both
        /// are read only when Object builds a task for a negative id, so they have no effect when
        /// an existing task is opened.
        /// </summary>
        TaskLink assign_id;
        int assign_value;
        public override Acl.Modules AclModule
        {
            get
            {
                return Acl.Modules.task_record;
            }
        }
        public enum TaskLink
        {
            None,
            Request,
            Contract,
            Company,
            Fill
        }
        /// <summary>
        /// Built lazily with a TaskManager that fills the general section's stack layout;
        /// SyncObject later reaches the same manager through CellManager to reload link data.
        /// </summary>
        public CellSubLayout General
        {
            get
            {
                if (_general == null)
                {
                    _general = new CellSubLayout(Language.Translate("req_request_general"));
                    _general.CellManager = new TaskManager(this, _general.Layout as Eto.Forms.StackLayout);
                }
                return _general;
            }
            set
            {
                _general = value;
            }
        }
        /// <summary>
        /// Built once from the current Fills list. The first callback handles a click that passes a
        /// row id, and the second handles a context-menu request that passes a row index.
        /// </summary>
        private ListSubLayout<BaseFill> FillsTab
        {
            get
            {
                if (_fillsTab == null)
                {
                    _fillsTab = new ListSubLayout<BaseFill>(Fills, Language.Translate("req_fulfillments_section"), obj =>
                    {
                        var id = Convert.ToInt32(obj);
                        // An id of -1 comes from the add button and opens an empty fill form
                        // linked to this task and its company.
                        if (id == -1)
                        {
                            FormObjectModal<Fill> dialog2 = new FormObjectModal<Fill>(new FillDetailPanel(id, 5, Id_obj, Object.link_company_id));
                            dialog2.Closed += FillDialog_Closed;
                            dialog2.Show();
                            return;
                        }
                        // Existing rows are looked up in the cached list. The _internal flag picks
                        // the internal-fill form or the ordinary one, and both forms refresh the
                        // lists when closed.
                        var item = Fills.Where(arg => arg.id == id).First();
                        if (item != null)
                        {
                            if (item._internal)
                            {
                                FormObjectModal<InteralFill> dialog = new FormObjectModal<InteralFill>(new InternalFillDetailPanel(id, item.fill_id));
                                dialog.Closed += (s, e) =>
                                {
                                    RefreshLists();
                                };
                                dialog.Show();
                            }
                            else
                            {
                                FormObjectModal<Fill> dialog2 = new FormObjectModal<Fill>(new FillDetailPanel(id, 5, Id_obj, Object.link_company_id));
                                dialog2.Closed += (s, e) =>
                                {
                                    RefreshLists();
                                };
                                dialog2.Show();
                            }
                        }
                    }, index =>
                    {
                        try
                        {
                            // When the menu action finishes, the cache is cleared and the tab is
                            // given the freshly fetched list.
                            FillContextMenu.Show(Fills[index], () =>
                            {
                                Fills = null;
                                _fillsTab.List = Fills;
                                _fillsTab.Refresh();
                            }, this);
                        }
                        catch (Exception ex)
                        {

                        }

                    }, CellStyle.Fill, null)
                    {
                        TabPosition = DetailSubLayout.TabMode.Left,
                    };
                    // The add button is enabled only with create rights on general fulfilments,
                    // and the orange alternate button is made only with create rights on internal
                    // ones; without either right neither button is set.
                    if (Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Create, false))
                    {
                        _fillsTab.AddButtonSupported = true;
                    }
                    if (Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create, false))
                    {
                        _fillsTab.AltButton = new Eto.Forms.Button((sender, e) =>
                        {

                            // The alternate button always starts a new internal fill for this task
                            // and its company.
                            FormObjectModal<InteralFill> dialog = new FormObjectModal<InteralFill>(new InternalFillDetailPanel(5, Id_obj, Object.link_company_id));
                            dialog.Closed += (s, e2) =>
                            {
                                RefreshLists();
                            };
                            dialog.Show();
                        })
                        {
                            Text = "+ " + Language.Translate("req_fulfillments_internalListControladd_lbl"),
                            BackgroundColor = ColorHelper.CdeskInternalFillOrange,
                            TextColor = ColorHelper.White,
                            ImagePosition = Eto.Forms.ButtonImagePosition.Right,
                            Style = "orange"
                        };
                    }
                }
                return _fillsTab;
            }
        }
        HistoryLayout History
        {
            get
            {
                if (_history == null)
                {
                    // The history endpoint embeds Id_obj as it is on first access; this section is
                    // only added for saved tasks.
                    _history = new HistoryLayout(Language.Translate("req_history_section"), "api/task/" + Id_obj);
                }
                return _history;
            }
        }
        /// <summary>
        /// Set by Post and read by PostSuccess, so the two must run in that order.
        /// </summary>
        Prilatix.ApiPortal.ApiResponse<int> response;
        public override Prilatix.Task Object
        {
            get
            {
                if (_object == null)
                {
                    // A negative id means a new, unsaved task; a local placeholder id is made from
                    // the highest stored task id plus 123456.
                    if (Id_obj < 0)
                    {
                        // A user who is a solver becomes the solver of the new task; for anyone
                        // else solver_id stays 0.
                        _object = new Prilatix.Task()
                        {
                            id = PrilatixRepository.MaxId<Prilatix.Task>() + 123456,
                            mobile_sync = ObjectStatus.New,
                            solver_id = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0,
                            status = 10
                        };
                        // Request, Contract and Company copy assign_value into the matching id;
                        // any other value sets no link.
                        switch (assign_id)
                        {
                            case TaskLink.Request:
                                _object.request_id = assign_value;
                                break;
                            case TaskLink.Contract:
                                _object.contract_id = assign_value;
                                break;
                            case TaskLink.Company:
                                _object.company_id = assign_value;
                                break;
                        }
                        // A request or contract link locks the link fields. A task linked only to
                        // a company, or not linked at all, keeps them editable and filters by
                        // company. For example, Company with value 7 gives company_id 7,
                        // LinkReadonly false and FilterByCompany true.
                        _object.LinkReadonly = _object.request_id > 0 || _object.contract_id > 0;
                        _object.FilterByCompany = !_object.LinkReadonly;
                        // Id_obj takes the placeholder id, so later reads see a positive id and
                        // skip this branch.
                        Id_obj = _object.id;
                    }
                    else
                    {
                        _object = PrilatixRepository.GetItem<Prilatix.Task>(Id_obj);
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
                    // General is always present. Fulfilments and history are added only for saved
                    // tasks, and fulfilments also need read rights and the global fill setting.
                    // The additions run on the UI thread through Invoke, which gives the order
                    // General, fulfilments, history.
                    _subLayouts = new List<DetailSubLayout>() { General };
                    Eto.Forms.Application.Instance.Invoke(() =>
                      {
                          if (Object.mobile_sync != ObjectStatus.New && Acl.Access(Acl.Modules.fulfillment, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.fill.enabled)
                          {
                              _subLayouts.Add(FillsTab);
                          }
                          if (Object.mobile_sync != ObjectStatus.New)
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
                return 23;
            }
        }

        public TaskDetailPanel(SectionPanel<Prilatix.Task> sectionPanel, int id) : base(sectionPanel)
        {
            Id_obj = id;
            this.assign_id = TaskLink.None;
            InitView();
        }

        public TaskDetailPanel(SectionPanel<Prilatix.Task> sectionPanel, int id, TaskLink link, int linkValue) : base(sectionPanel)
        {
            Id_obj = id;
            this.assign_id = link;
            this.assign_value = linkValue;
            InitView();
        }
        /// <summary>
        /// Opens the panel without a section panel, for example from a modal; the link arguments
        /// default to no link.
        /// </summary>
        public TaskDetailPanel(int id, TaskLink link = TaskLink.None, int linkValue = 0)
        {
            Id_obj = id;
            this.assign_id = link;
            this.assign_value = linkValue;
            InitView();
        }

        public override bool CheckReadOnly()
        {
            return false;
        }

        /// <summary>
        /// A new task gets the translated new-task label, and a saved one gets "num: name", so num
        /// 42 with name Repair gives "42: Repair". The title is pushed to the detail header and the
        /// section page on the UI thread and is also returned, which the web menu uses.
        /// </summary>
        public override string InitTitle()
        {
            if (Object == null)
            {
                return "";
            }
            string title = "";
            if (Object.mobile_sync == ObjectStatus.New)
            {
                title = Language.Translate("task_new_task");
            }
            else
            {
                title = Object.num + ": " + Object.name;
            }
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
        /// <summary>
        /// В зависимости от типа открывает дату брифа, договора или компании
        /// </summary>
        public async void OpenLink()
        {
            // Object.link 1 opens the linked request, 2 the company and 3 the contract, each in a
            // modal; any other value does nothing.
            switch (Object.link)
            {
                case 1:
                    RequestDetailPanel panel = new RequestDetailPanel(Object.request_id, "", "", 0, 0);
                    await navigationService.NavigateToObjectModal<global::Prilatix.Request>(panel);
                    break;
                case 2:
                    CompanyDetailPanel panel3 = new CompanyDetailPanel(Object.company_id);
                    await navigationService.NavigateToObjectModal<global::Prilatix.Company>(panel3);
                    break;
                case 3:
                    ContractDetailPanel panel2 = new ContractDetailPanel(Object.contract_id);
                    await navigationService.NavigateToObjectModal<global::Prilatix.Contract>(panel2);
                    break;
            }
        }

        /// <summary>
        /// A new task is posted to the collection endpoint and a saved one to its own id. The
        /// response, whose Data holds the task id, is kept for PostSuccess.
        /// </summary>
        public override ValroRo.InovaMsg Post()
        {
            response = null;
            if (Object.mobile_sync == Prilatix.Enums.ObjectStatus.New)
            {
                response = Prilatix.ApiPortal.PostObject<int>("api/task", Object);
            }
            else
            {
                response = Prilatix.ApiPortal.PostObject<int>("api/task/" + Object.id, Object);
            }
            return response.Msg;
        }

        public override void PostSuccess()
        {
            try
            {
                General.CellManager.ResetFiles();
                // The server id replaces the local placeholder in both Id_obj and the object, and
                // the task is marked unmodified before the sync so it is handled as saved.
                Id_obj = response.Data;
                Object.id = response.Data;
                Object.mobile_sync = Prilatix.Enums.ObjectStatus.Unmodified;
                ShouldInitDataset = true;
                forceRefreshContent = true;
                SyncObject();
                InitTitle();
            }
            catch (global::System.Exception e)
            {
                // Any failure is logged under this type and method name and is not rethrown.
                PrilatixLogger.Log(global::System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + global::System.Reflection.MethodBase.GetCurrentMethod().Name, e);
            }

        }
        /// <summary>
        /// Runs on a background task: clears the fill cache, reloads it through Fills and hands the
        /// new list to the tab.
        /// </summary>
        public override void RefreshLists()
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                _fills = null;
                FillsTab.List = Fills;
                FillsTab.Refresh();
            });
        }
        public override void SyncObject()
        {
            // Pulls the task through the mdevice endpoint, with RefreshContent as the callback and
            // the panel's cancellation source; a null result leaves the current object untouched.
            var obj = PostManager.SyncObject(Object, "api/task/mdevice/", "", () =>
            {
                RefreshContent();
            }, tokenSource);
            if (obj == null)
            {
                return;
            }
            // The old update time and sync status are captured before Object is replaced, so
            // AfterSync can compare them with the new copy after link data is reloaded.
            var beforeDate = Object.UPDATED_AT;
            var oldStatus = Object.mobile_sync;
            Object = obj;
            (General.CellManager as TaskManager)?.InitLinkData();
            AfterSync(beforeDate, oldStatus);
        }
        private void FillDialog_Closed(object s, EventArgs e)
        {
            RefreshLists();
        }

        /// <summary>
        /// Backing fields are passed instead of properties, so sub-layouts that were never shown
        /// are not created just to be disposed.
        /// </summary>
        protected override void DisposeManagers()
        {
            DisposeManager(_general);
            DisposeManager(_fillsTab);
            DisposeManager(_history);
        }

        protected override void InitControls()
        {
            // The top toolbar is rebuilt from empty, with save first and close last.
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Insert(0, DetailLayout.GenerateMenuItem(Language.Translate("save"), "RenlaVio.Resources.fa.small.save.png", ColorHelper.CdeskOrange, () => { SaveObject(); }));
            DetailLayout.ToolbarLayout.Items.Add(DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_close"), "RenlaVio.Resources.fa.small.close.png", Eto.Drawing.Brushes.Gray.Color, OnBackPressed));
            DetailLayout.SupportsBottomToolbar = true;
            // Only saved tasks get the bottom bar's web button, an expanding spacer and the edit
            // info, since the link is built from the task id.
            if (Object.mobile_sync != Prilatix.Enums.ObjectStatus.New)
            {
                var webButton = new Eto.Forms.Button((sender, e) =>
                {
                    var menu = new Eto.Forms.ContextMenu();
                    var openCommand = new Eto.Forms.Command(async (sender2, e2) =>
                    {
                        await navigationService.NavigateToWebModal(new SectionWeb(Prilatix.MenuManager.Section.Task, Id_obj.ToString()) { title = InitTitle() }, InitTitle());
                    })
                    {
                        MenuText = Language.Translate("cdesk_default_open")
                    };
                    var copyCommand = new Eto.Forms.Command((sender2, e2) =>
                    {
                        Eto.Forms.Clipboard.Instance.Clear();
                        Eto.Forms.Clipboard.Instance.Text = Prilatix.Connection.GetServerProtocol(PrilatixApp.Config.Server, false) + "?env_hsm=1/#!/cdesk/task/" + Id_obj + "?direct_link=true";
                    })
                    {
                        MenuText = Language.Translate("cdesk_default_copy")
                    };
                    // Both commands are inserted at index 0, so the copy command ends up above the
                    // open command.
                    menu.Items.Add(openCommand, 0);
                    menu.Items.Add(copyCommand, 0);
                    menu.Show();
                });
                // The tooltip shows the same direct link that the copy command puts on the
                // clipboard.
                webButton.ToolTip = Prilatix.Connection.GetServerProtocol(PrilatixApp.Config.Server, false) + "?env_hsm=1/#!/cdesk/task/" + Id_obj + "?direct_link=true";
                webButton.Image = new Eto.Drawing.Bitmap(Eto.Drawing.Bitmap.FromResource("RenlaVio.Resources.controls.web.png"), 35, 35, Eto.Drawing.ImageInterpolation.High);
                webButton.ImagePosition = Eto.Forms.ButtonImagePosition.Overlay;
                webButton.Width = 35;
                webButton.Height = 35;
                DetailLayout.ToolbarBottom.Items.Add(webButton);
                DetailLayout.ToolbarBottom.Items.Add(new Eto.Forms.StackLayoutItem() { Expand = true });
                DetailLayout.ToolbarBottom.Items.Add(EditInfo);
                
            }



        }
    }
}
