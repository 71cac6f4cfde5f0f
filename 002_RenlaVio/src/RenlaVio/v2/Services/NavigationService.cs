/*
 * Opens the app's screens: module lists, stored records as detail pages, forms for new objects,
 * email and web windows, and a new discussion on a request. The constructor creates one instance
 * of each object service, and the handlers built in CheckNewItemAcl use them to create a record.
 * That record then goes to the generic OpenObject, which either opens it in a cached modal
 * DetailTabForm or adds it as a page on the main Prilatix form. CreateObjectMenu fills its context
 * menu in two stages: GenerateNewItems filters entries by global settings and connector config,
 * then CheckNewItemAcl filters them by create permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenlaVio.v2.Controls.Listing;
using RenlaVio.v2.ViewModels;
using RenlaVio.v2.Views;
using RenlaVio.v2.Views.Detail;
using Prilatix;
using static Prilatix.Enums;
using Eto.Drawing;
using Eto.Forms;
using static Prilatix.Acl;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    /// <summary>
    /// Different navigation/webpage application profile aand/or configuration dependent options.
    /// </summary>
    public class NavigationService : INavigationService
    {
        /// <summary>
        /// Object service for Announcements
        /// </summary>
        IAnnouncementService announcementService;

        /// <summary>
        /// Object service for CI
        /// </summary>
        ICmdbService cmdbService;

        /// <summary>
        /// Object service for Companies
        /// </summary>
        ICompanyService companyService;

        /// <summary>
        /// Object service for Contacts
        /// </summary>
        IContactService contactService;

        /// <summary>
        /// Object service for Contracts
        /// </summary>
        IContractService contractService;

        /// <summary>
        /// Object service for Fulfillments
        /// </summary>
        IFillService fillService;

        /// <summary>
        /// Object service for Requests
        /// </summary>
        IRequestService requestService;

        /// <summary>
        /// Object service for Task
        /// </summary>
        ITaskService taskService;

        /// <summary>
        /// Object service for Walls
        /// </summary>
        IWallService wallService;

        /// <summary>
        /// Object service for Work Orders
        /// </summary>
        IWorkOrderService workOrderService;

        /// <summary>
        /// Every service is created up front in the constructor, so the menu handlers in
        /// CheckNewItemAcl can call Create on them without null checks.
        /// </summary>
        public NavigationService()
        {
            requestService = new RequestService();
            fillService = new FillService();
            contactService = new ContactService();
            taskService = new TaskService();
            announcementService = new AnnouncementService();
            wallService = new WallService();
            workOrderService = new WorkOrderService();
            contractService = new ContractService();
            companyService = new CompanyService();
            cmdbService = new CmdbService();
        }

        /// <summary>
        /// Create  different views with content (initialize and so on)
        /// </summary>
        /// <param name="obj">An Details View related object (like Announcement, Request and so on)</param>
        /// <typeparam name="T">Type of Detail View</typeparam>
        /// <returns></returns>
        public static RenlaVio.v2.Views.Detail.DetailView CreateContent<T>(T obj) where T : IListItem
        {   
            // The type checks run in order and the first match returns, so a type that passes more
            // than one test gets the view of the earliest test. Each view is built with the
            // argument false, and the object is wrapped in an ObjectReference before it is
            // assigned to Item.
            if (obj is Request)
            {
                return (new RequestDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj},
                });
            }

            if (obj is Announcement)
            {
                return (new AnnouncementDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj}
                });
            }
            if (obj is Approval)
            {
                return (new ApprovalDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj}
                });
            }
            if (obj is CmdbCi)
            {
                return (new CmdbCiDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj}
                });
            }
            if (obj is Company)
            {
                return (new CompanyDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj}
                });
            }
            if (obj is Contact)
            {
                return (new ContactDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj}
                });
            }
            if (obj is Contract)
            {
                return (new ContractDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj}
                });
            }
            if (obj is Discussion)
            {
                return (new DiscussionDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj}
                });
            }
            // This matches any object assignable to BaseFill, so every fill kind that derives from
            // it shares FillDetailView.
            if (obj is BaseFill)
            {
                return (new FillDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj}
                });
            }
            if (obj is Prilatix.Task)
            {
                return (new TaskDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj}
                });
            }
            if (obj is Wall)
            {
                return (new WallDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj}
                });
            }
            if (obj is WorkOrder)
            {
                return (new WorkOrderDetailView(false)
                {
                    Item = new RenlaVio.v2.Models.ObjectReference{Value = obj}
                });
            }
            // No check matched, for example for an Offer, so no view is created and callers get
            // null.
            return null;
        }

        /// <summary>
        /// Show the menu for creating new objects
        /// </summary>
        public void CreateObjectMenu(Control relativeTo = null, PointF? relativePos = null)
        {
            // The list is empty when GlobalSettings is null or when the user may not create
            // anything. In that case no menu is shown at all.
            var newItems = this.GenerateNewItems();

            if (newItems.Count > 0)
            {
                var menu = new ContextMenu();
                menu.Items.AddRange(newItems);
               
                // The menu opens at the given control and position. Both are passed through
                // unchanged, even when they are null.
                menu.Show(relativeTo, relativePos);
            }
        }

        /// <summary>
        /// Start a new Mail
        /// </summary>
        public void NewEmail()
        {
            // Show opens the form without blocking, so this method returns while the form is still
            // open.
            var form = new EmailForm();
            form.Show();
        }

        /// <summary>
        /// Start a new Mail with requests
        /// </summary>
        public void NewEmailWithReq()
        {
            var form = new EmailReqForm();
            form.Show();
        }

        /// <summary>
        /// Open the page of a module
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public async Task OpenModule(MenuManager.Section section)
        {
            // This method has no await, so all the work runs synchronously before the returned
            // task completes. If Main is null, nothing happens.
            var prilatixForm = PrilatixApplication.PrilatixInstance.Main;
            if (prilatixForm != null)
            {
                // The section enum is cast to int and compared with each Sections entry's Id. If
                // no entry matches, nothing opens and no message is shown.
                var mainsection = MenuManager.Sections.FirstOrDefault(arg => arg.Id == (int)section);

                if (mainsection != null)
                {
                    prilatixForm.AddPage(new MainListPage(mainsection));
                }
            }
        }

        /// <summary>
        /// Open an entry of a module
        /// </summary>
        /// <param name="id">Id of entry in module</param>
        /// <param name="section"></param>
        /// <returns></returns>
        
        public async Task OpenModule(MenuManager.Section section, int id)
        {   
            // Nothing opens when the main form does not exist yet.
            var prilatixForm = PrilatixApplication.PrilatixInstance.Main;
            if (prilatixForm != null)
            {
                // Each record case loads the item by id from the local repository and adds a typed
                // page only if it was found. An unknown id therefore does nothing, with no
                // message. Some section names differ from their types: Customer loads a Company
                // and Noticeboard loads a Wall.
                switch (section)
                {
                    case MenuManager.Section.Announcements:
                        var ann = PrilatixRepository.GetItem<Announcement>(id);
                        if (ann != null) prilatixForm.AddPage<Announcement>(ann);
                        break;
                    case MenuManager.Section.CmdbCi:
                        var cmdb = PrilatixRepository.GetItem<CmdbCi>(id);
                        if (cmdb != null) prilatixForm.AddPage<CmdbCi>(cmdb);
                        break;
                    case MenuManager.Section.Contact:
                        var con = PrilatixRepository.GetItem<Contact>(id);
                        if (con != null) prilatixForm.AddPage<Contact>(con);
                        break;
                    case MenuManager.Section.Contract:
                        var ctr = PrilatixRepository.GetItem<Contract>(id);
                        if (ctr != null) prilatixForm.AddPage<Contract>(ctr);
                        break;
                    case MenuManager.Section.Customer:
                        var cmp = PrilatixRepository.GetItem<Company>(id);
                        if (cmp != null) prilatixForm.AddPage<Company>(cmp);
                        break;
                    case MenuManager.Section.Fulfillment:
                        var fill = PrilatixRepository.GetItem<Fill>(id);
                        if (fill != null) prilatixForm.AddPage<Fill>(fill);
                        break;
                    // InternalFill loads the type InteralFill, spelled as the type is declared,
                    // and opens a page typed on that class.
                    case MenuManager.Section.InternalFill:
                        var internalFill = PrilatixRepository.GetItem<InteralFill>(id);
                        if (internalFill != null) prilatixForm.AddPage<InteralFill>(internalFill);
                        break;
                    case MenuManager.Section.Noticeboard:
                        var wall = PrilatixRepository.GetItem<Wall>(id);
                        if (wall != null) prilatixForm.AddPage<Wall>(wall);
                        break;
                    case MenuManager.Section.Request:
                        var request = PrilatixRepository.GetItem<Request>(id);
                        if (request != null) prilatixForm.AddPage<Request>(request);
                        break;
                    case MenuManager.Section.Task:
                        var task = PrilatixRepository.GetItem<Prilatix.Task>(id);
                        if (task != null) prilatixForm.AddPage<Prilatix.Task>(task);
                        break;
                    case MenuManager.Section.WorkOrder:
                        var workorder = PrilatixRepository.GetItem<WorkOrder>(id);
                        if (workorder != null) prilatixForm.AddPage<WorkOrder>(workorder);
                        break;
                    // The request catalog ignores the id and opens a separate RequestCatalogForm
                    // window instead of a page.
                    case MenuManager.Section.ReqCatalog:
                        var catalogForm = new RequestCatalogForm();
                        catalogForm.Show();
                        break;
                    // Any other section value, including CmdbCi and Announcements only when they
                    // are listed above, ends here. This shows a message box instead of opening
                    // anything.
                    default:
                        MessageBox.Show("Not implemented yet", MessageBoxType.Information);
                        break;
                }
            }
        }
        
        /// <summary>
        /// Open object in a Form for e.g. a Request
        /// </summary>
        public async Task OpenObject<T>(T obj, bool modal = true) where T : class, IDatabaseObject, IOfflineObject, IListItem, new()
        {
            // In modal mode, the form is requested from DetailTabFormCache for type T, cast to
            // DetailTabForm<T>, and the object is opened in it with OpenPage. The task completes
            // when OpenPage completes.
            if (modal)
            {
                await ((DetailTabFormCache.GetForm<T>() as DetailTabForm<T>)).OpenPage(obj);
            }
            else
            {
                // In non-modal mode, the object becomes a page on the main form. The
                // null-conditional call makes this a no-op when Main is null.
                PrilatixApplication.PrilatixInstance.Main?.AddPage<T>(obj);
            }
        }
        
        /// <summary>
        /// Open Object Examples: Request, Announcement, etc..
        /// </summary>
        public async Task OpenObject(IOfflineObject offlineObject, bool modal = true)
        {
            // Each type test is a separate if, not an else-if. An object matching several of these
            // types is therefore opened once per match, one after the other. A null argument fails
            // every test and opens nothing.
            var ann = offlineObject as Announcement;
            if (ann != null) await OpenObject<Announcement>(ann, modal);
            var appr = offlineObject as Approval;
            if (appr != null) await OpenObject<Approval>(appr, modal);
            var ci = offlineObject as CmdbCi;
            if (ci != null) await OpenObject<CmdbCi>(ci, modal);
            var comp = offlineObject as Company;
            if (comp != null) await OpenObject<Company>(comp, modal);
            var contact = offlineObject as Contact;
            if (contact != null) await OpenObject<Contact>(contact, modal);
            var contract = offlineObject as Contract;
            if (contract != null) await OpenObject<Contract>(contract, modal);
            // Fills are opened as BaseFill, so the cached form is requested for BaseFill rather
            // than for the concrete fill type.
            var fill = offlineObject as BaseFill;
            if (fill != null) await OpenObject<BaseFill>(fill, modal);
            var req = offlineObject as Request;
            if (req != null) await OpenObject<Request>(req, modal);
            var task = offlineObject as Prilatix.Task;
            if (task != null) await OpenObject<Prilatix.Task>(task, modal);
            var wall = offlineObject as Wall;
            if (wall != null) await OpenObject<Wall>(wall, modal);
            var workorder = offlineObject as WorkOrder;
            if (workorder != null) await OpenObject<WorkOrder>(workorder, modal);
            var disc = offlineObject as Discussion;
            if (disc != null) await OpenObject<Discussion>(disc, modal);
            // Offers are not opened in a detail form but as a web page. For id 42 and title "Kit",
            // the path is "?env_hsm=1/#!/prilatix/offer/42?direct_link=true" and the window title
            // is the translated label, then " 42: Kit". This call is not awaited because
            // OpenWebPage is synchronous.
            var offer = offlineObject as Offer;
            if (offer != null) OpenWebPage("?env_hsm=1/#!/prilatix/offer/" + offer.id + "?direct_link=true", Language.Translate("req_proposal_section") + " " + offer.id + ": " + offer.title);
        }

        /// <summary>
        /// Open a webpage in a new window
        /// </summary>
        public void OpenWebPage(string path, string windowTitle = "")
        {
            // The path is handed to WebForm unchanged. The title defaults to an empty string when
            // none is given.
            var form = new WebForm(path);
            form.Title = windowTitle;
            form.Show();
        }

        /// <summary>
        /// Generates the entries for the new-menu
        /// </summary>
        /// <returns></returns>
        private List<MenuItem> GenerateNewItems()
        {
            // Entries are added in the order of the checks below, so this order is the order shown
            // in the menu.
            var ctxmenuitems = new List<MenuItem>();

            // Every later check reads GlobalSettings, so a missing settings object yields an empty
            // list and CreateObjectMenu shows nothing.
            if (PrilatixApp.Config.GlobalSettings == null) return ctxmenuitems;

            //General

            // - New Request
            if (PrilatixApp.Config.GlobalSettings.request?.enabled == true)
            {
                // The catalog entry needs both the request module and its catalog to be enabled.
                // It is added before the plain request entry and uses the same icon.
                if (PrilatixApp.Config.GlobalSettings.request.catalog?.enabled == true)
                {
                    var item = CheckNewItemAcl(Modules.request_reqCatalog, MenuManager.Section.ReqCatalog, Language.Translate("prilatix_req_add_from_catalog"), "menu_request1");
                    if (item != null) ctxmenuitems.Add(item);
                }

                // The plain request entry depends only on the request module and ACL, not on the
                // catalog setting.
                var itemx = CheckNewItemAcl(Modules.request_helpdesk, MenuManager.Section.Request, Language.Translate("prilatix_req_add"), "menu_request1");
                if (itemx != null) ctxmenuitems.Add(itemx);
            }

            // - New Contract
            if (PrilatixApp.Config.GlobalSettings.contract?.enabled == true)
            {
                // Each `== true` comparison treats a missing section or a null enabled flag as
                // disabled.
                var item = CheckNewItemAcl(Modules.deal_record, MenuManager.Section.Contract, Language.Translate("deal_new"), "menu_contract1");
                if (item != null) ctxmenuitems.Add(item);
            }

            // - New Task
            if (PrilatixApp.Config.GlobalSettings.task?.enabled == true)
            {
                var item = CheckNewItemAcl(Modules.task_record, MenuManager.Section.Task, Language.Translate("task_new_task"), "menu_task1");
                if (item != null) ctxmenuitems.Add(item);
            }

            // - New Fulfillment
            if (PrilatixApp.Config.GlobalSettings.fill?.enabled == true)
            {
                var item = CheckNewItemAcl(Modules.fulfillment_record_general, MenuManager.Section.Fulfillment, Language.Translate("req_fulfillments_newFulfillment"), "menu_fulfilment1");
                if (item != null) ctxmenuitems.Add(item);
            }

            // - New Internal Fulfillment
            if ((PrilatixApp.Config.GlobalSettings.fill != null) && (PrilatixApp.Config.GlobalSettings.fill._internal?.enabled == true))
            {
                // The explicit fill null check in the condition above protects the _internal
                // access, which has no null-conditional of its own. If fill is null, the internal
                // entry is skipped.
                var item = CheckNewItemAcl(Modules.fulfillment_record_internal, MenuManager.Section.InternalFill, Language.Translate("req_fulfillments_newInternalFulfillment"), "menu_fulfilment1");
                if (item != null) ctxmenuitems.Add(item);
            }

            // - New Company
            {
                // The company entry has no settings gate, so only the ACL check decides whether it
                // appears.
                var item = CheckNewItemAcl(Modules.directory_customer_record, MenuManager.Section.Customer, Language.Translate("company_new"), "menu_company1");
                if (item != null) ctxmenuitems.Add(item);
            }

            // - New Contact
            if (PrilatixApp.Config.Connectors == null || PrilatixApp.Config.Connectors.doas != true)
            {
                // The contact entry appears when Connectors is missing or doas is anything but
                // true, including null. Only doas equal to true hides it.
                var item = CheckNewItemAcl(Modules.directory_contact_record, MenuManager.Section.Contact, Language.Translate("contact_new"), "menu_contact1");
                if (item != null) ctxmenuitems.Add(item);
            }

            // - New Work Order
            if (PrilatixApp.Config.GlobalSettings.workorder?.enabled == true)
            {
                var item = CheckNewItemAcl(Modules.request_workorder_record, MenuManager.Section.WorkOrder, Language.Translate("wo_new"), "menu_work1");
                if (item != null) ctxmenuitems.Add(item);
            }

            // - New Wall
            if (PrilatixApp.Config.GlobalSettings.wall?.enabled == true)
            {
                // The wall entry maps to the Noticeboard section, which the click handler resolves
                // to wallService.
                var item = CheckNewItemAcl(Modules.wall, MenuManager.Section.Noticeboard, Language.Translate("prilatix_wall_new"), "menu_dashboard1");
                if (item != null) ctxmenuitems.Add(item);
            }

            // - New Anno
            if (PrilatixApp.Config.GlobalSettings.announcement?.enabled == true)
            {
                var item = CheckNewItemAcl(Modules.announcement_record, MenuManager.Section.Announcements, Language.Translate("prilatix_anno_new"), "menu_anoucement1");
                if (item != null) ctxmenuitems.Add(item);
            }

            return ctxmenuitems;
        }

        /// <summary>
        /// Create a new created element menu entry if acl is set for actual access module
        /// </summary>
        /// <returns>ButtonMenuItem with a new created element (like Request)</returns>
        private ButtonMenuItem CheckNewItemAcl(Modules module, MenuManager.Section section, string title, string icon)
        {
            // When the user lacks create rights for the module, the method returns null and the
            // caller leaves the entry out.
            if (Acl.Access(module, Acl.Action.Create, false))
            {
                // The handler captures section and switches on it at click time. Each case awaits
                // the matching service's Create with neutral arguments (zeros, null or an
                // undefined link) and opens the result modally, because OpenObject defaults to
                // modal. A null result opens nothing.
                var item = new ButtonMenuItem(async (sender, e) =>
                {
                    switch (section)
                    {
                        case MenuManager.Section.Announcements:
                            var ann = await announcementService.Create();
                            if (ann != null) await OpenObject<Announcement>(ann);
                            break;
                        case MenuManager.Section.CmdbCi:
                            var cmdb = await cmdbService.Create(0);
                            if (cmdb != null) await OpenObject<CmdbCi>(cmdb);
                            break;
                        case MenuManager.Section.Contact:
                            var contact = await contactService.Create(0);
                            if (contact != null) await OpenObject<Contact>(contact);
                            break;
                        case MenuManager.Section.Contract:
                            var contract = await contractService.Create();
                            if (contract != null) await OpenObject<Contract>(contract);
                            break;
                        case MenuManager.Section.Customer:
                            var cmp = await companyService.Create();
                            if (cmp != null) await OpenObject<Company>(cmp);
                            break;
                        case MenuManager.Section.Fulfillment:
                            // A general fulfillment is created through CreateInvoice with a
                            // company link and zero ids, then opened as a BaseFill.
                            var invoice = await fillService.CreateInvoice(FillLink.Company, 0, 0);
                            if (invoice != null) await OpenObject<BaseFill>(invoice);
                            break;
                        case MenuManager.Section.InternalFill:
                            // An internal fulfillment uses CreateInternal with one more zero
                            // argument than CreateInvoice, and is also opened as a BaseFill.
                            var ifill = await fillService.CreateInternal(FillLink.Company, 0, 0, 0);
                            if (ifill != null) await OpenObject<BaseFill>(ifill);
                            break;
                        case MenuManager.Section.Noticeboard:
                            var wall = await wallService.Create();
                            if (wall != null) await OpenObject<Wall>(wall);
                            break;
                        case MenuManager.Section.Request:
                            // The request is created with three zero arguments and a null last
                            // argument, then opened in its cached modal form.
                            var request = await requestService.Create(0, 0, 0, null);
                            if (request != null) await OpenObject<Request>(request);
                            break;
                        case MenuManager.Section.Task:
                            // The task is created with TaskLink.Undefined and a zero id, so it
                            // starts without a link to another object.
                            var task = await taskService.Create(TaskLink.Undefined, 0);
                            if (task != null) await OpenObject<Prilatix.Task>(task);
                            break;
                        case MenuManager.Section.WorkOrder:
                            var workorder = await workOrderService.Create(0);
                            if (workorder != null) await OpenObject<WorkOrder>(workorder);
                            break;
                        case MenuManager.Section.ReqCatalog:
                            // The catalog entry opens the catalog window directly instead of
                            // creating a record.
                            var catalogForm = new RequestCatalogForm();
                            catalogForm.Show();
                            break;
                        default:
                            MessageBox.Show("Not implemented yet", MessageBoxType.Information);
                            break;
                    }
                });
                item.Text = title;
                // The menu item ID is the enum name, for example "Request" for
                // MenuManager.Section.Request.
                item.ID = section.ToString();
                // The icon name gets an "s16." prefix, so "menu_request1" is looked up as
                // "s16.menu_request1".
                item.Image = ResourcesManager.GetImage("s16." + icon);

                return item;
            }

            return null;
        }

        /// <summary>
        /// Add a discussion to a request
        /// </summary>
        public async Task<SendDiscussionView> AddDiscussion(Request request, DiscussionType discType)
        {
            // Both type and status come from discType. A Note gives type "I" and status "2", and
            // every other type gives "T" and "1". The new discussion is tied to the request both
            // by id_req and by the Request reference, is credited to the configured user, and is
            // marked New for sync.
            var discussion = new Discussion
            {
                type = discType == DiscussionType.Note ? "I" : "T",
                insertedby = PrilatixApp.Config.User.id,
                insert_date = DateTime.Now,
                id_req = request.id,
                Request = request,
                mobile_sync = ObjectStatus.New,
                status = discType == DiscussionType.Note ? "2" : "1",
            };

            // The cached Discussion form is reused. Its detail view is hidden before OpenPage, so
            // it stays hidden while the discussion loads and the tab is filled.
            var cachedForm = DetailTabFormCache.GetForm<Discussion>() as DetailTabForm<Discussion>;
            cachedForm.DetailView.Visible = false;
            await cachedForm.OpenPage(discussion);
            // The as-cast yields null when the form's detail view is not a DiscussionDetailView.
            // That leads to the else branch below.
            var detailView = cachedForm.DetailView as DiscussionDetailView;

            if (detailView != null)
            {
                // The tab is filled with the request and the discussion type. Only after that is
                // the view shown again.
                detailView.DiscussionTab.Add(request, discType);
                cachedForm.DetailView.Visible = true;

                // The caller receives the tab's SendDiscussionView, so it can work with the
                // discussion being written.
                return detailView.DiscussionTab.SendDiscussionView;
            }
            else
            {
                // The view is made visible again here too, so a failed cast does not leave the
                // form hidden. The caller then gets null.
                cachedForm.DetailView.Visible = true;
            }

            return null;
        }
    }
}
