/*
 * Decides whether the current user may read, edit, create or delete in a module of the
 * application. The permission entries it reads come from PrilatixApp.Config.Acl. Each entry pairs
 * a slash-separated path with an integer holding two bits per action, and an action is granted
 * only when its pair is exactly 01. Module checks turn an enum member into its path through a
 * static table, take the first entry whose key matches without regard to case, and decode that
 * entry's bits. An administrator on the configured user passes every check unless overrideAdmin is
 * set. ObjectOpenDenied combines these checks to decide whether a record may be opened, adding a
 * create check for new records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Prilatix
{
    /// <summary>
    /// Instances are plain data entries. All decision logic is in static methods, which read the
    /// entries in PrilatixApp.Config.Acl and the configured user instead of taking that state as
    /// arguments, so their results follow whatever configuration is currently loaded.
    /// </summary>
    public class Acl {
        /// <summary>
        /// Path such as "request/tab/history". Access(Modules, ...) compares it with the table's
        /// path for a module after lowercasing both, so "Request/Tab/History" matches as well. An
        /// entry whose key matches no path in the table is never consulted by these methods.
        /// </summary>
        public string key { get; set;}
        /// <summary>
        /// Packed rights, two bits per action: bits 0–1 read, 2–3 edit, 4–5 create, 6–7 delete. An
        /// action is granted only when its pair is 01, and 00, 10 and 11 all deny. For example, 85
        /// (binary 01010101) grants all four actions. 23 (binary 00010111) grants edit and create,
        /// but not read, whose pair is 11, and not delete, whose pair is 00. Bits above bit 7 are
        /// masked off by every check.
        /// </summary>
        public int value { get; set;}

        /// <summary>
        /// Maps the integer value of each Modules member to the path stored as an entry key. A
        /// collection initializer builds it, so listing the same member twice makes Dictionary.Add
        /// throw during static initialization and leaves the Acl type unusable. A member with no
        /// row here is denied to non-administrators by Access(Modules, ...). The paths do not
        /// follow the member names by a fixed rule: some use hyphens, some underscores, some camel
        /// case. Each member's string must therefore be read from its own row.
        /// </summary>
        [JsonIgnore]
        static Dictionary<int, string> modules = new Dictionary<int, string>() {
            {(int)Modules.directory,"directory"},
            {(int)Modules.directory_customer,"directory/customer"},
            {(int)Modules.directory_customer_fields,"directory/customer/fields"},
            {(int)Modules.directory_customer_fields_type,"directory/customer/fields/type"},
            {(int)Modules.directory_customer_fields_category,"directory/customer/fields/category"},
            {(int)Modules.directory_customer_fields_categorization,"directory/customer/fields/categorization"},
            {(int)Modules.directory_customer_fields_bankAccount,"directory/customer/fields/bank-account"},
            {(int)Modules.directory_customer_fields_customproperties,"directory/customer/fields/customproperties"},
            {(int)Modules.directory_customer_tab,"directory/customer/tab"},
            {(int)Modules.directory_customer_tab_prilatixSettings,"directory/customer/tab/prilatix-settings"},
            {(int)Modules.directory_customer_tab_sla,"directory/customer/tab/sla"},
            {(int)Modules.directory_customer_record,"directory/customer/record"},
            {(int)Modules.directory_customer_export,"directory/customer/export"},
            {(int)Modules.directory_customer_import,"directory/customer/import"},
            {(int)Modules.directory_contact,"directory/contact"},
            {(int)Modules.directory_contact_fields,"directory/contact/fields"},
            {(int)Modules.directory_contact_fields_customproperties,"directory/contact/fields/customproperties"},
            {(int)Modules.directory_contact_record,"directory/contact/record"},
            {(int)Modules.directory_contact_export,"directory/contact/export"},
            {(int)Modules.directory_contact_import,"directory/contact/import"},
            {(int)Modules.scoreboard,"scoreboard"},
            {(int)Modules.scoreboard_request,"scoreboard/request"},
            {(int)Modules.scoreboard_workorder,"scoreboard/workorder"},
            {(int)Modules.wall,"wall"},
            {(int)Modules.project,"project"},
            {(int)Modules.project_record,"project/record"},
            {(int)Modules.project_contract,"project/contract"},
            {(int)Modules.project_contract_record,"project/contract/record"},
            {(int)Modules.project_subcontract,"project/subcontract"},
            {(int)Modules.project_subcontract_record,"project/subcontract/record"},
            {(int)Modules.deal,"deal"},
            {(int)Modules.deal_record,"deal/record"},
            {(int)Modules.deal_fromOthers,"deal/from-others"},
            {(int)Modules.deal_customproperties,"deal/customproperties"},
            {(int)Modules.deal_tab,"deal/tab"},
            {(int)Modules.deal_tab_plan,"deal/tab/plan"},
            {(int)Modules.deal_tab_offer,"deal/tab/offer"},
            {(int)Modules.deal_tab_cost,"deal/tab/cost"},
            {(int)Modules.deal_tab_fill,"deal/tab/fill"},
            {(int)Modules.deal_tab_billing,"deal/tab/billing"},
            {(int)Modules.deal_tab_billingArchive,"deal/tab/billing-archive"},
            {(int)Modules.deal_tab_budget,"deal/tab/budget"},
            {(int)Modules.deal_tab_request,"deal/tab/request"},
            {(int)Modules.deal_tab_task,"deal/tab/task"},
            {(int)Modules.deal_tab_catarea,"deal/tab/catarea"},
            {(int)Modules.deal_tab_visibility,"deal/tab/visibility"},
            {(int)Modules.deal_tab_history,"deal/tab/history"},
            {(int)Modules.deal_export,"deal/export"},
            {(int)Modules.deal_billing,"deal/billing"},
            {(int)Modules.deal_protocol,"deal/protocol"},
            {(int)Modules.deal_payment,"deal/payment"},
            {(int)Modules.deal_payment_record,"deal/payment/record"},
            {(int)Modules.deal_payment_attachment,"deal/payment/attachment"},
            {(int)Modules.documents,"documents"},
            {(int)Modules.documents_invoice,"documents/invoice"},
            {(int)Modules.documents_register,"documents/register"},
            {(int)Modules.documents_order,"documents/order"},
            {(int)Modules.request,"request"},
            {(int)Modules.request_fields,"request/fields"},
            {(int)Modules.request_fields_customproperties,"request/fields/customproperties"},
            {(int)Modules.request_fields_branchId,"request/fields/branch_id"},
            {(int)Modules.request_fields_code,"request/fields/code"},
            {(int)Modules.request_fields_orgUnit,"request/fields/org_unit"},
            {(int)Modules.request_fields_catArea,"request/fields/cat_area"},
            {(int)Modules.request_fields_catTypeId,"request/fields/cat_type_id"},
            {(int)Modules.request_fields_contractId,"request/fields/contract_id"},
            {(int)Modules.request_fields_reactionDueDate,"request/fields/reaction_due_date"},
            {(int)Modules.request_fields_assignDueDate,"request/fields/assign_due_date"},
            {(int)Modules.request_fields_asDueDate,"request/fields/as_due_date"},
            {(int)Modules.request_fields_dueDate,"request/fields/due_date"},
            {(int)Modules.request_fields_desiredDate,"request/fields/desired_date"},
            {(int)Modules.request_fields_forCustomer,"request/fields/for_customer"},
            {(int)Modules.request_fields_idSolver,"request/fields/id_solver"},
            {(int)Modules.request_fields_solverGroupId,"request/fields/solver_group_id"},
            {(int)Modules.request_fields_otherSolvers,"request/fields/other_solvers"},
            {(int)Modules.request_fields_claimedSolvers,"request/fields/claimed_solvers"},
            {(int)Modules.request_fields_placeId,"request/fields/place_id"},
            {(int)Modules.request_fields_priority,"request/fields/priority"},
            {(int)Modules.request_fields_urgency,"request/fields/urgency"},
            {(int)Modules.request_fields_impact,"request/fields/impact"},
            {(int)Modules.request_fields_reactionMissedIdSolver,"request/fields/reaction_missed_id_solver"},
            {(int)Modules.request_fields_responsiblePerson,"request/fields/responsible_person"},
            {(int)Modules.request_fields_slaId,"request/fields/sla_id"},
            {(int)Modules.request_fields_tags,"request/fields/tags"},
            {(int)Modules.request_fields_solution,"request/fields/solution"},
            {(int)Modules.request_fields_solverNote,"request/fields/solver_note"},
            {(int)Modules.request_fields_attachmentInternal,"request/fields/attachment_internal"},
            {(int)Modules.request_fields_enteredBy,"request/fields/entered_by"},
            {(int)Modules.request_fields_applicant,"request/fields/applicant"},
            {(int)Modules.request_fields_rootCause,"request/fields/root_cause"},
            {(int)Modules.request_fields_invoiceDate,"request/fields/invoice_date"},
            {(int)Modules.request_fields_requestWeight,"request/fields/request_weight"},
            {(int)Modules.request_fields_supplier,"request/fields/supplier"},
            {(int)Modules.request_fields_workload,"request/fields/workload"},
            {(int)Modules.request_fields_category,"request/fields/category"},
            {(int)Modules.request_fields_attachment,"request/fields/attachment"},
            {(int)Modules.request_fromOthers,"request/from-others"},
            {(int)Modules.request_fromSubordinate,"request/from-subordinate"},
            {(int)Modules.request_fromOrgstruct,"request/from-orgStruct"},
            {(int)Modules.request_fromContract,"request/from-contract"},
            {(int)Modules.request_discussion,"request/discussion"},
            {(int)Modules.request_discussion_internal,"request/discussion/internal"},
            {(int)Modules.request_discussion_customer,"request/discussion/customer"},
            {(int)Modules.request_discussion_catalog,"request/discussion/catalog"},
            {(int)Modules.request_record,"request/record"},
            {(int)Modules.request_helpdesk,"request/helpdesk"},
            {(int)Modules.request_reqCatalog,"request/req-catalog"},
            {(int)Modules.request_internal,"request/internal"},
            {(int)Modules.request_tab,"request/tab"},
            {(int)Modules.request_tab_task,"request/tab/task"},
            {(int)Modules.request_tab_workorder,"request/tab/workorder"},
            {(int)Modules.request_tab_fill,"request/tab/fill"},
            {(int)Modules.request_tab_discussion,"request/tab/discussion"},
            {(int)Modules.request_tab_history,"request/tab/history"},
            {(int)Modules.request_tab_offer,"request/tab/offer"},
            {(int)Modules.request_tab_jira,"request/tab/jira"},
            {(int)Modules.request_tab_serviceMaintenance,"request/tab/service-maintenance"},
            {(int)Modules.request_tab_relations,"request/tab/relations"},
            {(int)Modules.request_tab_cmdb,"request/tab/cmdb"},
            {(int)Modules.request_tab_extMail,"request/tab/ext-mail"},
            {(int)Modules.request_fastsolverequest,"request/fastSolveRequest"},
            {(int)Modules.request_export,"request/export"},
            {(int)Modules.request_catalog,"request/catalog"},
            {(int)Modules.request_catalog_reportSettings,"request/catalog/report-settings"},
            {(int)Modules.request_workorder,"request/workorder"},
            {(int)Modules.request_workorder_record,"request/workorder/record"},
            {(int)Modules.request_workorder_record_tab,"request/workorder/record/tab"},
            {(int)Modules.request_workorder_record_tab_internalDiscussion,"request/workorder/record/tab/internal_discussion"},
            {(int)Modules.request_workorder_record_tab_fill,"request/workorder/record/tab/fill"},
            {(int)Modules.request_workorder_record_tab_objects,"request/workorder/record/tab/objects"},
            {(int)Modules.request_workorder_record_tab_relatedworkorders,"request/workorder/record/tab/relatedWorkOrders"},
            {(int)Modules.request_workorder_record_tab_history,"request/workorder/record/tab/history"},
            {(int)Modules.request_workorder_record_customproperties,"request/workorder/record/customproperties"},
            {(int)Modules.request_workorder_internalDiscussion,"request/workorder/internal_discussion"},
            {(int)Modules.request_workorder_export,"request/workorder/export"},
            {(int)Modules.request_workorder_fields,"request/workorder/fields"},
            {(int)Modules.request_workorder_fields_requestId,"request/workorder/fields/request_id"},
            {(int)Modules.request_workorder_fields_name,"request/workorder/fields/name"},
            {(int)Modules.request_workorder_fields_description,"request/workorder/fields/description"},
            {(int)Modules.request_workorder_fields_enteredBy,"request/workorder/fields/entered_by"},
            {(int)Modules.request_workorder_fields_applicant,"request/workorder/fields/applicant"},
            {(int)Modules.request_workorder_fields_solverId,"request/workorder/fields/solver_id"},
            {(int)Modules.request_workorder_fields_solverGroupId,"request/workorder/fields/solver_group_id"},
            {(int)Modules.request_workorder_fields_approvalRuleId,"request/workorder/fields/approval_rule_id"},
            {(int)Modules.request_workorder_fields_statusId,"request/workorder/fields/status_id"},
            {(int)Modules.request_workorder_fields_dates,"request/workorder/fields/dates"},
            {(int)Modules.request_workorder_fields_solverComment,"request/workorder/fields/solver_comment"},
            {(int)Modules.request_workorder_fields_attachment,"request/workorder/fields/attachment"},
            {(int)Modules.request_workorder_fields_supplier,"request/workorder/fields/supplier"},
            {(int)Modules.request_workorder_fields_workload,"request/workorder/fields/workload"},
            {(int)Modules.request_sla,"request/sla"},
            {(int)Modules.request_sla_record,"request/sla/record"},
            {(int)Modules.request_sla_slo,"request/sla/slo"},
            {(int)Modules.request_sla_slo_record,"request/sla/slo/record"},
            {(int)Modules.request_periodicalRequest,"request/periodical-request"},
            {(int)Modules.request_periodicalRequest_record,"request/periodical-request/record"},
            {(int)Modules.request_periodicalRequest_export,"request/periodical-request/export"},
            {(int)Modules.request_requestOperation,"request/request-operation"},
            {(int)Modules.request_requestOperation_reopenRequest,"request/request-operation/reopen-request"},
            {(int)Modules.request_requestOperation_closeRequest,"request/request-operation/close-request"},
            {(int)Modules.request_requestOperation_acceptCloseRequest,"request/request-operation/accept-close-request"},
            {(int)Modules.warehouse,"warehouse"},
            {(int)Modules.warehouse_warehouseDocument,"warehouse/warehouse-document"},
            {(int)Modules.warehouse_warehouseDocument_record,"warehouse/warehouse-document/record"},
            {(int)Modules.warehouse_warehouseCard,"warehouse/warehouse-card"},
            {(int)Modules.warehouse_warehouseCard_record,"warehouse/warehouse-card/record"},
            {(int)Modules.warehouse_warehouseCard_tab,"warehouse/warehouse-card/tab"},
            {(int)Modules.warehouse_warehouseCard_tab_category,"warehouse/warehouse-card/tab/category"},
            {(int)Modules.warehouse_microwarehouse,"warehouse/microwarehouse"},
            {(int)Modules.warehouse_microwarehouse_record,"warehouse/microwarehouse/record"},
            {(int)Modules.fulfillment,"fulfillment"},
            {(int)Modules.fulfillment_record,"fulfillment/record"},
            {(int)Modules.fulfillment_record_general,"fulfillment/record/general"},
            {(int)Modules.fulfillment_record_internal,"fulfillment/record/internal"},
            {(int)Modules.fulfillment_record_createInPast,"fulfillment/record/create_in_past"},
            {(int)Modules.fulfillment_fromOthers,"fulfillment/from-others"},
            {(int)Modules.fulfillment_fromSubordinate,"fulfillment/from-subordinate"},
            {(int)Modules.fulfillment_tab,"fulfillment/tab"},
            {(int)Modules.fulfillment_tab_history,"fulfillment/tab/history"},
            {(int)Modules.fulfillment_export,"fulfillment/export"},
            {(int)Modules.fulfillment_approval,"fulfillment/approval"},
            {(int)Modules.fulfillment_approval_edit,"fulfillment/approval/edit"},
            {(int)Modules.fulfillment_approval_export,"fulfillment/approval/export"},
            {(int)Modules.fulfillment_catalog,"fulfillment/catalog"},
            {(int)Modules.fulfillment_catalog_globalTemplates,"fulfillment/catalog/global-templates"},
            {(int)Modules.fulfillment_catalog_privateTemplates,"fulfillment/catalog/private-templates"},
            {(int)Modules.fulfillment_catalog_fromOthers,"fulfillment/catalog/from-others"},
            {(int)Modules.task,"task"},
            {(int)Modules.task_fields,"task/fields"},
            {(int)Modules.task_fields_placeId,"task/fields/place_id"},
            {(int)Modules.task_fields_workload,"task/fields/workload"},
            {(int)Modules.task_record,"task/record"},
            {(int)Modules.task_fromOthers,"task/from-others"},
            {(int)Modules.task_pastCreation,"task/past-creation"},
            {(int)Modules.task_export,"task/export"},
            {(int)Modules.task_servicereportBilling,"task/servicereport-billing"},
            {(int)Modules.task_servicereportInternal,"task/servicereport-internal"},
            {(int)Modules.task_fastsolvetask,"task/fastSolveTask"},
            {(int)Modules.messageprocessing,"messageprocessing"},
            {(int)Modules.messageprocessing_rule,"messageprocessing/rule"},
            {(int)Modules.calendar,"calendar"},
            {(int)Modules.calendar_tree,"calendar/tree"},
            {(int)Modules.calendar_tree_record,"calendar/tree/record"},
            {(int)Modules.offer,"offer"},
            {(int)Modules.offer_record,"offer/record"},
            {(int)Modules.offer_record_firstRow,"offer/record/first-row"},
            {(int)Modules.offer_record_secondRow,"offer/record/second-row"},
            {(int)Modules.offer_tab,"offer/tab"},
            {(int)Modules.offer_tab_settings,"offer/tab/settings"},
            {(int)Modules.offer_tab_discussion,"offer/tab/discussion"},
            {(int)Modules.offer_tab_history,"offer/tab/history"},
            {(int)Modules.offer_operations,"offer/operations"},
            {(int)Modules.offer_operations_verify,"offer/operations/verify"},
            {(int)Modules.offer_operations_approve,"offer/operations/approve"},
            {(int)Modules.offer_operations_execution,"offer/operations/execution"},
            {(int)Modules.offer_operations_export,"offer/operations/export"},
            {(int)Modules.offer_export,"offer/export"},
            {(int)Modules.agreement,"agreement"},
            {(int)Modules.agreement_record,"agreement/record"},
            {(int)Modules.agreement_customproperties,"agreement/customproperties"},
            {(int)Modules.agreement_serviceToCatalog,"agreement/service-to-catalog"},
            {(int)Modules.pricelist,"pricelist"},
            {(int)Modules.pricelist_catalog,"pricelist/catalog"},
            {(int)Modules.pricelist_catalog_record,"pricelist/catalog/record"},
            {(int)Modules.pricelist_catalog_discountSortable,"pricelist/catalog/discount-sortable"},
            {(int)Modules.pricelist_catalog_customproperties,"pricelist/catalog/customproperties"},
            {(int)Modules.pricelist_catalog_export,"pricelist/catalog/export"},
            {(int)Modules.pricelist_work,"pricelist/work"},
            {(int)Modules.pricelist_work_record,"pricelist/work/record"},
            {(int)Modules.pricelist_travel,"pricelist/travel"},
            {(int)Modules.pricelist_travel_record,"pricelist/travel/record"},
            {(int)Modules.cmdb,"cmdb"},
            {(int)Modules.cmdb_ci,"cmdb/ci"},
            {(int)Modules.cmdb_ci_record,"cmdb/ci/record"},
            {(int)Modules.cmdb_ci_record_fields,"cmdb/ci/record/fields"},
            {(int)Modules.cmdb_ci_record_fields_customproperties,"cmdb/ci/record/fields/customproperties"},
            {(int)Modules.cmdb_ci_record_tab,"cmdb/ci/record/tab"},
            {(int)Modules.cmdb_ci_record_tab_sla,"cmdb/ci/record/tab/sla"},
            {(int)Modules.cmdb_ci_record_tab_connection,"cmdb/ci/record/tab/connection"},
            {(int)Modules.cmdb_ci_record_tab_catarea,"cmdb/ci/record/tab/catarea"},
            {(int)Modules.cmdb_ci_record_tab_hierarchy,"cmdb/ci/record/tab/hierarchy"},
            {(int)Modules.cmdb_ci_record_tab_regularrequest,"cmdb/ci/record/tab/regularRequest"},
            {(int)Modules.cmdb_ci_record_tab_place,"cmdb/ci/record/tab/place"},
            {(int)Modules.cmdb_ci_record_tab_fill,"cmdb/ci/record/tab/fill"},
            {(int)Modules.cmdb_ci_record_tab_history,"cmdb/ci/record/tab/history"},
            {(int)Modules.cmdb_ci_record_tab_zone,"cmdb/ci/record/tab/zone"},
            {(int)Modules.cmdb_ci_fromOthers,"cmdb/ci/from-others"},
            {(int)Modules.cmdb_ci_fromSubordinate,"cmdb/ci/from-subordinate"},
            {(int)Modules.cmdb_ci_export,"cmdb/ci/export"},
            {(int)Modules.cmdb_ci_import,"cmdb/ci/import"},
            {(int)Modules.cmdb_ci_warranty,"cmdb/ci/warranty"},
            {(int)Modules.cmdb_maingroup,"cmdb/maingroup"},
            {(int)Modules.cmdb_maingroup_record,"cmdb/maingroup/record"},
            {(int)Modules.cmdb_maingroup_record_slug,"cmdb/maingroup/record/slug"},
            {(int)Modules.cmdb_autodiscovery,"cmdb/autodiscovery"},
            {(int)Modules.cmdb_type,"cmdb/type"},
            {(int)Modules.cmdb_type_record,"cmdb/type/record"},
            {(int)Modules.cmdb_type_record_slug,"cmdb/type/record/slug"},
            {(int)Modules.cmdb_type_record_customproperties,"cmdb/type/record/customproperties"},
            {(int)Modules.cmdb_basetables,"cmdb/basetables"},
            {(int)Modules.cmdb_basetables_baseproperty,"cmdb/basetables/baseproperty"},
            {(int)Modules.cmdb_basetables_baseproperty_record,"cmdb/basetables/baseproperty/record"},
            {(int)Modules.cmdb_basetables_baseproperty_record_slug,"cmdb/basetables/baseproperty/record/slug"},
            {(int)Modules.cmdb_basetables_property,"cmdb/basetables/property"},
            {(int)Modules.cmdb_basetables_property_record,"cmdb/basetables/property/record"},
            {(int)Modules.cmdb_basetables_property_record_slug,"cmdb/basetables/property/record/slug"},
            {(int)Modules.cmdb_basetables_customEnum,"cmdb/basetables/custom_enum"},
            {(int)Modules.cmdb_basetables_customEnum_record,"cmdb/basetables/custom_enum/record"},
            {(int)Modules.cmdb_basetables_propertyGroup,"cmdb/basetables/property-group"},
            {(int)Modules.cmdb_basetables_propertyGroup_record,"cmdb/basetables/property-group/record"},
            {(int)Modules.cmdb_serviceMaintenance,"cmdb/service-maintenance"},
            {(int)Modules.cmdb_serviceMaintenance_record,"cmdb/service-maintenance/record"},
            {(int)Modules.cmdb_serviceMaintenance_field,"cmdb/service-maintenance/field"},
            {(int)Modules.cmdb_serviceMaintenance_field_internalDescription,"cmdb/service-maintenance/field/internal-description"},
            {(int)Modules.cmdb_serviceOutage,"cmdb/service-outage"},
            {(int)Modules.cmdb_serviceOutage_export,"cmdb/service-outage/export"},
            {(int)Modules.reports,"reports"},
            {(int)Modules.reports_cmdbReport,"reports/cmdb-report"},
            {(int)Modules.reports_cmdbReport_ciModification,"reports/cmdb-report/ci-modification"},
            {(int)Modules.reports_cmdbReport_reportServiceAvailability,"reports/cmdb-report/report-service-availability"},
            {(int)Modules.reports_cmdbReport_reportServiceOutages,"reports/cmdb-report/report-service-outages"},
            {(int)Modules.reports_requestReport,"reports/request-report"},
            {(int)Modules.reports_requestReport_requestCatalogSettings,"reports/request-report/request-catalog-settings"},
            {(int)Modules.reports_requestReport_requestBasic,"reports/request-report/request-basic"},
            {(int)Modules.reports_requestReport_requestStatistics,"reports/request-report/request-statistics"},
            {(int)Modules.reports_requestReport_requestFillDuration,"reports/request-report/request-fill-duration"},
            {(int)Modules.reports_contractReport,"reports/contract-report"},
            {(int)Modules.reports_contractReport_contractBudget,"reports/contract-report/contract-budget"},
            {(int)Modules.reports_powerBi,"reports/power-bi"},
            {(int)Modules.reports_powerBi_requests,"reports/power-bi/requests"},
            {(int)Modules.reports_powerBi_fills,"reports/power-bi/fills"},
            {(int)Modules.reports_approvalReport,"reports/approval-report"},
            {(int)Modules.reports_approvalReport_approvalList,"reports/approval-report/approval-list"},
            {(int)Modules.reports_approvalReport_approvalCatalog,"reports/approval-report/approval-catalog"},
            {(int)Modules.reports_licenceReport,"reports/licence_report"},
            {(int)Modules.dms,"dms"},
            {(int)Modules.globalconfig,"globalconfig"},
            {(int)Modules.globalconfig_category,"globalconfig/category"},
            {(int)Modules.globalconfig_category_slug,"globalconfig/category/slug"},
            {(int)Modules.acl,"acl"},
            {(int)Modules.acl_group,"acl/group"},
            {(int)Modules.acl_group_record,"acl/group/record"},
            {(int)Modules.acl_group_tab,"acl/group/tab"},
            {(int)Modules.acl_group_tab_userGroups,"acl/group/tab/user-groups"},
            {(int)Modules.acl_group_tab_users,"acl/group/tab/users"},
            {(int)Modules.acl_group_tab_customers,"acl/group/tab/customers"},
            {(int)Modules.acl_group_tab_requestCategories,"acl/group/tab/request-categories"},
            {(int)Modules.acl_group_tab_aclRights,"acl/group/tab/acl-rights"},
            {(int)Modules.acl_group_tab_cMonitoringSettings,"acl/group/tab/c-monitoring-settings"},
            {(int)Modules.acl_group_tab_history,"acl/group/tab/history"},
            {(int)Modules.acl_group_tab_warehouse,"acl/group/tab/warehouse"},
            {(int)Modules.acl_group_tab_subidentity,"acl/group/tab/subidentity"},
            {(int)Modules.acl_group_export,"acl/group/export"},
            {(int)Modules.acl_user,"acl/user"},
            {(int)Modules.acl_user_record,"acl/user/record"},
            {(int)Modules.acl_user_fields,"acl/user/fields"},
            {(int)Modules.acl_user_fields_userInfo,"acl/user/fields/user_info"},
            {(int)Modules.acl_user_fields_signature,"acl/user/fields/signature"},
            {(int)Modules.acl_user_fields_properties,"acl/user/fields/properties"},
            {(int)Modules.acl_user_fields_printReportSettings,"acl/user/fields/print_report_settings"},
            {(int)Modules.acl_user_fields_emailSettings,"acl/user/fields/email_settings"},
            {(int)Modules.acl_user_tab,"acl/user/tab"},
            {(int)Modules.acl_user_tab_userGroupsLicenses,"acl/user/tab/user-groups-licenses"},
            {(int)Modules.acl_user_tab_daysoff,"acl/user/tab/daysoff"},
            {(int)Modules.acl_user_tab_customers,"acl/user/tab/customers"},
            {(int)Modules.acl_user_tab_catAreas,"acl/user/tab/cat-areas"},
            {(int)Modules.acl_user_tab_requestCategories,"acl/user/tab/request-categories"},
            {(int)Modules.acl_user_tab_aclRights,"acl/user/tab/acl-rights"},
            {(int)Modules.acl_user_tab_superiorsSubordinates,"acl/user/tab/superiors-subordinates"},
            {(int)Modules.acl_user_tab_userSubstitution,"acl/user/tab/user-substitution"},
            {(int)Modules.acl_user_tab_organizeStructure,"acl/user/tab/organize-structure"},
            {(int)Modules.acl_user_tab_history,"acl/user/tab/history"},
            {(int)Modules.acl_user_tab_audit,"acl/user/tab/audit"},
            {(int)Modules.acl_user_tab_notification,"acl/user/tab/notification"},
            {(int)Modules.acl_user_tab_monitoring,"acl/user/tab/monitoring"},
            {(int)Modules.acl_user_tab_exchange,"acl/user/tab/exchange"},
            {(int)Modules.acl_user_tab_warehouse,"acl/user/tab/warehouse"},
            {(int)Modules.acl_user_export,"acl/user/export"},
            {(int)Modules.acl_substitution,"acl/substitution"},
            {(int)Modules.acl_substitution_record,"acl/substitution/record"},
            {(int)Modules.acl_rights,"acl/rights"},
            {(int)Modules.computer,"computer"},
            {(int)Modules.computer_record,"computer/record"},
            {(int)Modules.purchase,"purchase"},
            {(int)Modules.purchase_request,"purchase/request"},
            {(int)Modules.purchase_order,"purchase/order"},
            {(int)Modules.booking,"booking"},
            {(int)Modules.booking_record,"booking/record"},
            {(int)Modules.booking_otherRecords,"booking/other_records"},
            {(int)Modules.booking_group,"booking/group"},
            {(int)Modules.booking_group_record,"booking/group/record"},
            {(int)Modules.booking_group_object,"booking/group/object"},
            {(int)Modules.booking_group_object_record,"booking/group/object/record"},
            {(int)Modules.communication,"communication"},
            {(int)Modules.communication_smsemaillog,"communication/smsemaillog"},
            {(int)Modules.communicator,"communicator"},
            {(int)Modules.approval,"approval"},
            {(int)Modules.approval_record,"approval/record"},
            {(int)Modules.approval_fromOthers,"approval/from-others"},
            {(int)Modules.approval_fromSubordinate,"approval/from-subordinate"},
            {(int)Modules.approval_approver,"approval/approver"},
            {(int)Modules.approval_approver_request,"approval/approver/request"},
            {(int)Modules.approval_approver_simpleApproval,"approval/approver/simple-approval"},
            {(int)Modules.approval_approver_daysoff,"approval/approver/daysoff"},
            {(int)Modules.approval_rule,"approval/rule"},
            {(int)Modules.activityLog,"activity-log"},
            {(int)Modules.prilatixSupport,"prilatix-support"},
            {(int)Modules.jaltavo,"jaltavo"},
            {(int)Modules.jaltavo_user,"jaltavo/user"},
            {(int)Modules.jaltavo_customer,"jaltavo/customer"},
            {(int)Modules.jaltavo_invoice,"jaltavo/invoice"},
            {(int)Modules.announcement,"announcement"},
            {(int)Modules.announcement_record,"announcement/record"},
            {(int)Modules.archive,"archive"},
            {(int)Modules.archive_requestRecord,"archive/request-record"},
            {(int)Modules.archive_record,"archive/record"},
            {(int)Modules.archive_exchangeRates,"archive/exchange-rates"},
            {(int)Modules.knowledgebase,"knowledgebase"},
            {(int)Modules.knowledgebase_space,"knowledgebase/space"},
            {(int)Modules.knowledgebase_category,"knowledgebase/category"},
            {(int)Modules.knowledgebase_article,"knowledgebase/article"},
            {(int)Modules.downloadScreenFiles,"download-screen-files"},
            {(int)Modules.daysoff,"daysoff"},
            {(int)Modules.daysoff_record,"daysoff/record"},
            {(int)Modules.daysoff_fromOthers,"daysoff/from-others"},
            {(int)Modules.daysoff_fromSubordinate,"daysoff/from-subordinate"},
            {(int)Modules.daysoff_evidence,"daysoff/evidence"},
            {(int)Modules.daysoff_evidence_correction,"daysoff/evidence/correction"},
            {(int)Modules.daysoff_evidence_fromOthers,"daysoff/evidence/from-others"},
            {(int)Modules.daysoff_evidence_fromSubordinate,"daysoff/evidence/from-subordinate"},
            {(int)Modules.serverinstance,"serverinstance"},
            {(int)Modules.cmdb_ci_record_customproperties,"cmdb/ci/record/customproperties"},
        };

                /// <summary>
                /// Members take implicit values from 0 in declaration order. So directory is 0,
                /// request is 57, and the last member, cmdb_ci_record_customproperties, is 391.
                /// Inserting a member in the middle shifts every later value. The table is keyed by
                /// casts of these same members, so within this class it follows such shifts.
                /// </summary>
                public enum Modules {
            /// <summary>
            /// Each member is looked up by its own exact path only. A check on request_tab_history
            /// never consults the entry for "request", so parent and child entries grant or deny
            /// independently.
            /// </summary>
            directory,
            directory_customer,
            directory_customer_fields,
            directory_customer_fields_type,
            directory_customer_fields_category,
            directory_customer_fields_categorization,
            /// <summary>
            /// Maps to "directory/customer/fields/bank-account"; the camel-case part becomes
            /// hyphenated in the path.
            /// </summary>
            directory_customer_fields_bankAccount,
            directory_customer_fields_customproperties,
            directory_customer_tab,
            /// <summary>
            /// Maps to "directory/customer/tab/prilatix-settings".
            /// </summary>
            directory_customer_tab_prilatixSettings,
            directory_customer_tab_sla,
            directory_customer_record,
            directory_customer_export,
            directory_customer_import,
            directory_contact,
            directory_contact_fields,
            directory_contact_fields_customproperties,
            directory_contact_record,
            directory_contact_export,
            directory_contact_import,
            scoreboard,
            scoreboard_request,
            scoreboard_workorder,
            wall,
            project,
            project_record,
            project_contract,
            project_contract_record,
            project_subcontract,
            project_subcontract_record,
            deal,
            deal_record,
            /// <summary>
            /// Path is "deal/from-others". Every fromOthers and fromSubordinate member in this enum
            /// uses the hyphenated from-others or from-subordinate form in its path.
            /// </summary>
            deal_fromOthers,
            deal_customproperties,
            deal_tab,
            deal_tab_plan,
            deal_tab_offer,
            deal_tab_cost,
            deal_tab_fill,
            deal_tab_billing,
            /// <summary>
            /// Maps to "deal/tab/billing-archive".
            /// </summary>
            deal_tab_billingArchive,
            deal_tab_budget,
            deal_tab_request,
            deal_tab_task,
            deal_tab_catarea,
            deal_tab_visibility,
            deal_tab_history,
            deal_export,
            deal_billing,
            deal_protocol,
            deal_payment,
            deal_payment_record,
            deal_payment_attachment,
            documents,
            documents_invoice,
            documents_register,
            documents_order,
            request,
            request_fields,
            request_fields_customproperties,
            /// <summary>
            /// Maps to "request/fields/branch_id". The camel-case members under request/fields turn
            /// into underscore paths, unlike the hyphenated paths of most other groups.
            /// </summary>
            request_fields_branchId,
            request_fields_code,
            request_fields_orgUnit,
            request_fields_catArea,
            request_fields_catTypeId,
            request_fields_contractId,
            request_fields_reactionDueDate,
            request_fields_assignDueDate,
            request_fields_asDueDate,
            request_fields_dueDate,
            request_fields_desiredDate,
            request_fields_forCustomer,
            request_fields_idSolver,
            request_fields_solverGroupId,
            request_fields_otherSolvers,
            request_fields_claimedSolvers,
            request_fields_placeId,
            request_fields_priority,
            request_fields_urgency,
            request_fields_impact,
            /// <summary>
            /// Maps to "request/fields/reaction_missed_id_solver".
            /// </summary>
            request_fields_reactionMissedIdSolver,
            request_fields_responsiblePerson,
            request_fields_slaId,
            request_fields_tags,
            request_fields_solution,
            request_fields_solverNote,
            request_fields_attachmentInternal,
            request_fields_enteredBy,
            request_fields_applicant,
            request_fields_rootCause,
            request_fields_invoiceDate,
            request_fields_requestWeight,
            request_fields_supplier,
            request_fields_workload,
            request_fields_category,
            request_fields_attachment,
            request_fromOthers,
            request_fromSubordinate,
            /// <summary>
            /// Path is "request/from-orgStruct", with an upper-case S. Because Access lowercases
            /// both sides, a stored key "request/from-orgstruct" matches it too.
            /// </summary>
            request_fromOrgstruct,
            request_fromContract,
            request_discussion,
            request_discussion_internal,
            request_discussion_customer,
            /// <summary>
            /// "request/discussion/catalog" is a separate path from "request/catalog" and
            /// "request/req-catalog", so each needs its own entry.
            /// </summary>
            request_discussion_catalog,
            request_record,
            request_helpdesk,
            /// <summary>
            /// Maps to "request/req-catalog", which is distinct from the "request/catalog" path of
            /// request_catalog.
            /// </summary>
            request_reqCatalog,
            request_internal,
            request_tab,
            request_tab_task,
            request_tab_workorder,
            request_tab_fill,
            request_tab_discussion,
            request_tab_history,
            request_tab_offer,
            request_tab_jira,
            request_tab_serviceMaintenance,
            request_tab_relations,
            request_tab_cmdb,
            request_tab_extMail,
            /// <summary>
            /// Path is "request/fastSolveRequest", in camel case with no hyphens, even though the
            /// member name is all lower case. Matching ignores case, so an entry keyed
            /// "request/fastsolverequest" also matches.
            /// </summary>
            request_fastsolverequest,
            request_export,
            request_catalog,
            request_catalog_reportSettings,
            request_workorder,
            request_workorder_record,
            request_workorder_record_tab,
            /// <summary>
            /// Maps to "request/workorder/record/tab/internal_discussion", with an underscore.
            /// </summary>
            request_workorder_record_tab_internalDiscussion,
            request_workorder_record_tab_fill,
            request_workorder_record_tab_objects,
            /// <summary>
            /// Path is "request/workorder/record/tab/relatedWorkOrders", in camel case.
            /// </summary>
            request_workorder_record_tab_relatedworkorders,
            request_workorder_record_tab_history,
            request_workorder_record_customproperties,
            /// <summary>
            /// Maps to "request/workorder/internal_discussion". This is a different entry from the
            /// record tab's internal_discussion path above.
            /// </summary>
            request_workorder_internalDiscussion,
            request_workorder_export,
            request_workorder_fields,
            request_workorder_fields_requestId,
            request_workorder_fields_name,
            request_workorder_fields_description,
            request_workorder_fields_enteredBy,
            request_workorder_fields_applicant,
            request_workorder_fields_solverId,
            request_workorder_fields_solverGroupId,
            request_workorder_fields_approvalRuleId,
            request_workorder_fields_statusId,
            request_workorder_fields_dates,
            request_workorder_fields_solverComment,
            request_workorder_fields_attachment,
            request_workorder_fields_supplier,
            request_workorder_fields_workload,
            request_sla,
            request_sla_record,
            request_sla_slo,
            request_sla_slo_record,
            /// <summary>
            /// Maps to "request/periodical-request". Its record and export children extend that
            /// same hyphenated segment.
            /// </summary>
            request_periodicalRequest,
            request_periodicalRequest_record,
            request_periodicalRequest_export,
            /// <summary>
            /// Maps to "request/request-operation". Its three children add reopen-request,
            /// close-request and accept-close-request.
            /// </summary>
            request_requestOperation,
            request_requestOperation_reopenRequest,
            request_requestOperation_closeRequest,
            request_requestOperation_acceptCloseRequest,
            /// <summary>
            /// "warehouse" is unrelated, for these checks, to the acl group and acl user warehouse
            /// tabs, which have their own paths.
            /// </summary>
            warehouse,
            /// <summary>
            /// Maps to "warehouse/warehouse-document".
            /// </summary>
            warehouse_warehouseDocument,
            warehouse_warehouseDocument_record,
            warehouse_warehouseCard,
            warehouse_warehouseCard_record,
            warehouse_warehouseCard_tab,
            warehouse_warehouseCard_tab_category,
            warehouse_microwarehouse,
            warehouse_microwarehouse_record,
            fulfillment,
            fulfillment_record,
            fulfillment_record_general,
            fulfillment_record_internal,
            /// <summary>
            /// Maps to "fulfillment/record/create_in_past", with underscores.
            /// </summary>
            fulfillment_record_createInPast,
            fulfillment_fromOthers,
            fulfillment_fromSubordinate,
            fulfillment_tab,
            fulfillment_tab_history,
            fulfillment_export,
            fulfillment_approval,
            fulfillment_approval_edit,
            fulfillment_approval_export,
            fulfillment_catalog,
            fulfillment_catalog_globalTemplates,
            fulfillment_catalog_privateTemplates,
            fulfillment_catalog_fromOthers,
            task,
            task_fields,
            task_fields_placeId,
            task_fields_workload,
            task_record,
            task_fromOthers,
            /// <summary>
            /// Maps to "task/past-creation", with a hyphen, unlike the underscore form used by
            /// create_in_past under fulfillment.
            /// </summary>
            task_pastCreation,
            task_export,
            task_servicereportBilling,
            task_servicereportInternal,
            /// <summary>
            /// Path is "task/fastSolveTask", in camel case like request_fastsolverequest.
            /// </summary>
            task_fastsolvetask,
            messageprocessing,
            messageprocessing_rule,
            calendar,
            calendar_tree,
            calendar_tree_record,
            offer,
            offer_record,
            /// <summary>
            /// Maps to "offer/record/first-row"; its sibling maps to "offer/record/second-row".
            /// </summary>
            offer_record_firstRow,
            offer_record_secondRow,
            offer_tab,
            offer_tab_settings,
            offer_tab_discussion,
            offer_tab_history,
            offer_operations,
            offer_operations_verify,
            offer_operations_approve,
            offer_operations_execution,
            offer_operations_export,
            offer_export,
            agreement,
            agreement_record,
            agreement_customproperties,
            /// <summary>
            /// Maps to "agreement/service-to-catalog".
            /// </summary>
            agreement_serviceToCatalog,
            pricelist,
            pricelist_catalog,
            pricelist_catalog_record,
            /// <summary>
            /// Maps to "pricelist/catalog/discount-sortable".
            /// </summary>
            pricelist_catalog_discountSortable,
            pricelist_catalog_customproperties,
            pricelist_catalog_export,
            pricelist_work,
            pricelist_work_record,
            pricelist_travel,
            pricelist_travel_record,
            cmdb,
            cmdb_ci,
            cmdb_ci_record,
            cmdb_ci_record_fields,
            /// <summary>
            /// Path is "cmdb/ci/record/fields/customproperties". It is distinct from the last
            /// member, whose path lacks "fields", so rights in one entry say nothing about the
            /// other.
            /// </summary>
            cmdb_ci_record_fields_customproperties,
            cmdb_ci_record_tab,
            cmdb_ci_record_tab_sla,
            cmdb_ci_record_tab_connection,
            cmdb_ci_record_tab_catarea,
            cmdb_ci_record_tab_hierarchy,
            /// <summary>
            /// Path is "cmdb/ci/record/tab/regularRequest", in camel case.
            /// </summary>
            cmdb_ci_record_tab_regularrequest,
            cmdb_ci_record_tab_place,
            cmdb_ci_record_tab_fill,
            cmdb_ci_record_tab_history,
            cmdb_ci_record_tab_zone,
            cmdb_ci_fromOthers,
            cmdb_ci_fromSubordinate,
            cmdb_ci_export,
            cmdb_ci_import,
            cmdb_ci_warranty,
            cmdb_maingroup,
            cmdb_maingroup_record,
            cmdb_maingroup_record_slug,
            cmdb_autodiscovery,
            cmdb_type,
            cmdb_type_record,
            cmdb_type_record_slug,
            cmdb_type_record_customproperties,
            cmdb_basetables,
            cmdb_basetables_baseproperty,
            cmdb_basetables_baseproperty_record,
            cmdb_basetables_baseproperty_record_slug,
            cmdb_basetables_property,
            cmdb_basetables_property_record,
            cmdb_basetables_property_record_slug,
            /// <summary>
            /// Maps to "cmdb/basetables/custom_enum", with an underscore, while its sibling
            /// propertyGroup maps to "property-group".
            /// </summary>
            cmdb_basetables_customEnum,
            cmdb_basetables_customEnum_record,
            cmdb_basetables_propertyGroup,
            cmdb_basetables_propertyGroup_record,
            /// <summary>
            /// Maps to "cmdb/service-maintenance"; its field child below is
            /// "cmdb/service-maintenance/field/internal-description".
            /// </summary>
            cmdb_serviceMaintenance,
            cmdb_serviceMaintenance_record,
            cmdb_serviceMaintenance_field,
            cmdb_serviceMaintenance_field_internalDescription,
            cmdb_serviceOutage,
            cmdb_serviceOutage_export,
            reports,
            reports_cmdbReport,
            reports_cmdbReport_ciModification,
            reports_cmdbReport_reportServiceAvailability,
            reports_cmdbReport_reportServiceOutages,
            reports_requestReport,
            reports_requestReport_requestCatalogSettings,
            reports_requestReport_requestBasic,
            reports_requestReport_requestStatistics,
            reports_requestReport_requestFillDuration,
            reports_contractReport,
            reports_contractReport_contractBudget,
            /// <summary>
            /// Maps to "reports/power-bi".
            /// </summary>
            reports_powerBi,
            reports_powerBi_requests,
            reports_powerBi_fills,
            reports_approvalReport,
            reports_approvalReport_approvalList,
            reports_approvalReport_approvalCatalog,
            /// <summary>
            /// Maps to "reports/licence_report", with an underscore, unlike sibling paths such as
            /// "reports/cmdb-report".
            /// </summary>
            reports_licenceReport,
            dms,
            globalconfig,
            globalconfig_category,
            globalconfig_category_slug,
            acl,
            acl_group,
            acl_group_record,
            acl_group_tab,
            acl_group_tab_userGroups,
            acl_group_tab_users,
            acl_group_tab_customers,
            acl_group_tab_requestCategories,
            acl_group_tab_aclRights,
            /// <summary>
            /// Maps to "acl/group/tab/c-monitoring-settings".
            /// </summary>
            acl_group_tab_cMonitoringSettings,
            acl_group_tab_history,
            acl_group_tab_warehouse,
            acl_group_tab_subidentity,
            acl_group_export,
            acl_user,
            acl_user_record,
            acl_user_fields,
            /// <summary>
            /// Maps to "acl/user/fields/user_info". The acl user field members use underscores,
            /// while the acl user tab members use hyphens.
            /// </summary>
            acl_user_fields_userInfo,
            acl_user_fields_signature,
            acl_user_fields_properties,
            acl_user_fields_printReportSettings,
            acl_user_fields_emailSettings,
            acl_user_tab,
            /// <summary>
            /// Maps to "acl/user/tab/user-groups-licenses".
            /// </summary>
            acl_user_tab_userGroupsLicenses,
            /// <summary>
            /// "acl/user/tab/daysoff", "approval/approver/daysoff" and the top-level "daysoff" are
            /// three independent entries.
            /// </summary>
            acl_user_tab_daysoff,
            acl_user_tab_customers,
            acl_user_tab_catAreas,
            acl_user_tab_requestCategories,
            acl_user_tab_aclRights,
            acl_user_tab_superiorsSubordinates,
            acl_user_tab_userSubstitution,
            acl_user_tab_organizeStructure,
            acl_user_tab_history,
            acl_user_tab_audit,
            acl_user_tab_notification,
            acl_user_tab_monitoring,
            acl_user_tab_exchange,
            acl_user_tab_warehouse,
            acl_user_export,
            acl_substitution,
            acl_substitution_record,
            acl_rights,
            computer,
            computer_record,
            purchase,
            purchase_request,
            purchase_order,
            booking,
            booking_record,
            /// <summary>
            /// Maps to "booking/other_records", with an underscore.
            /// </summary>
            booking_otherRecords,
            booking_group,
            booking_group_record,
            booking_group_object,
            booking_group_object_record,
            communication,
            /// <summary>
            /// Maps to "communication/smsemaillog", all lower case with no separators.
            /// </summary>
            communication_smsemaillog,
            /// <summary>
            /// Top-level path "communicator", which is separate from "communication". The two
            /// differ by one word, so the entry key must match exactly, apart from case.
            /// </summary>
            communicator,
            approval,
            approval_record,
            approval_fromOthers,
            approval_fromSubordinate,
            approval_approver,
            approval_approver_request,
            approval_approver_simpleApproval,
            approval_approver_daysoff,
            approval_rule,
            /// <summary>
            /// Maps to the top-level path "activity-log".
            /// </summary>
            activityLog,
            /// <summary>
            /// Maps to "prilatix-support".
            /// </summary>
            prilatixSupport,
            jaltavo,
            jaltavo_user,
            jaltavo_customer,
            jaltavo_invoice,
            announcement,
            announcement_record,
            archive,
            /// <summary>
            /// Maps to "archive/request-record"; "archive/record" belongs to archive_record.
            /// </summary>
            archive_requestRecord,
            archive_record,
            archive_exchangeRates,
            knowledgebase,
            knowledgebase_space,
            knowledgebase_category,
            knowledgebase_article,
            /// <summary>
            /// Maps to "download-screen-files".
            /// </summary>
            downloadScreenFiles,
            daysoff,
            daysoff_record,
            daysoff_fromOthers,
            daysoff_fromSubordinate,
            daysoff_evidence,
            daysoff_evidence_correction,
            daysoff_evidence_fromOthers,
            daysoff_evidence_fromSubordinate,
            serverinstance,
            /// <summary>
            /// Declared last, after serverinstance, so its value is 391. Its path,
            /// "cmdb/ci/record/customproperties", still belongs under cmdb/ci/record in the path
            /// hierarchy.
            /// </summary>
            cmdb_ci_record_customproperties,
        }

        /// <summary>
        /// Read occupies bits 0–1. Masking isolates that pair, so bits set for other actions cannot
        /// affect the read check.
        /// </summary>
        [JsonIgnore]
        static int readMask = 3;
        /// <summary>
        /// Edit pair at bits 2–3 (4 + 8).
        /// </summary>
        [JsonIgnore]
        static int editMask = 12;
        /// <summary>
        /// Create pair at bits 4–5 (16 + 32).
        /// </summary>
        [JsonIgnore]
        static int createMask = 48;
        /// <summary>
        /// Delete pair at bits 6–7 (64 + 128). Together with the three masks above it covers 255,
        /// the low byte, so bits above it never affect any action.
        /// </summary>
        [JsonIgnore]
        static int deleteMask = 192;

        /// <summary>
        /// The low bit of the read pair. CanRead compares the masked pair with this exact value, so
        /// when the pair's high bit is set (2 or 3) read is denied rather than granted.
        /// </summary>
        [JsonIgnore]
        static int readAllow = 1;
        /// <summary>
        /// The low bit of the edit pair. Rights 4 grant edit, while 8 or 12 do not.
        /// </summary>
        [JsonIgnore]
        static int editAllow = 4;        
        /// <summary>
        /// The low bit of the create pair. 16 grants create, while 32 or 48 do not.
        /// </summary>
        [JsonIgnore]
        static int createAllow = 16;
        /// <summary>
        /// The low bit of the delete pair. 64 grants delete, while 128 or 192 do not.
        /// </summary>
        [JsonIgnore]
        static int deleteAllow = 64;

        /// <summary>
        /// Decodes a raw rights value directly. ObjectOpenDenied calls it with a record's own
        /// rights, and Access(Modules, ...) calls it with the matched entry's value. For
        /// non-administrators, or when overrideAdmin is true, the result depends only on rights and
        /// action and involves no module.
        /// </summary>
        public static bool Access(int rights, Action action, bool overrideAdmin = false) {
            // Because the read is null-conditional, a missing Config or User skips the
            // administrator shortcut and falls through to the bit checks, which need no
            // configuration. Passing overrideAdmin as true forces the bit checks even for an
            // administrator.
            if(PrilatixApp.Config?.User != null && PrilatixApp.Config.User.Is_admin && !overrideAdmin) {
                return true;
            }
            // Each case passes the whole rights value to one helper, which masks out its own pair.
            switch (action) {
                case Action.Read:
                    return CanRead(rights);
                case Action.Edit:
                    return CanEdit(rights);
                case Action.Create:
                    return CanCreate(rights);
                case Action.Delete:
                    return CanDelete(rights);                
            }

            // Reached only for an Action value outside the four declared members, for example
            // (Action)7, and such a request is denied.
            return false;
        }

        /// <summary>
        /// Resolves the module to its path, finds a matching entry in the configured list and
        /// decodes that entry's value with the integer overload. For non-administrators it returns
        /// false when the module has no path, when the configuration is absent, or when no entry
        /// matches.
        /// </summary>
        public static bool Access(Modules module, Action action, bool overrideAdmin = false) {
            // The same administrator shortcut as in the integer overload. It runs before the table
            // lookup, so an administrator gets true even for a module missing from the table.
            if(PrilatixApp.Config?.User != null && PrilatixApp.Config.User.Is_admin && !overrideAdmin)
                return true;
            
            // TryGetValue avoids an exception for a member without a row; such a module is denied.
            if(!modules.TryGetValue((int)module, out string module_name))
                return false;

            // With Config null, the ?. chain yields null for the whole expression, which the next
            // check handles. Both sides are lowercased, so a table path "request/from-orgStruct"
            // matches a key stored as "Request/From-OrgStruct" or "request/from-orgstruct". ToList
            // collects every match in the order of the configured list.
            List<Acl> acls = PrilatixApp.Config?.Acl.Where(arg => arg.key.ToLower() == module_name.ToLower()).ToList();
            // No matching entry means no rights at all, so absence denies all four actions instead
            // of allowing them.
            if(acls == null || acls.Count == 0)
                return false;

            // If several entries share the key, only the first one in stored order counts.
            // overrideAdmin is passed on, so an administrator who set it is decided from the bits
            // alone.
            return Access(acls.First().value, action, overrideAdmin);
        }

        /// <summary>
        /// Answers whether a record of the module may be opened, where true means denied. It
        /// combines module rights with the record's own rights value for existing records, and with
        /// the module's create right for new ones. PrilatixApp.Config and its User are read
        /// directly here, so both must be set before this is called.
        /// </summary>
        public static bool ObjectOpenDenied(Modules module, int rights, Enums.ObjectStatus state) {
            // Administrators are never denied, whatever the module entry, the rights value or the
            // state.
            if(PrilatixApp.Config.User.Is_admin)
                return false;
            // Module read is required in every state, new or existing. Without it the record stays
            // closed even if its own rights grant read.
            if(!Access(module, Acl.Action.Read))
                return true;
            // For any state other than New, the record's own rights must grant read through the
            // integer overload, while New passes this step. Example: for an existing record whose
            // module grants read, rights 4 (edit only) are denied here, while rights 5 continue.
            if(!(state == Enums.ObjectStatus.New || Access(rights, Acl.Action.Read)))
                return true;
            // Only New records reach the create check, and they are denied unless the module entry
            // grants create. For example, a module value of 1 (read only) lets readable existing
            // records open but denies New. A value of 17 (16 + 1) allows both.
            return state == Enums.ObjectStatus.New && !Access(module, Acl.Action.Create);
        }

        /// <summary>
        /// Variant without a per-record rights value. For non-administrators the outcome rests only
        /// on the module entry and the state. An existing record opens when the module grants read,
        /// and a New record when it grants both read and create.
        /// </summary>
        public static bool ObjectOpenDenied(Modules module, Enums.ObjectStatus state) {
            // Reads Config.User directly, like the other overload, and administrators are never
            // denied.
            if(PrilatixApp.Config.User.Is_admin)
                return false;
            // Module read is the gate for every state.
            if(!Access(module, Acl.Action.Read))
                return true;
            if(!(state == Enums.ObjectStatus.New || Access(module, Acl.Action.Read)))
                return true;
            // New records also need module create, for example a module value of 17. Other states
            // are allowed once read has passed.
            return state == Enums.ObjectStatus.New && !Access(module, Acl.Action.Create);
        }

        /// <summary>
        /// Masks bits 4–5 and accepts only 01 in that pair. For example, 16 and 21 (21 &amp; 48 =
        /// 16) grant create, but 48 (48 &amp; 48 = 48) does not.
        /// </summary>
        private static bool CanCreate(int rights)
        {
            return (rights & Acl.createMask) == Acl.createAllow;
        }

        /// <summary>
        /// Masks bits 6–7 and accepts only 01. For example, 65 &amp; 192 = 64 grants delete, while
        /// 200 &amp; 192 = 192 does not.
        /// </summary>
        private static bool CanDelete(int rights)
        {
            return (rights & Acl.deleteMask) == Acl.deleteAllow;
        }

        /// <summary>
        /// Masks bits 2–3 and accepts only 01. For example, 6 &amp; 12 = 4 grants edit, while 14
        /// &amp; 12 = 12 does not.
        /// </summary>
        private static bool CanEdit(int rights)
        {
            return (rights & Acl.editMask) == Acl.editAllow;
        }

        /// <summary>
        /// Masks bits 0–1 and accepts only 01. For example, 1 grants read and 3 does not. 257
        /// grants read because 257 &amp; 3 = 1 once bit 8 is masked off.
        /// </summary>
        private static bool CanRead(int rights)
        {
            return (rights & Acl.readMask) == Acl.readAllow;
        }

        /// <summary>
        /// Members are numbered 0 to 3 in declaration order. Access switches on them by name, so
        /// the numbers matter only when an Action is cast from an integer, and any value outside
        /// 0–3 is denied.
        /// </summary>
        public enum Action { 
            /// <summary>
            /// Checked against bits 0–1.
            /// </summary>
            Read, 
            /// <summary>
            /// Checked against bits 2–3.
            /// </summary>
            Edit, 
            /// <summary>
            /// Checked against bits 4–5; ObjectOpenDenied also requires this action on the module
            /// for New records.
            /// </summary>
            Create, 
            /// <summary>
            /// Checked against bits 6–7.
            /// </summary>
            Delete,             
        };
    }
}
