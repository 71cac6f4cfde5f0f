/*
 * Decides which navigation entries the current user sees in the main menu and in the tab strips of
 * task, fill, internal fill, work order, contract, request and configuration item records. Each
 * list property builds a new list on every read from Acl.Access rights and flags in
 * PrilatixApp.Config, so the result follows the current configuration and keeps no state between
 * reads. Each entry is a MenuSection holding an integer id cast from one of the nested enums, a
 * title, image names and, for some entries, a GetCount delegate that the caller runs on the shown
 * record to get a badge number. DefaultSection reads a stored preference and falls back to
 * Activity when the stored section is unknown or not allowed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Eto.Forms;

namespace Prilatix
{
    /// <summary>
    /// Has no fields: every member is an enum, a nested type or a getter that computes its value
    /// again on each access.
    /// </summary>
    public static class MenuManager
    {
        /// <summary>
        /// Members have implicit values from 0 in declaration order, so Request is 0, Task is 1 and
        /// Offer is 23. DefaultSection stores these numbers as text in preferences, so inserting or
        /// reordering members changes which section an already saved preference points to.
        /// </summary>
        public enum Section
        {
            Request,
            Task,
            Customer,
            Contact,
            Contract,
            Stopwatch,
            Calendar,
            Notification,
            Fulfillment,
            Activity,
            AddNewItem,
            Refresh,
            WorkOrder,
            MsgProccesing,
            Noticeboard,
            Announcements,
            ReqCatalog,
            CmdbCi,
            Log,
            Discussion,
            InternalFill,
            Approvals,
            VeltanorWarehouse,
            Offer
        }       

        /// <summary>
        /// Sub-tab ids for a contract record. MenuSection keeps only the integer, and History is 0
        /// here as in RequestSection, TaskSection and WorkOrderSection. The enum an id belongs to
        /// is therefore known only from the list the entry came from.
        /// </summary>
        public enum ContractSection
        {
            History,
            Calendar,
            Request,
            Tasks,
            Devices,
            Fill
        }

        /// <summary>
        /// Sub-tab ids for a request record. RequestSections adds the entries in its own order, not
        /// in this declaration order.
        /// </summary>
        public enum RequestSection
        {
            History,
            Calendar,
            Fulfillments,
            Tasks,
            Devices,
            WorkOrder,
            Attachment,
            ServiceSheet
        }

        /// <summary>
        /// Sub-tab ids for a task record. TaskSections lists Fill first and History last, whatever
        /// the numeric values are.
        /// </summary>
        public enum TaskSection
        {
            History,
            Fill,
            ServiceReportInvoice,
            ServiceReportInternal
        }

        public enum WorkOrderSection
        {
            History,
            WorkOrders,
            Devices,
            Fill
        }

        /// <summary>
        /// Sub-tab ids shared by FillSections, InternalFillSections and CiSections. CiSections uses
        /// Devices, value 0, for its only tab.
        /// </summary>
        public enum FillSection
        {
            Devices,
            Warehouse,
            Sign
        }

        /// <summary>
        /// Its only member has value 0, the same number as the FillSection.Devices id that
        /// CiSections passes.
        /// </summary>
        public enum CiSection
        {
            ReqRelations
        }

        /// <summary>
        /// The stored text is turned into a number and matched against a subset of Section values.
        /// Each case returns its section only when the same rights and flags that Sections tests
        /// are met. Otherwise control leaves the switch and Activity is returned. For example, a
        /// stored "4" (Contract) needs deal read rights and contract settings with enabled true;
        /// with contract settings null the comparison is false and the result is Activity.
        /// </summary>
        public static Section DefaultSection
        {
            get
            {
                try
                {
                    string setting = Preferences.GetString("prilatix", "default_section");
                    if (string.IsNullOrEmpty(setting))
                    {
                        // Section.Request is 0, so "0" is written. Saving it means later reads
                        // find this default and skip this branch.
                        setting = ((int)Section.Request).ToString();
                        Preferences.SetString("prilatix", "default_section", setting);
                    }
                    // A non-numeric stored value makes Convert.ToInt32 throw a FormatException,
                    // and a number outside the int range throws an OverflowException. Both reach
                    // the catch below, which returns Activity without changing the stored text.
                    switch (Convert.ToInt32(setting))
                    {
                        // Activity, Notification and Stopwatch are returned without any check.
                        // Discussion and CmdbCi use the same permission checks as Sections.
                        case (int)Section.Activity: return Section.Activity;

                        case (int)Section.Calendar:
                            if (Acl.Access(Acl.Modules.calendar, Acl.Action.Read)) { return Section.Calendar; }
                            break;

                        case (int)Section.Contact:
                            if (Acl.Access(Acl.Modules.directory_contact, Acl.Action.Read))
                            {
                                // Contact is refused when the connector settings have doas set.
                                // Null connector settings count as allowed.
                                if (PrilatixApp.Config.Connectors == null || !PrilatixApp.Config.Connectors.doas)
                                {
                                    return Section.Contact;
                                }
                            }
                            break;

                        case (int)Section.Contract:
                            // The null-conditional comparison makes missing contract settings
                            // count as disabled. The fill, request, task and workorder settings in
                            // the other cases are dereferenced directly, so a null there throws
                            // and ends in the catch with Activity.
                            if (Acl.Access(Acl.Modules.deal, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.contract?.enabled == true) { return Section.Contract; }
                            break;

                        case (int)Section.Customer:
                            if (Acl.Access(Acl.Modules.directory_customer, Acl.Action.Read)) { return Section.Customer; }
                            break;

                        case (int)Section.Fulfillment:
                            if (Acl.Access(Acl.Modules.fulfillment, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.fill.enabled) { return Section.Fulfillment; }
                            break;

                        case (int)Section.Notification: return Section.Notification;

                        case (int)Section.Request:
                            if (Acl.Access(Acl.Modules.request, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.request.enabled) { return Section.Request; }
                            break;

                        case (int)Section.Stopwatch: return Section.Stopwatch;

                        case (int)Section.Task:
                            if (Acl.Access(Acl.Modules.task, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.task.enabled) { return Section.Task; }
                            break;

                        case (int)Section.WorkOrder:
                            if (Acl.Access(Acl.Modules.request_workorder, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.workorder.enabled) { return Section.WorkOrder; }
                            break;
                        
                            case (int)Section.Discussion:
                            if (Acl.Access(Acl.Modules.request, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.request.enabled && Acl.Access(Acl.Modules.request_tab_discussion, Acl.Action.Read)) { return Section.Discussion; }
                            break;
                           
                        case (int)Section.CmdbCi:
                            if (Acl.Access(Acl.Modules.cmdb_ci, Acl.Action.Read)) { return Section.CmdbCi; }
                            break;
                    }
                    // Reached when a check fails or the number has no case, for example a stored
                    // Noticeboard, Approvals or Offer value. The preference is not overwritten, so
                    // the same saved section is returned once the rights or flags allow it.
                    return Section.Activity;
                }
                catch (Exception ex)
                {
                    // Logs under a label built from the declaring type and the current method
                    // name, then falls back to Activity so that an error never stops the caller
                    // from getting a section.
                    PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                    return Section.Activity;
                }
            }
        }

        /// <summary>
        /// Returns at most one entry, or an empty list when the connection tab right is missing.
        /// The entry has no GetCount, so that delegate is null for callers.
        /// </summary>
        public static List<MenuSection> CiSections
        {
            get
            {
                List<MenuSection> secs = new List<MenuSection>();

                if (Acl.Access(Acl.Modules.cmdb_ci_record_tab_connection, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(FillSection.Devices, Language.Translate("req_linkls")) { ImageResource = "main_menu/ic_main_devices.png" });
                }
                return secs;
            }
        }

        /// <summary>
        /// Entries are added in this order: Fill, billing report, internal report and History.
        /// History is added without any check, so the list always has at least one entry.
        /// </summary>
        public static List<MenuSection> TaskSections
        {
            get
            {
                List<MenuSection> secs = new List<MenuSection>();

                if (PrilatixApp.Config.GlobalSettings.fill.enabled)
                {
                    // Counts the list BaseFill.GetTaskFills returns for the record id. Any
                    // exception inside, including a null record, gives 0, so a failing count
                    // cannot break the tab strip.
                    secs.Add(new MenuSection(TaskSection.Fill, Language.Translate("req_fulfillments_section")) { GetCount = new Func<IDatabaseObject, int>(obj => { try { return BaseFill.GetTaskFills(obj.id).Count; } catch { return 0; } }), ImageResource = "main_menu/ic_main_ff.png" });
                }

                // The setting chain extsys.connectors.servicereport may be incomplete. Any
                // exception while reading it is swallowed and leaves the flag false, so a missing
                // extsys object simply hides the billing tab.
                bool servicereport = false;
                try
                {
                    servicereport = PrilatixApp.Config.GlobalSettings.extsys.connectors.servicereport.enabled && PrilatixApp.Config.GlobalSettings.extsys.connectors.servicereport.fulfillment_billing;
                }
                catch { }
                if (servicereport && Acl.Access(Acl.Modules.task_servicereportBilling, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(TaskSection.ServiceReportInvoice, Language.Translate("service_report_billing")) { ImageResource = "main_menu/main_service_report.png" });
                }

                // Reset before the second probe. If the internal-report read throws, a true left
                // over from the billing check would otherwise show the internal tab.
                servicereport = false;
                try
                {
                    servicereport = PrilatixApp.Config.GlobalSettings.extsys.connectors.servicereport.enabled && PrilatixApp.Config.GlobalSettings.extsys.connectors.servicereport.fulfillment_internal;
                }
                catch { }
                if (servicereport && Acl.Access(Acl.Modules.task_servicereportInternal, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(TaskSection.ServiceReportInternal, Language.Translate("service_report_internal")) { ImageResource = "main_menu/main_service_report.png" });
                }

                // History is always added and always last.
                secs.Add(new MenuSection(TaskSection.History, Language.Translate("req_history_section")) { ImageResource = "main_menu/ic_main_history.png" });
                return secs;
            }
        }

        /// <summary>
        /// Devices uses the configured CiList_title instead of a translation key. Warehouse needs
        /// non-null fill and warehouse settings, usedMaterialDocs, warehouse enabled and document
        /// read rights. Sign is always added last, so the list is never empty.
        /// </summary>
        public static List<MenuSection> FillSections
        {
            get
            {
                List<MenuSection> secs = new List<MenuSection>();
                if (Acl.Access(Acl.Modules.cmdb_ci_record_tab_fill, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(FillSection.Devices, PrilatixApp.Config.CiList_title) { ImageResource = "main_menu/ic_main_devices.png" });
                }
                if (PrilatixApp.Config.GlobalSettings.fill != null && PrilatixApp.Config.GlobalSettings.fill.usedMaterialDocs && PrilatixApp.Config.GlobalSettings.warehouse != null && PrilatixApp.Config.GlobalSettings.warehouse.enabled && Acl.Access(Acl.Modules.warehouse_warehouseDocument_record, Acl.Action.Read))
                {
                    // The record is cast to Fill. Null, any other type, or an exception while
                    // reading MatDocuments gives 0.
                    secs.Add(new MenuSection(FillSection.Warehouse, Language.Translate("prilatix_warehouse_movements")) { GetCount = new Func<IDatabaseObject, int>(obj => { var Fill = obj as Fill; if (Fill != null) { try { return Fill.MatDocuments.Count; } catch { return 0; } } return 0; }), ImageResource = "main_menu/ic_main_stock.png" });
                }
                secs.Add(new MenuSection(FillSection.Sign, Language.Translate("prilatix_sign_fill")) { ImageResource = "main_menu/ic_main_sign.png" });
                return secs;
            }
        }

        /// <summary>
        /// Builds the same warehouse and sign tabs as FillSections, without a Devices tab. The
        /// count casts to InteralFill, so an ordinary Fill passed here counts 0.
        /// </summary>
        public static List<MenuSection> InternalFillSections
        {
            get
            {
                List<MenuSection> secs = new List<MenuSection>();
                if (PrilatixApp.Config.GlobalSettings.fill != null && PrilatixApp.Config.GlobalSettings.fill.usedMaterialDocs && PrilatixApp.Config.GlobalSettings.warehouse != null && PrilatixApp.Config.GlobalSettings.warehouse.enabled && Acl.Access(Acl.Modules.warehouse_warehouseDocument_record, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(FillSection.Warehouse, Language.Translate("prilatix_warehouse_movements")) { GetCount = new Func<IDatabaseObject, int>(obj => { var Fill = obj as InteralFill; if (Fill != null) { try { return Fill.MatDocuments.Count; } catch { return 0; } } return 0; }), ImageResource = "main_menu/ic_main_stock.png" });
                }
                secs.Add(new MenuSection(FillSection.Sign, Language.Translate("prilatix_sign_fill")) { ImageResource = "main_menu/ic_main_sign.png" });
                return secs;
            }
        }

        /// <summary>
        /// Each of the four tabs depends on its own work order tab right, and Devices also needs
        /// the request device setting to be non-null and enabled. The list can be empty when all
        /// four are refused.
        /// </summary>
        public static List<MenuSection> WorkOrderSections
        {
            get
            {
                List<MenuSection> secs = new List<MenuSection>();
                if (PrilatixApp.Config.GlobalSettings.request.device != null && PrilatixApp.Config.GlobalSettings.request.device.enabled && Acl.Access(Acl.Modules.request_workorder_record_tab_objects, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(WorkOrderSection.Devices, PrilatixApp.Config.CiList_title) { ImageResource = "main_menu/ic_main_devices.png" });
                }
                if (Acl.Access(Acl.Modules.request_workorder_record_tab_fill, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(WorkOrderSection.Fill, Language.Translate("req_fulfillments_section")) { GetCount = new Func<IDatabaseObject, int>(obj => { try { return BaseFill.GetWorkOrderFills(obj.id).Count; } catch { return 0; } }), ImageResource = "main_menu/ic_main_ff.png" });
                }
                if (Acl.Access(Acl.Modules.request_workorder_record_tab_relatedworkorders, Acl.Action.Read))
                {
                    // Counts the work orders that share the shown work order's request_id, so the
                    // shown order is included. A request with three work orders shows 3 on each of
                    // them. A non-WorkOrder record or a failed query gives 0.
                    secs.Add(new MenuSection(WorkOrderSection.WorkOrders, Language.Translate("wo_relative_wo")) { GetCount = new Func<IDatabaseObject, int>(obj => { var wo = obj as WorkOrder; if (wo != null) { try { return PrilatixRepository.Query<WorkOrder>("SELECT DISTINCT WorkOrder.id FROM WorkOrder WHERE WorkOrder.request_id = ?", new object[] { wo.request_id }).Count; } catch { return 0; } } return 0; }), ImageResource = "main_menu/ic_main_wo.png" });
                }
                if (Acl.Access(Acl.Modules.request_workorder_record_tab_history, Acl.Action.Read))
                {
                    // The entry is built from ContractSection.History, whose value 0 equals
                    // WorkOrderSection.History, so the stored id is the same.
                    secs.Add(new MenuSection(ContractSection.History, Language.Translate("req_history_section")) { ImageResource = "main_menu/ic_main_history.png" });
                }
                return secs;
            }
        }

        /// <summary>
        /// Every tab here is optional, so the list can be empty. Devices uses the null-conditional
        /// read of contract settings and needs cmdb read rights rather than a contract tab right.
        /// </summary>
        public static List<MenuSection> ContractSections
        {
            get
            {
                List<MenuSection> secs = new List<MenuSection>();
                if (PrilatixApp.Config.GlobalSettings.contract?.device != null && PrilatixApp.Config.GlobalSettings.contract.device.enabled && Acl.Access(Acl.Modules.cmdb, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(ContractSection.Devices, PrilatixApp.Config.CiList_title) { ImageResource = "main_menu/ic_main_devices.png" });
                }
                if (Acl.Access(Acl.Modules.deal_tab_fill, Acl.Action.Read))
                {
                    // Counts the list BaseFill.GetContractFillsWithChilds returns for the record
                    // id, or 0 on any exception.
                    secs.Add(new MenuSection(ContractSection.Fill, Language.Translate("req_fulfillments_section")) { GetCount = new Func<IDatabaseObject, int>(obj => { try { return BaseFill.GetContractFillsWithChilds(obj.id).Count; } catch { return 0; } }), ImageResource = "main_menu/ic_main_ff.png" });
                }
                if (Acl.Access(Acl.Modules.deal_tab_task, Acl.Action.Read))
                {
                    // Counts tasks whose contract_id equals the shown contract's id. A record that
                    // is not a Contract gives 0.
                    secs.Add(new MenuSection(ContractSection.Tasks, Language.Translate("prilatix_task_lbl")) { GetCount = new Func<IDatabaseObject, int>(obj => { var contract = obj as Contract; if (contract != null) { try { return PrilatixRepository.Query<Task>("SELECT DISTINCT Task.id FROM Task WHERE Task.contract_id = ?", new object[] { contract.id }).Count; } catch { return 0; } } return 0; }), ImageResource = "main_menu/ic_main_task.png" });
                }
                if (Acl.Access(Acl.Modules.deal_tab_request, Acl.Action.Read))
                {
                    // Counts rows of requests whose id_rc equals the contract id. Only the number
                    // of rows returned is used, and a non-Contract record or a failed query gives
                    // 0.
                    secs.Add(new MenuSection(ContractSection.Request, Language.Translate("prilatix_request_lbl")) { GetCount = new Func<IDatabaseObject, int>(obj => { var contract = obj as Contract; if (contract != null) { try { return PrilatixRepository.Query<Task>("SELECT DISTINCT Request.id FROM Request WHERE Request.id_rc = ?", new object[] { contract.id }).Count; } catch { return 0; } } return 0; }), ImageResource = "main_menu/ic_main_request.png" });
                }
                if (Acl.Access(Acl.Modules.deal_tab_history, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(ContractSection.History, Language.Translate("req_history_section")) { ImageResource = "main_menu/ic_main_history.png" });
                }
                if (Acl.Access(Acl.Modules.calendar, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(ContractSection.Calendar, Language.Translate("req_calendar_section")) { ImageResource = "main_menu/ic_main_calendar.png" });
                }
                return secs;
            }
        }

        /// <summary>
        /// Attachment and History are added without checks, so the list always has at least two
        /// entries. Calendar and ServiceSheet come after them when allowed.
        /// </summary>
        public static List<MenuSection> RequestSections
        {
            get
            {
                List<MenuSection> secs = new List<MenuSection>();
                if (PrilatixApp.Config.GlobalSettings.request.device != null && PrilatixApp.Config.GlobalSettings.request.device.enabled && Acl.Access(Acl.Modules.cmdb, Acl.Action.Read))
                {
                    // The badge is the sum of linked devices and supplies, so 2 devices and 1
                    // supply show 3. If either collection throws on Count, the whole badge is 0.
                    secs.Add(new MenuSection(RequestSection.Devices, PrilatixApp.Config.CiList_title) { GetCount = new Func<IDatabaseObject, int>(obj => { var req = obj as Request; if (req != null) { try { return req.devices_id.Count + req.supplies_id.Count; } catch { return 0; } } return 0; }), ImageResource = "main_menu/ic_main_devices.png" });
                }
                if (Acl.Access(Acl.Modules.task, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.task.enabled)
                {
                    secs.Add(new MenuSection(RequestSection.Tasks, Language.Translate("prilatix_task_lbl")) { GetCount = new Func<IDatabaseObject, int>(obj => { var req = obj as Request; if (req != null) { try { return PrilatixRepository.Query<Task>("SELECT DISTINCT Task.id FROM Task WHERE Task.request_id = ?", new object[] { req.id }).Count; } catch { return 0; } } return 0; }), ImageResource = "main_menu/ic_main_task.png" });
                }
                if (Acl.Access(Acl.Modules.request_workorder, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.workorder.enabled)
                {
                    // The record is cast to Request despite the local name, and the count is the
                    // work orders whose request_id equals that request's id.
                    secs.Add(new MenuSection(RequestSection.WorkOrder, Language.Translate("prilatix_work_orders_lbl")) { GetCount = new Func<IDatabaseObject, int>(obj => { var wo = obj as Request; if (wo != null) { try { return PrilatixRepository.Query<WorkOrder>("SELECT DISTINCT WorkOrder.id FROM WorkOrder WHERE WorkOrder.request_id = ?", new object[] { wo.id }).Count; } catch { return 0; } } return 0; }), ImageResource = "main_menu/ic_main_wo.png" });
                }
                if (Acl.Access(Acl.Modules.fulfillment, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.fill.enabled)
                {
                    secs.Add(new MenuSection(RequestSection.Fulfillments, Language.Translate("req_fulfillments_section")) { GetCount = new Func<IDatabaseObject, int>(obj => { try { return BaseFill.GetRequestFillsWithChilds(obj.id).Count; } catch { return 0; } }), ImageResource = "main_menu/ic_main_ff.png" });
                }
                // Adds the request's own files and the files of every discussion
                // DiscussionManager.Get returns for the request id. The two try blocks are
                // separate, so one failing does not drop the other's part. For example, 2 request
                // files plus discussions with 1 and 3 files give 6. If the loop throws partway
                // through, the files counted before the throw are kept.
                secs.Add(new MenuSection(RequestSection.Attachment, Language.Translate("prilatix_req_all_attachments")) { GetCount = new Func<IDatabaseObject, int>(obj => { int res = 0; var req = obj as Request; if (req != null) { try { res += req.files.Count; } catch { } try { foreach (Discussion d in DiscussionManager.Get((int)req.id)) { res += d.files.Count; } } catch { } } return res; }), ImageResource = "main_menu/ic_main_files.png" });
                secs.Add(new MenuSection(RequestSection.History, Language.Translate("req_history_section")) { ImageResource = "main_menu/ic_main_history.png" });
                if (Acl.Access(Acl.Modules.calendar, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(RequestSection.Calendar, Language.Translate("req_calendar_section")) { ImageResource = "main_menu/ic_main_calendar.png" });
                }
                // Reads the service sheet connector flag the same way the task report flags are
                // read: any exception in the chain leaves it false and the tab hidden.
                bool hasServiceSheetConnector = false;
                try
                {
                    hasServiceSheetConnector = PrilatixApp.Config.GlobalSettings.extsys.connectors.service_sheets.enabled;
                }
                catch { }
                if (hasServiceSheetConnector)
                {
                    secs.Add(new MenuSection(RequestSection.ServiceSheet, Language.Translate("generate_service_sheet")) { ImageResource = "main_menu/ic_main_request.png" });
                }
                return secs;
            }
        }        

        /// <summary>
        /// A menu or tab entry. Id and Title are set only through the constructors. Image names and
        /// GetCount are set with object initializers. Sub-tab entries use main_menu image paths,
        /// while main menu entries use resource names plus two toolbar image names.
        /// </summary>
        public class MenuSection
        {
            /// <summary>
            /// Each overload below casts its enum to int and stores it, so entries from different
            /// enums with equal values carry the same Id. CiSection has no overload of its own, so
            /// its values need this int form.
            /// </summary>
            public MenuSection(int id, string title)
            {
                Id = id;
                Title = title;
            }
            public MenuSection(Section id, string title)
            {
                Id = (int)id;
                Title = title;
            }
            public MenuSection(TaskSection id, string title)
            {
                Id = (int)id;
                Title = title;
            }
            public MenuSection(RequestSection id, string title)
            {
                Id = (int)id;
                Title = title;
            }
            public MenuSection(ContractSection id, string title)
            {
                Id = (int)id;
                Title = title;
            }
            public MenuSection(WorkOrderSection id, string title)
            {
                Id = (int)id;
                Title = title;
            }
            public MenuSection(FillSection id, string title)
            {
                Id = (int)id;
                Title = title;
            }
            public int Id { get; private set; }
            public string Title { get; private set; }
            public string ImageResource { get; set; }
            public string ToolbarImage1 { get; set; }
            public string ToolbarImage2 { get; set; }
            /// <summary>
            /// Null unless an initializer sets it, so callers must check before invoking. Every
            /// delegate set in this class returns 0 instead of throwing when the record has the
            /// wrong type or a read fails.
            /// </summary>
            public Func<IDatabaseObject, int> GetCount { get; set; }
        }

        /// <summary>
        /// The order of the Add calls is the display order. The list is empty when every right and
        /// flag is refused. Activity, Stopwatch and Notification, which DefaultSection can return,
        /// are never added here.
        /// </summary>
        public static List<MenuSection> Sections
        {
            get
            {
                List<MenuSection> secs = new List<MenuSection>();
                // The Noticeboard entry is controlled by the wall module right and the wall
                // setting.
                if (Acl.Access(Acl.Modules.wall, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.wall.enabled)
                {
                    secs.Add(new MenuSection(Section.Noticeboard, Language.Translate("prilatix_section_noticeboard")) { ImageResource = "RenlaVio.Resources.fa.small22.paper-plane.png", ToolbarImage1 = "menu_dashboard1", ToolbarImage2 = "menu_dashboard2" });
                }
                if (Acl.Access(Acl.Modules.announcement, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.announcement.enabled)
                {
                    secs.Add(new MenuSection(Section.Announcements, Language.Translate("prilatix_section_announcements")) { ImageResource = "RenlaVio.Resources.fa.small22.bullhorn.png", ToolbarImage1 = "menu_anoucement1", ToolbarImage2 = "menu_anoucement2" });
                }
                if (Acl.Access(Acl.Modules.directory_customer, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(Section.Customer, Language.Translate("companies")) { ImageResource = "RenlaVio.Resources.fa.small22.user-o.png", ToolbarImage1 = "menu_company1", ToolbarImage2 = "menu_company2" });
                }
                if (Acl.Access(Acl.Modules.directory_contact, Acl.Action.Read))
                {
                    // Hidden when connector settings have doas set. Null connector settings allow
                    // it, matching the Contact case in DefaultSection.
                    if (PrilatixApp.Config.Connectors == null || !PrilatixApp.Config.Connectors.doas)
                    {
                        secs.Add(new MenuSection(Section.Contact, Language.Translate("prilatix_contact_lbl")) { ImageResource = "RenlaVio.Resources.fa.small22.phone.png", ToolbarImage1 = "menu_contact1", ToolbarImage2 = "menu_contact2" });
                    }
                }
                if (Acl.Access(Acl.Modules.deal, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.contract?.enabled == true)
                {
                    secs.Add(new MenuSection(Section.Contract, Language.Translate("prilatix_deals_lbl")) { ImageResource = "RenlaVio.Resources.fa.small22.suitcase.png", ToolbarImage1 = "menu_contract1", ToolbarImage2 = "menu_contract2" });
                }
                if (Acl.Access(Acl.Modules.request, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.request.enabled)
                {
                    secs.Add(new MenuSection(Section.Request, Language.Translate("prilatix_request_lbl")) { ImageResource = "RenlaVio.Resources.fa.small22.check-circle-o.png", ToolbarImage1 = "menu_request1", ToolbarImage2 = "menu_request2" });
                }
                if (Acl.Access(Acl.Modules.request_workorder, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.workorder.enabled)
                {
                    secs.Add(new MenuSection(Section.WorkOrder, Language.Translate("prilatix_work_orders_lbl")) { ImageResource = "RenlaVio.Resources.fa.small22.superpowers.png", ToolbarImage1 = "menu_work1", ToolbarImage2 = "menu_work2" });
                }
                // Discussion needs request read rights, the request setting enabled and the
                // discussion tab right. DefaultSection uses the same three tests.
                if (Acl.Access(Acl.Modules.request, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.request.enabled && Acl.Access(Acl.Modules.request_tab_discussion, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(Section.Discussion, Language.Translate("req_discussion_section")) { ImageResource = "RenlaVio.Resources.fa.small22.envelope.png", ToolbarImage1 = "menu_discussion1", ToolbarImage2 = "menu_discussion2" });
                }
                if (Acl.Access(Acl.Modules.fulfillment, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.fill.enabled)
                {
                    secs.Add(new MenuSection(Section.Fulfillment, Language.Translate("req_fulfillments_section")) { ImageResource = "RenlaVio.Resources.fa.small22.cube.png", ToolbarImage1 = "menu_fulfilment1", ToolbarImage2 = "menu_fulfilment2" });
                }
                if (Acl.Access(Acl.Modules.task, Acl.Action.Read) && PrilatixApp.Config.GlobalSettings.task.enabled)
                {
                    secs.Add(new MenuSection(Section.Task, Language.Translate("prilatix_task_lbl")) { ImageResource = "RenlaVio.Resources.fa.small22.tasks.png", ToolbarImage1 = "menu_task1", ToolbarImage2 = "menu_task2" });
                }
                if (Acl.Access(Acl.Modules.messageprocessing, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(Section.MsgProccesing, Language.Translate("prilatix_section_msg_processing")) { ImageResource = "RenlaVio.Resources.fa.small22.envelope.png", ToolbarImage1 = "menu_mess1", ToolbarImage2 = "menu_mess2" });
                }
                if (Acl.Access(Acl.Modules.cmdb_ci, Acl.Action.Read))
                {
                    // The title comes from the configured CiList_title rather than a translation
                    // key, as in the Devices tabs.
                    secs.Add(new MenuSection(Section.CmdbCi, PrilatixApp.Config.CiList_title) { ImageResource = "RenlaVio.Resources.fa.small22.folder-open.png", ToolbarImage1 = "menu_cmdb1", ToolbarImage2 = "menu_cmdb2" });
                }
                if (Acl.Access(Acl.Modules.approval, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(Section.Approvals, Language.Translate("approvals")) { ImageResource = "RenlaVio.Resources.fa.small22.compress.png", ToolbarImage1 = "menu_approvement1", ToolbarImage2 = "menu_approvement2" });
                }
                if (Acl.Access(Acl.Modules.calendar, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(Section.Calendar, Language.Translate("prilatix_calendar_lbl")) { ImageResource = "RenlaVio.Resources.fa.small22.calendar.png", ToolbarImage1 = "menu_calendar1", ToolbarImage2 = "menu_calendar2" });
                }
                // Controlled only by the VeltanorWarehouse configuration flag, with no Acl check.
                // The title is a literal that does not go through Language.Translate, and no
                // ImageResource is set.
                if (PrilatixApp.Config.VeltanorWarehouse)
                {
                    secs.Add(new MenuSection(Section.VeltanorWarehouse, "Skl. doklady k zásielkám") { ToolbarImage1 = "menu_warehouse1", ToolbarImage2 = "menu_warehouse2" });
                }

                // Both GlobalSettings and its offer part are null-checked before enabled is read,
                // so missing offer settings hide the entry. No ImageResource is set, only toolbar
                // images.
                if (PrilatixApp.Config.GlobalSettings?.offer != null && PrilatixApp.Config.GlobalSettings.offer.enabled && Acl.Access(Acl.Modules.offer, Acl.Action.Read))
                {
                    secs.Add(new MenuSection(Section.Offer, Language.Translate("req_proposal_section")) { ToolbarImage1 = "menu_offer1", ToolbarImage2 = "menu_offer2" });
                }

                return secs;
            }
        }
    }
}
