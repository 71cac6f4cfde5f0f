/*
 * Supplies the shared form logic for creating and editing a work record (a fill) tied to a
 * customer and, optionally, to a contract, request, work order or task, with solver, place,
 * travel, billing, times and attachments. Subclasses provide the record through the abstract fill
 * property, and every helper and cell reads and writes that object directly. The Init methods load
 * option lists into protected fields, and the cells' LoadAction delegates hand those lists to
 * their views, so the lists must be filled before those cells load. Each FormCell property is
 * built lazily and cached until ForceReload is set. Its SaveAction writes the edited value back
 * into the record; changes that affect other fields re-run the relevant Init methods and then call
 * RefreshContent so the dependent cells redraw.
 */
using static Prilatix.Enums;
using RenlaVio;
using RenlaVio.v2;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Views.FormField;
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;
using static Prilatix.FormCell;
using static Prilatix.FormCell.Section;

namespace Prilatix
{
    /// <summary>
    /// Core implementation for Fill form - create / edit fill form
    /// </summary>
    public abstract class BaseFillManager : ObjectBaseManager
    {
        /// <summary>
        /// Layout handed to the header sections and the issue-card view; it stays null when the
        /// parameterless constructor is used.
        /// </summary>
        Eto.Forms.StackLayout layout = null;
        /// <summary>
        /// Panel passed to every FormCell except AttachmentBrowser. When it is null, Solver's
        /// SaveAction looks up the solver name itself.
        /// </summary>
        Eto.Forms.Panel controller = null;
        /// <summary>
        /// Backing storage that subclasses may use to implement fill; nothing in this class reads
        /// it directly.
        /// </summary>
        protected BaseFill _fill;

        /// <summary>
        /// Record being edited; every helper and cell goes through this property, so subclasses
        /// must return a non-null object before any Init method or cell delegate runs.
        /// </summary>
        protected abstract BaseFill fill { get; }

        /// <summary>
        /// Hook each subclass implements for adding an issue card; the AddIssueCard cell here only
        /// displays a disabled placeholder.
        /// </summary>
        protected abstract void AddIssueCardAction();

        /// <summary>
        /// Place options for the Places cell, rebuilt by InitPlaces whenever the customer or link
        /// changes.
        /// </summary>
        protected List<InovaObject> places;
        /// <summary>
        /// Billing item options from InitBillItems; BillItem.Enabled reads its Count, so it must be
        /// assigned before that cell is evaluated.
        /// </summary>
        protected List<InovaObject> billItems;
        /// <summary>
        /// Billing travel options for the linked contract, filled by InitBillTravels and used by
        /// BillTravel.
        /// </summary>
        protected List<InovaObject> billTravels;
        /// <summary>
        /// Solver options built by InitSolvers: either the members of a request's solver group, or
        /// the list returned for the current solver id.
        /// </summary>
        protected List<InovaObject> solvers;
        /// <summary>
        /// Predefined travels for the current place from InitTravels; each entry carries
        /// travel_period, travel_distance and travel_fixed in customFields, which SetTravel reads
        /// back.
        /// </summary>
        protected List<InovaObject> travels;
        /// <summary>
        /// faktury konkretnej uctovnej polozky
        /// </summary>
        protected List<InovaObject> invoiceFills;
        /// <summary>
        /// Link type options whose ids match the assign_id values used in every switch below: 1
        /// company, 2 contract, 3 request, 4 work order, 5 task.
        /// </summary>
        protected List<InovaObject> linkTypes;
        /// <summary>
        /// Full BillingTravel record matching billTravel, kept in step by the billTravel setter.
        /// </summary>
        protected BillingTravel billingTravelItem = null;
        /// <summary>
        /// Backing field of billTravel; assign it through the property so that billingTravelItem
        /// stays consistent.
        /// </summary>
        protected InovaObject bt = null;
        /// <summary>
        /// Currently chosen billing travel option. Setting it also loads the matching BillingTravel
        /// from the repository by id, and setting null clears both.
        /// </summary>
        protected InovaObject billTravel
        {
            get { return bt; }
            set
            {
                bt = value;
                if (value == null)
                {
                    billingTravelItem = null;
                }
                else
                {
                    // The id is cast to int before the lookup, so the option id must hold a boxed
                    // int or the cast throws.
                    billingTravelItem = PrilatixRepository.GetItem<BillingTravel>((int)value.id);
                }
            }
        }

        /// <summary>
        /// Stores controller and layout locally as well as passing them to the base class, because
        /// the cells and headers below are built from these fields.
        /// </summary>
        protected BaseFillManager(Eto.Forms.Panel controller, Eto.Forms.StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Leaves controller and layout null, so the cells are built without a panel; used where
        /// the form is driven without a view, such as table rows.
        /// </summary>
        protected BaseFillManager()
        {

        }

        /// <summary>
        /// Rebuilds the list from scratch on each call. The company entry (id 1) is always present,
        /// and ids 2 to 5 are added only when their GlobalSettings section exists and is enabled,
        /// always in ascending order.
        /// </summary>
        protected void InitLinkTypes()
        {
            linkTypes = new List<InovaObject>();

            linkTypes.Add(new InovaObject { id = 1, value = Language.Translate("company") });

            // The null-conditional guards the GlobalSettings object, and the explicit null check
            // guards the section, so a missing section just leaves the option out.
            if (PrilatixApp.Config.GlobalSettings?.contract != null && PrilatixApp.Config.GlobalSettings.contract.enabled)
            {
                linkTypes.Add(new InovaObject { id = 2, value = Language.Translate("deal") });
            }

            if (PrilatixApp.Config.GlobalSettings?.request != null && PrilatixApp.Config.GlobalSettings.request.enabled)
            {
                linkTypes.Add(new InovaObject { id = 3, value = Language.Translate("cdesk_tasks_assign_r") });
            }

            if (PrilatixApp.Config.GlobalSettings?.workorder != null && PrilatixApp.Config.GlobalSettings.workorder.enabled)
            {
                linkTypes.Add(new InovaObject { id = 4, value = Language.Translate("cdesk_work_order") });
            }

            if (PrilatixApp.Config.GlobalSettings?.task != null && PrilatixApp.Config.GlobalSettings.task.enabled)
            {
                linkTypes.Add(new InovaObject { id = 5, value = Language.Translate("req_task_section") });
            }
        }

        /// <summary>
        /// Returns the label for the LinkValue cell according to assign_id; the company link (1)
        /// and any unknown value get an empty title.
        /// </summary>
        protected string GetLinkTitle
        {
            get
            {
                switch (fill.assign_id)
                {
                    case 2: //zmluva
                        return Language.Translate("deal");
                    case 3: //poziadavka
                        return Language.Translate("cdesk_tasks_assign_r");
                    case 4: //praco ny prikaz
                        return Language.Translate("cdesk_work_order");
                    case 5: //ukol
                        return Language.Translate("req_task_section");
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Skontroluje linkovanie - zmluva, žiadosť, PP, úloha - ak link neexistuje tak sa navráti prázdny link
        /// </summary>
        protected bool LinkValueExists
        {
            get
            {
                // Looks the linked object up locally using the id chosen by LinkData. Example:
                // assign_id 4 with work_order_id 17 gives true only when WorkOrder 17 is stored. A
                // company link and unknown types give false.
                switch (fill.assign_id)
                {
                    case 2: //zmluva
                        return PrilatixRepository.GetItem<Contract>(LinkData) != null;
                    case 3: //poziadavka
                        return PrilatixRepository.GetItem<Request>(LinkData) != null;
                    case 4: //praco ny prikaz
                        return PrilatixRepository.GetItem<WorkOrder>(LinkData) != null;
                    case 5: //ukol
                        return PrilatixRepository.GetItem<Task>(LinkData) != null;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Vrati ID linkovaneho objektu v zavislosti od typu linkovania (zmluva, poziadavka, PP, atd)
        /// </summary>
        protected int LinkData
        {
            // Reads the single id field that matches assign_id. For example, assign_id 3 returns
            // request_id. Company links and unknown types read as 0.
            get
            {
                switch (fill.assign_id)
                {
                    case 2: //zmluva
                        return fill.contract_id;
                    case 3: //poziadavka
                        return fill.request_id;
                    case 4: //praco ny prikaz
                        return fill.work_order_id;
                    case 5: //ukol
                        return fill.task_id;
                    default:
                        return 0;
                }
            }
            set
            {
                //resetovanie pre isty pripad, inak su rezervovane
                fill.request_id = 0;
                fill.contract_id = 0;
                fill.work_order_id = 0;
                fill.task_id = 0;

                // A value of -1 coming from the select view is stored as 0, so "no selection" ends
                // up as 0 in every id field.
                if (value == -1)
                {
                    value = 0;
                }

                // Only the field that belongs to the current assign_id receives the value.
                // Example: assign_id 2 and value 42 give contract_id 42 with the other three at 0.
                // For assign_id 1 all four stay 0.
                switch (fill.assign_id)
                {
                    case 2: //zmluva
                        fill.contract_id = value;
                        break;
                    case 3: //poziadavka
                        fill.request_id = value;
                        break;
                    case 4: //praco ny prikaz
                        fill.work_order_id = value;
                        break;
                    case 5: //ukol
                        fill.task_id = value;
                        break;
                }
            }
        }

        /// <summary>
        /// inicializuje zakaznika a prislusnu firmu podla linkovania - zmluva, request, PP alebo ukol
        /// </summary>
        protected virtual void InitLink()
        {
            // Each block needs both a positive id and the matching assign_id, so only the active
            // link type is applied. A missing object leaves company_id and place_id as they were.
            if (fill.request_id > 0 && fill.assign_id == 3)
            { //request
                var r = PrilatixRepository.GetItem<Request>(fill.request_id);
                if (r != null)
                {
                    // The place is copied from the request only while the record is New, so
                    // editing an existing record never overwrites its chosen place.
                    if (fill.mobile_sync == ObjectStatus.New)
                    { //inicializacia aj miesta iba pri novom utvari

                        fill.place_id = r.place_id;
                    }
                    fill.company_id = r.id_company;
                }
            }

            if (fill.task_id > 0 && fill.assign_id == 5)
            { //task
                var t = PrilatixRepository.GetItem<Task>(fill.task_id);
                if (t != null)
                {
                    if (fill.mobile_sync == ObjectStatus.New)
                    { //inicializacia aj miesta iba pri novom utvari

                        fill.place_id = t.place_id;
                    }
                    fill.company_id = t.link_company_id;
                }
            }

            // A contract supplies only the company; it carries no place, so place_id is left
            // untouched.
            if (fill.contract_id > 0 && fill.assign_id == 2)
            { //contract
                var c = PrilatixRepository.GetItem<Contract>(fill.contract_id);
                if (c != null)
                {
                    fill.company_id = c.id_company;
                }
            }

            if (fill.work_order_id > 0 && fill.assign_id == 4)
            { //work_order
                var wo = PrilatixRepository.GetItem<WorkOrder>(fill.work_order_id);
                if (wo != null)
                {
                    // A work order reaches its company through the request it belongs to; if that
                    // request is missing locally, company_id does not change.
                    var r = PrilatixRepository.GetItem<Request>(wo.request_id);
                    if (r != null)
                    {
                        fill.company_id = r.id_company;
                    }
                }
            }
        }

        /// <summary>
        /// For New records only, preselects the first travel marked selected for the current place,
        /// or 0 if there is none, and applies its values. It relies on travels already being filled
        /// by InitTravels, because SetTravel iterates that list.
        /// </summary>
        protected void InitPlaceTravel()
        {
            if (fill.mobile_sync == ObjectStatus.New)
            {
                // Takes only rows marked selected whose deleted_at still equals the minimum date;
                // ToList never returns null, so the null check below just adds to the Count test.
                var travels = PrilatixRepository.Query<CmdbCiTravels>("SELECT * FROM CmdbCiTravels WHERE CmdbCiTravels.ci_id = ? AND CmdbCiTravels.selected = 1 and datetime(CmdbCiTravels.deleted_at) = datetime('0001-01-01 00:00:00') ", fill.place_id).ToList();
                if (travels != null && travels.Count > 0)
                {
                    fill.place_travel_id = travels[0].id;
                }
                else
                {
                    fill.place_travel_id = 0;
                }

                // resetTravel stays false here, so an id of 0 skips the reset branch and leaves
                // the travel flag and values as they are.
                SetTravel(fill.place_travel_id);
            }
        }

        /// <summary>
        /// Builds solver options. When solver groups for requests are enabled and the record is
        /// linked to a request, the list comes from that request's group; otherwise it holds only
        /// what InovaObjectManager.Solvers returns for the current solver.
        /// </summary>
        protected void InitSolvers()
        {
            // GlobalSettings.fill is dereferenced without a null check here, unlike the other
            // settings reads in this class.
            if (PrilatixApp.Config.GlobalSettings.fill.requestSolverGroup != null && PrilatixApp.Config.GlobalSettings.fill.requestSolverGroup.enabled && fill.request_id > 0 && fill.assign_id == 3)
            {
                try
                {
                    var r = PrilatixRepository.GetItem<Request>(fill.request_id);
                    // Uses the request's solver group when the request settings ask for groups and
                    // the group id is positive; otherwise it uses the request's own solver. Both
                    // ids are looked up as User records.
                    var user = PrilatixRepository.GetItem<User>(PrilatixApp.Config.GlobalSettings.request.use_solver_group && r.solver_group_id > 0 ? r.solver_group_id : r.id_solver);
                    // A User of type "G" is treated as a group, and its members become the
                    // options; any other user falls back to the single-solver list.
                    if (user != null && user.type == "G")
                    { // je to skupina
                        solvers = User.GetGroupUsers(user.id).Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();
                    }
                    else
                    { // je to jeden konkretny user
                        solvers = InovaObjectManager.Solvers(new int[] { fill.solver_id });
                    }
                }
                catch
                {
                    // Any failure, including a request that is not stored locally, leaves an empty
                    // option list instead of the previous one.
                    solvers = new List<InovaObject>();
                }
            }
            else
            {
                solvers = InovaObjectManager.Solvers(new int[] { fill.solver_id });
            }
        }

        /// <summary>
        /// Places depend on company_id, so call this after InitLink or after any change to the
        /// customer.
        /// </summary>
        protected void InitPlaces()
        {
            places = InovaObjectManager.GetFillPlaces(fill.company_id, true);
        }

        /// <summary>
        /// Loads every non-deleted predefined travel for place_id, copying the three travel metrics
        /// into customFields under the key names SetTravel reads.
        /// </summary>
        protected void InitTravels()
        {
            var _travels = PrilatixRepository.Query<CmdbCiTravels>("SELECT * FROM CmdbCiTravels WHERE CmdbCiTravels.ci_id = ? and datetime(CmdbCiTravels.deleted_at) = datetime('0001-01-01 00:00:00')", fill.place_id).ToList().Select(arg => new InovaObject() { id = arg.id, value = arg.title, customFields = new Dictionary<object, object> { { "travel_period", arg.travel_period }, { "travel_distance", arg.travel_distance }, { "travel_fixed", arg.travel_fixed } } }).ToList();
            if (_travels.Count > 0)
            {
                // A blank entry with id 0 is put first only when real travels exist, so the user
                // can pick "no travel". With no travels the list stays empty, which also disables
                // the Travels cell.
                travels = new List<InovaObject>() { new InovaObject { id = 0, value = "" } };
                travels.AddRange(_travels);
            }
            else
            {
                travels = new List<InovaObject>();
            }
        }

        /// <summary>
        /// Builds billing item options for the linked contract plus the customer's global items,
        /// preselects a default for New records, and clears a selection on a New record that the
        /// list no longer holds.
        /// </summary>
        protected void InitBillItems()
        {
            // The contract comes from the record itself or, for a request link, from the request's
            // id_rc. Otherwise it stays -1, so the query matches only global items of the
            // customer.
            var contract_id = -1;

            if (fill.contract_id > 0)
            {
                contract_id = fill.contract_id;
            }
            else if (fill.request_id > 0)
            { //je to linkovane na poziadavku
                var r = PrilatixRepository.GetItem<Request>(fill.request_id);
                if (r != null)
                {
                    contract_id = r.id_rc;
                }
            }

            // With the RMA feature on, an RMA record sees items whose rma is 0 or 1 and any other
            // record sees 0 or -1. With the feature off, no rma filter is added.
            var rmaQ = "";
            if (PrilatixApp.Config.GlobalSettings?.fill != null && PrilatixApp.Config.GlobalSettings.fill.rma)
            {
                if (fill.rma)
                {
                    rmaQ = " AND (BillingItem.rma IN (0,1) ) ";
                }
                else
                {
                    rmaQ = " AND (BillingItem.rma IN (0,-1) ) ";
                }
            }

            // The "OR BillingItem.id = ?" branch keeps the currently stored item even if it is
            // deleted, archived or outside the rma filter, as long as it still matches the
            // contract or customer condition.
            var _billItems = PrilatixRepository.Query<BillingItem>("SELECT DISTINCT BillingItem.id, BillingItem.* FROM BillingItem JOIN Contract ON BillingItem.contract_id = Contract.id LEFT JOIN Company ON Contract.id_company = Company.id WHERE ((datetime(BillingItem.deleted_at) = datetime('0001-01-01 00:00:00') AND datetime(BillingItem.archived_at) = datetime('0001-01-01 00:00:00') " + rmaQ + ") OR BillingItem.id = ?) AND ((BillingItem.contract_id = ?) OR (BillingItem.global = 1 AND Company.id = ? )) ", fill.billing_item_id, contract_id, fill.company_id).ToList();
            if (_billItems.Count > 0)
            {
                billItems = new List<InovaObject>();
                foreach (var bi in _billItems)
                {
                    // An item is listed when it has no parent, or when its parent is also in the
                    // result. Example: item 9 with parent 4 is dropped if item 4 was filtered out.
                    if (bi.parent_id == 0 || (bi.parent_id > 0 && _billItems.FirstOrDefault(arg => arg.id == bi.parent_id) != null))
                    { // slusny rodic
                        billItems.Add(new InovaObject { id = bi.id, value = bi.title });
                    }
                }

                //nova vec prpdeaj v mobile
                if (fill.mobile_sync == ObjectStatus.New)
                {
                    // -1 marks "no default found"; a found default replaces billing_item_id, and
                    // otherwise the current value is kept.
                    var billing_item_id = -1;

                    foreach (var item in _billItems)
                    {
                        // The first item in query order wins: any item marked selected for a
                        // contract link, otherwise the first item that is both global and
                        // selected.
                        if (item.selected && fill.assign_id == 2)
                        {
                            billing_item_id = item.id;
                            break;
                        }
                        else if (item.global && item.selected)
                        {
                            billing_item_id = item.id;
                            break;
                        }
                    }

                    if (billing_item_id != -1)
                    {
                        fill.billing_item_id = billing_item_id;
                    }
                }
            }
            else
            {
                billItems = new List<InovaObject>();
            }

            //check if fill.billing_item_id in billItems else 0
            if ((fill.mobile_sync == ObjectStatus.New && !billItems.Any(arg => (int)arg.id == fill.billing_item_id)))
            {
                // Runs even when the query returned nothing, so a New record whose stored item is
                // not among the options is reset to 0. Existing records keep their value.
                fill.billing_item_id = 0;
            }
        }

        /// <summary>
        /// Hook called after every time-related change; empty here, and subclasses override it to
        /// recompute the displayed duration.
        /// </summary>
        protected virtual void CalcDuration()
        {
            //duration field changed
        }

        /// <summary>
        /// Loads billing travels of fill.contract_id, which is 0 for non-contract links, and picks
        /// the one matching billing_travel_id or else the first one. The id is kept only while
        /// travel is on.
        /// </summary>
        protected void InitBillTravels()
        {
            billTravels = PrilatixRepository.Query<BillingTravel>("SELECT * FROM BillingTravel WHERE contract_id = ? ", fill.contract_id).Select(arg => new InovaObject { id = arg.id, value = arg.title }).ToList();

            try
            {
                // Indexing an empty match list throws, and the catch below uses that to fall back
                // to the first option.
                billTravel = billTravels.Where(arg => (int)arg.id == fill.billing_travel_id).ToList()[0];
                if (fill.travel)
                {
                    fill.billing_travel_id = (int)billTravel.id;
                }
                else
                {
                    fill.billing_travel_id = 0;
                }
            }
            catch
            {
                try
                {
                    // Throws again when no billing travels exist, and the inner catch then clears
                    // both the id and the selection.
                    billTravel = billTravels[0];
                    if (fill.travel)
                    {
                        fill.billing_travel_id = (int)billTravel.id;
                    }
                    else
                    {
                        fill.billing_travel_id = 0;
                    }
                }
                catch
                {
                    // Reached only when the contract has no billing travels at all.
                    fill.billing_travel_id = 0;
                    billTravel = null;
                }
            }
        }

        /// <summary>
        /// With id 0 and resetTravel true, clears the travel flag and all travel values. Otherwise
        /// it copies the metrics of the matching predefined travel into the record and into any
        /// initialised views. Only the first matching entry is applied.
        /// </summary>
        protected void SetTravel(int id, bool resetTravel = false)
        {
            // The reset also pushes zeros into the Duration, Distance and Fixed views, but only
            // those already Inited; views created later pick the zeros up from the record when
            // they load.
            if (id == 0 && resetTravel)
            {
                if (resetTravel)
                {
                    fill.travel = false;
                }

                fill.travel_period = 0;
                fill.travel_distance = 0;
                fill.travel_fixed = 0;

                if (Duration.Inited)
                {
                    Duration.View.Data = 0;
                    Duration.View.LoadData();
                }

                if (Distance.Inited)
                {
                    Distance.View.Data = 0;
                    Distance.View.LoadData();
                }

                if (Fixed.Inited)
                {
                    Fixed.View.Data = false;
                    Fixed.View.LoadData();
                }

                return;
            }

            // Entries without customFields, such as the blank id 0 option, never match, so
            // SetTravel(0) without reset changes nothing.
            foreach (var item in travels)
            {
                if ((int)item.id == id && item.customFields != null && item.customFields.Count > 0)
                {
                    // Record and views are updated together on the UI thread, so the assignments
                    // happen whenever that delegate runs, not necessarily before SetTravel
                    // returns.
                    UIThread(() =>
                    {

                        try
                        {
                            // Each metric has its own try: the unboxing cast needs a boxed double,
                            // and a failure only resets that view to 0 while the record field
                            // keeps its earlier value.
                            fill.travel_period = (double)item.customFields["travel_period"];
                            if (Duration.Inited)
                            {
                                Duration.View.Data = item.customFields["travel_period"];
                                Duration.View.LoadData();
                            }
                        }
                        catch
                        {
                            if (Duration.Inited)
                            {
                                Duration.View.Data = 0;
                                Duration.View.LoadData();
                            }
                        }

                        try
                        {
                            fill.travel_distance = (double)item.customFields["travel_distance"];

                            if (Distance.Inited)
                            {
                                Distance.View.Data = item.customFields["travel_distance"];
                                Distance.View.LoadData();
                            }

                        }
                        catch
                        {
                            if (Distance.Inited)
                            {
                                Distance.View.Data = 0;
                                Distance.View.LoadData();
                            }
                        }

                        try
                        {
                            fill.travel_fixed = (double)item.customFields["travel_fixed"];

                            if (Fixed.Inited)
                            {
                                Fixed.View.Data = item.customFields["travel_fixed"];
                                Fixed.View.LoadData();
                            }

                        }
                        catch
                        {
                            if (Fixed.Inited)
                            {
                                Fixed.View.Data = false;
                                Fixed.View.LoadData();
                            }
                        }

                    });
                    break;
                }
            }
        }

        /// <summary>
        /// Shows the description's insert buttons only when the view is a FillDescriptionField that
        /// has such a panel; other views are left alone.
        /// </summary>
        protected void SetDescriptionInsertVisible(){
            var item = Description.View;
			if(item is FillDescriptionField txt && txt.InsertBtnPanel != null){ //kontrola pre starsie tlacidla
				//aby sa to vratilo spat do main UI thread
				RenlaVio.PrilatixApplication.PrilatixInstance.Invoke(() =>{
					// The sum is positive exactly when a work order or a request id is set.
					// Example: request_id 12 and work_order_id 0 make the panel visible, and a
					// task or contract link hides it.
					txt.InsertBtnPanel.Visible = (fill.work_order_id + fill.request_id) > 0;
                });
			}
        }


        #region FormCell creation
        /// <summary>
        /// Like every cell property below, it is created on first read and cached; while
        /// ForceReload is true each read builds a new instance, so a reference taken from an
        /// earlier read no longer matches what later reads return.
        /// </summary>
        public Section BasicHeader
        {
            get
            {
                if (_basicHeader == null || ForceReload)
                {
                    _basicHeader = new Section(1, true, Language.Translate("fill_basic_info")) { View = new RenlaVio.CellHeader(controller, layout) };
                }
                return _basicHeader;
            }
        }
        Section _basicHeader;

        public Section TransportHeader
        {
            get
            {
                if (_transportHeader == null || ForceReload)
                {
                    _transportHeader = new Section(1, true, Language.Translate("cdesk_fill_transport_place_header")) { View = new RenlaVio.CellHeader(controller, layout) };
                }
                return _transportHeader;
            }
        }
        Section _transportHeader;

        public Section BillingHeader
        {
            get
            {
                if (_billingHeader == null || ForceReload)
                {
                    _billingHeader = new Section(1, true, Language.Translate("fill_billing")) { View = new RenlaVio.CellHeader(controller, layout) };
                }
                return _billingHeader;
            }
        }
        Section _billingHeader;

        public Section WarehouseHeader
        {
            get
            {
                if (_warehouseHeader == null || ForceReload)
                {
                    _warehouseHeader = new Section(1, true, Language.Translate("cdesk_warehouse_movements")) { View = new RenlaVio.CellHeader(controller, layout) };
                }
                return _warehouseHeader;
            }
        }
        Section _warehouseHeader;

        /// <summary>
        /// Customer select backed by a database query. Changing the company throws away the current
        /// link ids and reloads the dependent lists.
        /// </summary>
        public FormCell Customer
        {
            get
            {
                if (_customer == null || ForceReload)
                {
                    _customer = new FormCell(controller)
                    {
                        key = "company_id",
                        Enabled = () => { return true; },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue; }, // v report nulu este mozes dat aj ak je enabled
                        Required = true,
                        Title = Language.Translate("customer"),
                        FieldValue = () => { return fill.company_id; },
                        ReadOnly = (formReadOnly) =>
                        {
                            // The customer is locked on a read-only form, on a read-only company,
                            // when jaltavo_vyk_id is set, when the link may not change, or when the
                            // link is read-only.
                            if (formReadOnly) return true;

                            if (fill.CompanyReadonly) return true;
                            if (fill.jaltavo_vyk_id > 0) return true;
                            if (!fill.CanChangeLink) return true;
                            if (!fill.LinkReadonly) return false;

                            return true;
                        },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).DataSet = new string[] { "Company", "id, name as value", "status='A' and id", "status='A' AND (Company.alias LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name_nd LIKE '%#searchfor#%')", "ORDER BY name ASC" };
                            (obj as FormCell.IView).Data = fill.company_id;

                            // The view is editable only for New records, whatever ReadOnly
                            // returned; it is set on the UI thread because the load can run
                            // elsewhere.
                            UIThread(() =>
                            {
                                _customer.ViewEnabled = fill.mobile_sync == ObjectStatus.New;
                            }); //ak je nova vyplnka

                        },
                        SaveAction = (obj) =>
                        {
                            // Reselecting the same company does nothing, so reloading the form
                            // never wipes the link.
                            if (fill.company_id != (int)obj)
                            {
                                fill.company_id = (int)obj;
                                //aj prepocitat link, lebo customer je dolezita vec
                                fill.request_id = 0;
                                fill.task_id = 0;
                                fill.contract_id = 0;
                                fill.work_order_id = 0;
                                // assign_value is recomputed after the ids are cleared, so it
                                // reflects the now empty link.
                                fill.assign_value = fill.GetAssignTypeVal();
                                // Reloads the data sets and redraws, so link, place, solver and
                                // billing cells pick up the new company.
                                InitDataSets();
                                RefreshContent(); // pri otvorenom linku prepal aj linkovanie
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.DbSelectField()
                    };
                }
                return _customer;
            }
        }
        FormCell _customer = null;

        /// <summary>
        /// Select over linkTypes, so InitLinkTypes must run before this cell loads. The view is not
        /// clearable, which keeps assign_id on one of the listed ids.
        /// </summary>
        public FormCell LinkType
        {
            get
            {
                if (_linkType == null || ForceReload)
                {
                    _linkType = new FormCell(controller)
                    {
                        key = "cdesk_fill_link_to",
                        Enabled = () => { return true; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = true,
                        Title = Language.Translate("cdesk_fill_link_to"),
                        FieldValue = () => { return true; },
                        ReadOnly = (formReadOnly) =>
                        {
                            // Same locking order as Customer: editable only when the form is
                            // editable, the company is not read-only, jaltavo_vyk_id is not
                            // positive, the link may change and the link is not read-only.
                            if (formReadOnly) return true;

                            if (fill.CompanyReadonly) return true;
                            if (fill.jaltavo_vyk_id > 0) return true;
                            if (!fill.CanChangeLink) return true;
                            if (!fill.LinkReadonly) return false;

                            return true;
                        },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.assign_id;
                            (obj as FormCell.IView).DataSet = linkTypes;
                        },
                        SaveAction = (obj) =>
                        {
                            // Switching type clears all four link ids, so no id from the old type
                            // survives under the new one.
                            if (fill.assign_id != (int)obj)
                            {
                                fill.assign_id = (int)obj;
                                fill.request_id = 0;
                                fill.task_id = 0;
                                fill.contract_id = 0;
                                fill.work_order_id = 0;
                                // Retitles the LinkValue cell before the redraw so its label
                                // matches the new link type.
                                LinkValue.Title = GetLinkTitle;
                                fill.assign_value = fill.GetAssignTypeVal();
                                InitDataSets();
                                RefreshContent();
                            }

                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField() { Clearable = false }
                    };
                }
                return _linkType;
            }
        }
        FormCell _linkType = null;

        /// <summary>
        /// Read-only text version of the customer, enabled only when Customer reports itself not
        /// enabled; it shows the company name instead of a select.
        /// </summary>
        public FormCell CustomerOffline
        {
            get
            {
                if (_customerOffline == null || ForceReload)
                {
                    _customerOffline = new FormCell(controller)
                    {
                        key = "company_id_offline",
                        Enabled = () => { return !Customer.IsEnabled; },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue; }, // v report nulu este mozes dat aj ak je enabled
                        Required = true,
                        Title = Language.Translate("customer"),
                        FieldValue = () => { return true; },
                        ReadOnly = (formReadOnly) => { return true; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = Company.GetCompanyName(fill.company_id);
                            // Forces the view non-editable every time it loads; SaveAction is
                            // empty, so nothing from this cell reaches the record.
                            _customerOffline.ViewEnabled = false;
                        },
                        SaveAction = (obj) =>
                        {
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }
                return _customerOffline;
            }
        }
        FormCell _customerOffline = null;


        /// <summary>
        /// Select for the linked contract, request, work order or task; its query, title and
        /// required check all follow assign_id.
        /// </summary>
        public FormCell LinkValue
        {
            get
            {
                // Enabled only for non-company links where no id is chosen yet or the chosen
                // object exists locally. Example: assign_id 3 with request_id 55 missing from the
                // store disables the cell.
                if (_linkValue == null || ForceReload)
                {
                    _linkValue = new FormCell(controller)
                    {
                        key = "assign_id",
                        Enabled = () => { return fill.assign_id > 1 && ((LinkData == 0) || (LinkData != 0 && LinkValueExists)); }, // link nie je firma a linku encmeluje novu vec typu poziadavka alebo ineho typu alebo existuje
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue; }, // v report nulu este mozes dat aj ak je enabled
                        Required = true,
                        Title = GetLinkTitle,
                        FieldValue = () => { return fill.assign_id; },
                        ReadOnly = (formReadOnly) =>
                        {
                            // Unlike Customer and LinkType, this cell ignores CompanyReadonly and
                            // jaltavo_vyk_id and checks only the form state and the two link
                            // flags.
                            if (formReadOnly) return true;
                            if (!fill.CanChangeLink) return true;
                            if (fill.LinkReadonly) return true;

                            return false;
                        },
                        CheckRequiredField = () =>
                        {
                            // A company link is satisfied by a customer; every other type needs
                            // its own positive id, and unknown types always fail.
                            switch (fill.assign_id)
                            {
                                case 1: // company, so company must be selected
                                    return fill.company_id > 0;
                                case 2: // zmluva
                                    return fill.contract_id > 0;
                                case 3: // poziadavka
                                    return fill.request_id > 0;
                                case 4: // praco ny prikaz
                                    return fill.work_order_id > 0;
                                case 5: //ukol
                                    return fill.task_id > 0;
                                default:
                                    return false;
                            }
                        },
                        LoadAction = obj =>
                        {

                            // Each DataSet array holds a table or join, a column list producing id
                            // and value, a filter ending in an id column, a search filter using
                            // the #searchfor# placeholder, and an ORDER BY clause.
                            if (fill.assign_id == 2)
                            { //contract
                                string q = "";
                                if (fill.company_id > 0)
                                {
                                    // The company filter is added only when a customer is chosen;
                                    // with company_id 0 every contract is offered.
                                    q = "id_company = " + fill.company_id + " AND ";
                                }

                                (obj as FormCell.IView).DataSet = new string[] { "Contract", "id, rc_num || ': ' || rc_title as value", q + " id", "rc_title_nd", "ORDER BY rc_num DESC" };
                            }
                            else if (fill.assign_id == 3)
                            { //request
                                // New records offer only requests whose req_status is below 80,
                                // while existing records drop that status limit so an already
                                // linked request can still be shown.
                                if (fill.mobile_sync == ObjectStatus.New)
                                {
                                    string q = "";
                                    if (fill.company_id > 0)
                                    {
                                        q = "AND id_company = " + fill.company_id + " ";
                                    }

                                    (obj as FormCell.IView).DataSet = new string[] { "REQUEST", "DISTINCT id, CASE WHEN (req_num > 0) THEN 'CD-' || req_num || ': '|| req_title  ELSE 'CD-' || req_year || '-' || req_year_num || ': ' || req_title END as value ", "req_status < 80 " + q + " and id", "req_status < 80 " + q + " AND (Request.req_num LIKE '%#searchfor#%' OR Request.req_year LIKE '%#searchfor#%' OR Request.req_title_nd LIKE '%#searchfor#%' OR Request.req_year_num LIKE '%#searchfor#%')", "ORDER BY idatetime DESC" };
                                }
                                else
                                {
                                    string q = "";
                                    if (fill.company_id > 0)
                                    {
                                        q = "id_company = " + fill.company_id + " AND";
                                    }
                                    (obj as FormCell.IView).DataSet = new string[] { "REQUEST", "DISTINCT id, CASE WHEN (req_num > 0) THEN 'CD-' || req_num || ': '|| req_title  ELSE 'CD-' || req_year || '-' || req_year_num || ': ' || req_title END as value ", "" + q + " id", "" + q + " (Request.req_num LIKE '%#searchfor#%' OR Request.req_year LIKE '%#searchfor#%' OR Request.req_title_nd LIKE '%#searchfor#%' OR Request.req_year_num LIKE '%#searchfor#%')", "ORDER BY idatetime DESC" };
                                }
                            }
                            else if (fill.assign_id == 4)
                            { //praco ny prikaz
                                string q = "";
                                if (fill.company_id > 0)
                                {
                                    q = "Request.id_company = " + fill.company_id + " AND ";
                                }

                                (obj as FormCell.IView).DataSet = new string[] { "WorkOrder JOIN Request ON Request.id = WorkOrder.request_id", "WorkOrder.id, WorkOrder.number || ': ' || WorkOrder.name as value", q + " WorkOrder.id", q + " WorkOrder.name_nd", "ORDER BY WorkOrder.number DESC" };
                            }
                            else if (fill.assign_id == 5)
                            { //task
                                string q = "";
                                // The task lookup may return null while the link is being created,
                                // and that case counts as editable.
                                var task = PrilatixRepository.GetItem<Task>(fill.task_id);
                                bool editAble = true;
                                if(task != null){
                                    editAble = !task.LinkReadonly && task.CanChangeLink;
                                }else{
                                    //task v tejto fazi nemusi existovat
                                    editAble = true;
                                }
                                if (editAble)
                                {
                                    // An editable task link is limited to tasks of the current
                                    // customer; this filter does not test company_id > 0.
                                    q = "Task.company_id = " + fill.company_id + " and ";
                                }

                                // Retitles the cell while it loads. With ForceReload set this
                                // reads a freshly built cell rather than the one being loaded.
                                LinkValue.Title = GetLinkTitle;
                                (obj as FormCell.IView).DataSet = new string[] { "Task", "id, num || ': ' || name as value", q + "id", q + "name_nd", "ORDER BY num DESC" };
                            }

                            (obj as FormCell.IView).Data = LinkData;

                        },
                        SaveAction = (obj) =>
                        {

                            // Only a real change runs the chain below, so reloading the same value
                            // keeps dependent fields intact.
                            if (LinkData != (int)obj)
                            { //aktualizuj ak je ine ako minula hodnota...

                                // The LinkData setter clears the other link ids and stores this
                                // one under the current assign_id.
                                LinkData = (int)obj;
                                fill.assign_value = fill.GetAssignTypeVal();

                                // Solvers are rebuilt only for request links with solver groups
                                // enabled, because only then does the option list depend on the
                                // chosen request.
                                if ((fill.assign_id == 3) && PrilatixApp.Config.GlobalSettings.fill.requestSolverGroup != null && PrilatixApp.Config.GlobalSettings.fill.requestSolverGroup.enabled)
                                { // fyzicka osoba
                                    InitSolvers();
                                }

                                var push = false;

                                // Any non-company link first copies company (and, for New records,
                                // place) from the linked object; places are reloaded afterwards
                                // because they depend on the new company_id.
                                if (fill.assign_id > 1)
                                {
                                    InitLink();

                                    //nove miesto
                                    InitPlaces();

                                    push = true;
                                }

                                // Billing items and billing travels depend on the contract, which
                                // a request link reaches through id_rc, so both are reloaded for
                                // those two types only.
                                if (fill.assign_id == 2 || fill.assign_id == 3)
                                {
                                    //nove ucctovne polozky
                                    InitBillItems();

                                    //nove ucctovne cesty
                                    InitBillTravels();

                                    push = true;
                                }

                                // One RefreshContent covers every reload above; a change that
                                // reloads nothing does not redraw.
                                if (push)
                                {
                                    RefreshContent();
                                }

                                // Runs after every real change, so the insert buttons follow
                                // whether a request or work order is now linked.
                                SetDescriptionInsertVisible();
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.DbSelectField()
                    };
                }
                return _linkValue;
            }
        }
        FormCell _linkValue = null;

        /// <summary>
        /// Description text with an insert-button panel; the FillDescriptionField needs the record
        /// itself, which LoadAction hands over.
        /// </summary>
        public FormCell Description
        {
            get
            {
                if (_description == null || ForceReload)
                {
                    _description = new FormCell(controller)
                    {
                        key = "description",
                        Enabled = () => { return true; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = true,
                        Title = Language.Translate("req_fulfillments_description_lbl"),
                        FieldValue = () => { return string.IsNullOrEmpty(fill.description) ? "" : fill.description.TrimEnd('\r', '\n', ' '); },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.description;

                            // The cast yields null for any other view type, and then the record
                            // and panel steps are skipped.
                            var item = (obj as RenlaVio.v2.Views.FormField.FillDescriptionField);
                            if (item != null)
                            {
                                item.Fill = fill;
                                SetDescriptionInsertVisible();
                            }
                        },
                        SaveAction = (obj) =>
                        {
                            // The text goes through NormalizedDescription rather than straight
                            // into description.
                            fill.NormalizedDescription = (string)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.FillDescriptionField()
                    };
                }
                return _description;
            }
        }
        FormCell _description = null; //poznamka k vyplnke

        /// <summary>
        /// Solver select over the solvers list, so InitSolvers must run before this cell loads.
        /// </summary>
        public FormCell Solver
        {
            get
            {
                if (_solver == null || ForceReload)
                {
                    _solver = new FormCell(controller)
                    {
                        key = "solver_id",
                        Enabled = () => { return true; },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue; }, // v report nulu este mozes dat aj ak je enabled
                        Required = true,
                        Title = Language.Translate("task_solver_lbl"),
                        FieldValue = () => { return fill.solver_id; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).DataSet = solvers;
                            (obj as FormCell.IView).Data = fill.solver_id;
                        },
                        SaveAction = (obj) =>
                        {

                            // The id is stored unconditionally; solver_name is updated here only
                            // when the manager has no panel.
                            fill.solver_id = (int)obj;

                            //must do this because we need solverName data, so load it...
                            if (controller == null)
                            { // when no controller, load it in FillTable...
                                // An id without a stored user gives an empty name.
                                User user = PrilatixRepository.GetItem<User>(fill.solver_id);
                                if (user != null)
                                {
                                    fill.solver_name = user != null ? user.name : "";
                                }
                                else
                                {
                                    fill.solver_name = "";
                                }
                                user = null;
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _solver;
            }
        }
        FormCell _solver = null; //rieši pouzivatel tohto fillu

        /// <summary>
        /// Multi-select of extra solvers, enabled only when the copy checkbox is on and the record
        /// is New.
        /// </summary>
        public FormCell OtherSolvers
        {
            get
            {
                if (_otherSolvers == null || ForceReload)
                {
                    _otherSolvers = new FormCell(controller)
                    {
                        key = "solvers_id",
                        Enabled = () => { return copyForSolvers && (fill.mobile_sync == ObjectStatus.New); }, // v mobile mozem volit kopiu, ale pri novom utvari
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        Title = Language.Translate("cdesk_other_solvers"),
                        FieldValue = () => { return fill.solvers_id; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).DataSet = InovaObjectManager.Solvers();
                            (obj as FormCell.IView).Data = fill.solvers_id;
                        },
                        SaveAction = (obj) =>
                        {

                            // The view must return a List<int>; any other object makes this cast
                            // throw.
                            fill.solvers_id = (List<int>)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.MultiSelectField() { ColSpan = 2 }
                    };
                }
                return _otherSolvers;
            }
        }
        FormCell _otherSolvers = null;

        /// <summary>
        /// Form-only flag that is not stored on the record; it starts false and resets with each
        /// new manager instance.
        /// </summary>
        bool copyForSolvers = false;
        /// <summary>
        /// Checkbox that reveals OtherSolvers; enabled only for New records.
        /// </summary>
        public FormCell CopyForSolvers
        {
            get
            {
                if (_copyForSolvers == null || ForceReload)
                {
                    _copyForSolvers = new FormCell(controller)
                    {
                        key = "copyForSolvers",
                        Enabled = () => { return fill.mobile_sync == ObjectStatus.New; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        Title = Language.Translate("cdesk_fill_copies"),
                        FieldValue = () => { return 1; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = copyForSolvers;
                        },
                        SaveAction = (obj) =>
                        {
                            // Redraws only on a real change, so OtherSolvers appears or disappears
                            // with the checkbox.
                            if (copyForSolvers != (bool)obj)
                            {
                                copyForSolvers = (bool)obj;

                                RefreshContent();
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.CheckField()
                    };
                }
                return _copyForSolvers;
            }
        }
        FormCell _copyForSolvers = null; //kopiu pre ostatneich pouzivatelov

        /// <summary>
        /// Place select, enabled only when places are enabled system-wide and fill.place.enabled is
        /// above 0. Required is computed once when the cell is built, from fill.place.enabled == 2.
        /// </summary>
        public FormCell Places
        {
            get
            {
                if (_places == null || ForceReload)
                {
                    _places = new FormCell(controller)
                    {
                        key = "place_id",
                        Enabled = () =>
                        {
                            // Any exception while reading the nested settings, such as a missing
                            // section, counts as disabled.
                            bool placesEn = false;
                            try
                            {
                                placesEn = PrilatixApp.Config.GlobalSettings.system.categories.places_enabled;
                            }
                            catch
                            {
                                placesEn = false;
                            }

                            if (placesEn)
                            {
                                try
                                {
                                    return PrilatixApp.Config.GlobalSettings.fill.place.enabled > 0;
                                }
                                catch
                                {
                                    return false;
                                }
                            }

                            return false;
                        },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue && fill.place_travel_id > 0; }, // v report nulu este mozes dat aj ak je enabled - len ak je pocet ciest nijaky vacsi ako 0 - pre predefinovane cestz
                        Required = PrilatixApp.Config.GlobalSettings.fill.place != null && PrilatixApp.Config.GlobalSettings.fill.place.enabled == 2,
                        Title = Language.Translate("req_fulfillments_location_lbl"),
                        FieldValue = () => { return fill.place_id; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).DataSet = places;
                            (obj as FormCell.IView).Data = fill.place_id;
                        },
                        SaveAction = (obj) =>
                        {
                            // A new place rebuilds the travel list and preselects the place's
                            // first selected travel. Unlike InitPlaceTravel, this also runs for
                            // existing records.
                            if (fill.place_id != (int)obj)
                            {
                                fill.place_id = (int)obj;

                                // Must run before SetTravel below, which looks the chosen id up in
                                // the rebuilt travels list.
                                InitTravels(); //nove predefinovane cesty

                                //auto set of travel if travel is enabled by client so if one place travel must be enabled
                                var travels = PrilatixRepository.Query<CmdbCiTravels>("SELECT * FROM CmdbCiTravels WHERE CmdbCiTravels.ci_id = ? AND CmdbCiTravels.selected = 1 and datetime(CmdbCiTravels.deleted_at) = datetime('0001-01-01 00:00:00') ", fill.place_id).ToList();
                                // A selected travel also switches travel on. Without one the id
                                // becomes 0, and the reset in SetTravel then switches travel off.
                                if (travels != null && travels.Count > 0)
                                {
                                    fill.place_travel_id = travels[0].id;
                                    fill.travel = true;
                                }
                                else
                                {
                                    fill.place_travel_id = 0;
                                }

                                // With resetTravel true an id of 0 clears travel values. Example:
                                // a place without a selected travel zeroes period, distance and
                                // fixed fee, turns travel off, then redraws.
                                UIThread(() =>
                                {
                                    SetTravel(fill.place_travel_id, true);

                                    RefreshContent();
                                });
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _places;
            }
        }
        FormCell _places = null;

        /// <summary>
        /// Predefined travel select, enabled when places are enabled, travels exist and travel is
        /// on.
        /// </summary>
        public FormCell Travels
        {
            get
            {
                if (_travels == null || ForceReload)
                {
                    _travels = new FormCell(controller)
                    {
                        key = "place_travel_id",
                        Enabled = () =>
                        {
                            bool placesEn = false;
                            try
                            {
                                placesEn = PrilatixApp.Config.GlobalSettings.system.categories.places_enabled;
                            }
                            catch
                            {
                                placesEn = false;
                            }

                            // The local travels field is read here, not the Travels property, so
                            // the test depends on InitTravels having run for the current place.
                            return placesEn && travels != null && travels.Count > 0 && fill.travel;
                        },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue && !string.IsNullOrEmpty(cell.StringValue) && (fill.place_travel_id > 0); }, // v report nulu este mozes dat aj ak je enabled a ak je vybrana cesta
                        Required = false,
                        Title = Language.Translate("cdesk_fill_predef_travel"),
                        FieldValue = () => { return 0; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).DataSet = travels;
                            (obj as FormCell.IView).Data = fill.place_travel_id;
                        },
                        SaveAction = (obj) =>
                        {
                            // Nothing happens when the same travel is chosen again.
                            if (fill.place_travel_id != (int)obj)
                            { //aktualizuj ak je ine ako minula hodnota...

                                // Checks the previous id, not the new one. Example: moving from
                                // travel 7 to the blank 0 sets travel on, reloads Transport, and
                                // then SetTravel(0, true) turns travel off and zeroes the values.
                                if (fill.place_travel_id > 0)
                                {
                                    fill.travel = true; // ak mam travel id - tak je to predef cesta nejaka
                                    UIThread(() =>
                                    {
                                        Transport?.View?.LoadData();
                                    });
                                }

                                // SetTravel runs before the new id is stored; since the cell is
                                // enabled only while travel is on, this branch normally runs.
                                if (fill.travel)
                                {
                                    SetTravel((int)obj, true);
                                    fill.place_travel_id = (int)obj;
                                }
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _travels;
            }
        }
        FormCell _travels = null;

        /// <summary>
        /// RMA checkbox, enabled only when the RMA feature is on; changing it changes the rma
        /// filter in InitBillItems.
        /// </summary>
        public FormCell Rma
        {
            get
            {
                if (_rma == null || ForceReload)
                {
                    _rma = new FormCell(controller)
                    {
                        key = "rma",
                        Enabled = () => { return PrilatixApp.Config.GlobalSettings?.fill != null && PrilatixApp.Config.GlobalSettings.fill.rma; },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue && fill.rma; }, // v report - len ak je true len povolene
                        Required = false,
                        Title = Language.Translate("req_fulfillments_reclamation_lbl"),
                        FieldValue = () => { return fill.rma; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.rma;
                        },
                        SaveAction = (obj) =>
                        {
                            if (fill.rma != (bool)obj)
                            {
                                fill.rma = (bool)obj;

                                // Both lists are reloaded because the item filter depends on
                                // fill.rma, and billing travels are re-selected afterwards.
                                InitBillItems(); //nove ucctovne polozky
                                InitBillTravels(); // nove ucctovne cesty

                                RefreshContent();
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.CheckField()
                    };
                }
                return _rma;
            }
        }
        FormCell _rma = null;

        /// <summary>
        /// Switches between Date, Hours and Minutes (simple_use true) and StartDate with EndDate
        /// (false); the redraw swaps which cells are enabled.
        /// </summary>
        public FormCell SimpleDate
        {
            get
            {
                if (_simpleDate == null || ForceReload)
                {
                    _simpleDate = new FormCell(controller)
                    {
                        key = "simple_use",
                        Enabled = () => { return true; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        Title = Language.Translate("fill_simple_date"),
                        FieldValue = () => { return fill.simple_use; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.simple_use;
                        },
                        SaveAction = (obj) =>
                        {
                            if (fill.simple_use != (bool)obj)
                            {
                                fill.simple_use = (bool)obj;

                                RefreshContent();
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.CheckField()
                    };
                }
                return _simpleDate;
            }
        }
        FormCell _simpleDate = null; //rychlo vyplnka

        /// <summary>
        /// Read-only duration display; loading it only triggers CalcDuration, and nothing is saved.
        /// </summary>
        public FormCell FillDuration
        {
            get
            {
                if (_fillDuration == null || ForceReload)
                {
                    _fillDuration = new FormCell(controller)
                    {
                        Enabled = () => { return true; },
                        key = "fill_duration",
                        ReadOnly = (form) => { return true; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        Title = Language.Translate("fill_duration"),
                        FieldValue = () => { return 1; },
                        LoadAction = obj =>
                        {
                            CalcDuration();
                        },
                        SaveAction = (obj) =>
                        {
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField() { Font = RenlaVio.FormHelper.PoppinsSemiBold, TitleFont = RenlaVio.FormHelper.PoppinsSemiBold }
                    };
                }
                return _fillDuration;
            }
        }
        FormCell _fillDuration = null;

        /// <summary>
        /// Start date and time used while simple_use is on; the end is derived from the Hours and
        /// Minutes views instead of being edited directly.
        /// </summary>
        public FormCell Date //date & time variant
        {
            get
            {
                if (_date == null || ForceReload)
                {
                    _date = new FormCell(controller)
                    {
                        Enabled = () => { return fill.simple_use; },
                        key = "valid_from",
                        EnabledInReport = (cell) => { return cell.IsEnabled; }, // v report nulu ano
                        Required = true,
                        Title = Language.Translate("req_fulfillments_startTime_lbl"),
                        FieldValue = () => { return fill.valid_from; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.valid_from;
                        },
                        SaveAction = (obj) =>
                        {
                            if (fill.valid_from != (DateTime)obj)
                            {
                                // The new start is passed to the end picker first; if that view
                                // has no date box or picker, the handler returns before valid_from
                                // is stored.
                                var ddo = EndDate.View as DateTimeField;
                                if (ddo != null && ddo != null)
                                {
                                    var ddo2 = ddo.DateTimeBox;
                                    if (ddo2 == null)
                                    {
                                        return;
                                    }

                                    var ddo1 = ddo2.DateTimePicker;
                                    if (ddo1 == null)
                                    {
                                        return;
                                    }

                                    ddo1.SetTempDate((DateTime)obj);
                                }
                                fill.valid_from = (DateTime)obj;
                                int minutes;
                                int hours;

                                // The future and past checks only warn; the value stays stored
                                // either way.
                                if ((DateTime)obj > DateTime.Now.AddMonths(1))
                                {
                                    UIThread(() =>
                                    {
                                        ShowAlertMsg(Language.Translate("cdesk_fill_future_date"), Language.Translate("cdesk_lbl_warning"));
                                    });
                                }

                                // The past check runs only when notice_creating_in_past_after is
                                // positive. Example: a setting of 30 warns for a start more than
                                // 30 days before now.
                                if ((DateTime)obj < DateTime.Now.AddDays(-PrilatixApp.Config.GlobalSettings.fill.notice_creating_in_past_after) && PrilatixApp.Config.GlobalSettings.fill.notice_creating_in_past_after > 0)
                                {
                                    UIThread(() =>
                                    {
                                        ShowAlertMsg(Language.Translate("cdesk_fill_past_date"), Language.Translate("cdesk_lbl_warning"));
                                    });
                                }

                                // Hour and minute values are unboxed from the views; anything that
                                // is not a boxed int counts as 0.
                                minutes = 0;
                                try
                                {
                                    minutes = (int)Minutes.View.Data;
                                }
                                catch
                                {
                                    minutes = 0;
                                }
                                hours = 0;
                                try
                                {
                                    hours = (int)Hours.View.Data;
                                }
                                catch
                                {
                                    hours = 0;
                                }

                                // The end is rebuilt from the new start. Example: start 09:00 with
                                // 2 hours and 30 minutes gives valid_to 11:30.
                                fill.valid_to = fill.valid_from.AddHours(hours).AddMinutes(minutes);

                                CalcDuration();
                                RefreshContent();
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.DateTimeField() { IsFadeInPanel = false }
                    };
                }
                return _date;
            }
        }
        FormCell _date = null; //od datetime

        /// <summary>
        /// Start field used while simple_use is off, paired with EndDate.
        /// </summary>
        public FormCell StartDate //date only variant - without time
        {
            get
            {
                if (_startDate == null || ForceReload)
                {
                    _startDate = new FormCell(controller)
                    {
                        key = "valid_from2",
                        Enabled = () => { return !fill.simple_use; },
                        EnabledInReport = (cell) => { return cell.IsEnabled; }, // v report nulu ano
                        Required = true,
                        Title = Language.Translate("req_fulfillments_startTime_lbl"),
                        FieldValue = () => { return fill.valid_from; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.valid_from;
                        },
                        SaveAction = (obj) =>
                        {
                            if (fill.valid_from != (DateTime)obj)
                            {
                                var ddo = EndDate.View as DateTimeField;
                                if (ddo != null && ddo != null)
                                {
                                    var ddo2 = ddo.DateTimeBox;
                                    if (ddo2 == null)
                                    {
                                        return;
                                    }

                                    var ddo1 = ddo2.DateTimePicker;
                                    if (ddo1 == null)
                                    {
                                        return;
                                    }

                                    ddo1.SetTempDate((DateTime)obj);
                                }


                                // Only the time of day is compared with the current end, and a
                                // later start is refused while an end is set. Example: end 10:00
                                // and new start 11:00 are refused whatever their dates.
                                if (((DateTime)obj) != DateTime.MinValue && ((DateTime)obj).TimeOfDay > fill.valid_to.TimeOfDay)
                                {
                                    if (fill.valid_to != DateTime.MinValue)
                                    {
                                        UIThread(() =>
                                        {
                                            ShowAlertMsg(Language.Translate("cdesk_wrong_date"), "");
                                            _startDate.View.Data = fill.valid_from;
                                            _startDate.View.LoadData();
                                        });
                                        return;
                                    }
                                }

                                // Reached only after the time check passes; the warnings below
                                // skip the minimum date.
                                fill.valid_from = (DateTime)obj;

                                if (((DateTime)obj) != DateTime.MinValue && (DateTime)obj > DateTime.Now.AddMonths(1))
                                {
                                    UIThread(() =>
                                    {
                                        ShowAlertMsg(Language.Translate("cdesk_fill_future_date"), Language.Translate("cdesk_lbl_warning"));
                                    });
                                }

                                if (((DateTime)obj) != DateTime.MinValue && (DateTime)obj < DateTime.Now.AddDays(-PrilatixApp.Config.GlobalSettings.fill.notice_creating_in_past_after) && PrilatixApp.Config.GlobalSettings.fill.notice_creating_in_past_after > 0)
                                {
                                    UIThread(() =>
                                    {
                                        ShowAlertMsg(Language.Translate("cdesk_fill_past_date"), Language.Translate("cdesk_lbl_warning"));
                                    });
                                }

                            }

                            UIThread(() =>
                            {
                                if (EndDate != null)
                                {
                                    var x = EndDate.View;
                                    x = null;
                                }
                            });

                            // Runs even when the value did not change.
                            CalcDuration();
                        },
                        View = new RenlaVio.v2.Views.FormField.DateTimeField() { IsFadeInPanel = false }
                    };
                }
                return _startDate;
            }
        }
        FormCell _startDate = null;

        /// <summary>
        /// End field used while simple_use is off.
        /// </summary>
        public FormCell EndDate
        {
            get
            {
                if (_endDate == null || ForceReload)
                {
                    _endDate = new FormCell(controller)
                    {
                        key = "valid_to",
                        Enabled = () => { return !fill.simple_use; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = true,
                        Title = Language.Translate("req_fulfillments_endTime_lbl"),
                        FieldValue = () => { return fill.valid_to; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.valid_to;
                            // Hands the current start to the picker on every load, before any of
                            // the early returns below.
                            var ddo = EndDate.View as DateTimeField;
                            if (ddo != null && ddo != null)
                            {
                                var ddo2 = ddo.DateTimeBox;
                                if (ddo2 == null)
                                {
                                    return;
                                }

                                var ddo1 = ddo2.DateTimePicker;
                                if (ddo1 == null)
                                {
                                    return;
                                }

                                ddo1.SetTempDate(fill.valid_from);
                            }
                        },
                        SaveAction = (obj) =>
                        {
                            if (fill.valid_to != (DateTime)obj)
                            {
                                // An end before the start is refused only when both dates are set;
                                // Year 1, the DateTime minimum, counts as unset.
                                if (((DateTime)obj).Year != 1 && (DateTime)obj < fill.valid_from)
                                {
                                    if (fill.valid_from.Year != 1)
                                    {
                                        UIThread(() =>
                                        {
                                            ShowAlertMsg(Language.Translate("cdesk_wrong_date"), "");
                                            _endDate.View.Data = fill.valid_to;
                                            _endDate.View.LoadData();
                                        });
                                        return;
                                    }
                                }
                            }

                            // Stores the value and recalculates even when it equals the old one.
                            fill.valid_to = (DateTime)obj;
                            CalcDuration();
                        },
                        View = new RenlaVio.v2.Views.FormField.DateTimeField() { IsFadeInPanel = false }
                    };
                }
                return _endDate;
            }
        }
        FormCell _endDate = null; //do

        /// <summary>
        /// Shared width for the numeric text fields below.
        /// </summary>
        const int NumberFieldWidth = 80;

        /// <summary>
        /// Whole hours of the span between start and end; saving keeps the span's minute part and
        /// rebuilds the end.
        /// </summary>
        public FormCell Hours // not part of FormField - forced seting - custom frm field according to case
        {
            get
            {
                if (_hours == null || ForceReload)
                {
                    _hours = new FormCell(controller)
                    {
                        key = "hours",
                        Enabled = () => { return fill.simple_use; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        Title = Language.Translate("cdesk_default_hour"),
                        FieldValue = () => { return fill.valid_to; },
                        LoadAction = obj =>
                        {
                            // Shows truncated total hours, so days are included. Example: 08:00 to
                            // 10:45 shows 2, and a 26-hour span shows 26.
                            int hours = 0;

                            if (fill.valid_to.Year != 1 && fill.valid_from.Year != 1)
                            {
                                hours = (int)((fill.valid_to - fill.valid_from).TotalHours);
                            }

                            (obj as FormCell.IView).Data = hours;
                        },
                        SaveAction = (obj) =>
                        {
                            // Keeps the minute part of the current span. Example: 08:00 to 10:45
                            // with 4 typed gives 12:45; typing 0 gives 08:45.
                            int minutes = 0;

                            try
                            {
                                if (fill.valid_to.Year != 1)
                                {
                                    if (fill.valid_from.Year != 1)
                                    {
                                        minutes = (fill.valid_to - fill.valid_from).Minutes;
                                    }
                                }
                            }
                            catch
                            {
                                minutes = 0;
                            }

                            int hours = 0;
                            try
                            {
                                hours = Convert.ToInt32(obj);
                            }
                            catch
                            {
                                hours = 0;
                            }

                            // A zero total leaves valid_to unchanged, as does an unset start. Text
                            // that cannot be converted counts as 0 hours.
                            if (fill.valid_from.Year != 1 && (hours + minutes) > 0)
                            {
                                fill.valid_to = fill.valid_from.AddHours(hours).AddMinutes(minutes);
                            }

                            CalcDuration();
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.Number, Width = NumberFieldWidth, IsFadeInPanel = false }
                    };
                }
                return _hours;
            }
        }
        FormCell _hours = null;

        /// <summary>
        /// Minute part of the span; saving keeps the whole hours and replaces the minutes.
        /// </summary>
        public FormCell Minutes
        {
            get
            {
                if (_minutes == null || ForceReload)
                {
                    _minutes = new FormCell(controller)
                    {
                        key = "minutes",
                        Enabled = () => { return fill.simple_use; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        Title = Language.Translate("cdesk_default_minutes"),
                        FieldValue = () => { return fill.valid_to; },
                        LoadAction = obj =>
                        {
                            // TimeSpan.Minutes is the 0 to 59 component, so 08:00 to 10:45 loads
                            // 45.
                            int min = 0;

                            if (fill.valid_to.Year != 1)
                            {
                                if (fill.valid_from.Year != 1)
                                {
                                    min = (fill.valid_to - fill.valid_from).Minutes;
                                }
                            }

                            (obj as FormCell.IView).Data = min;
                        },
                        SaveAction = (obj) =>
                        {
                            // Uses truncated total hours, so days are kept. Example: 08:00 to
                            // 10:45 with 15 typed gives 10:15.
                            int hours = 0;

                            try
                            {
                                if (fill.valid_to.Year != 1)
                                {
                                    if (fill.valid_from.Year != 1)
                                    {
                                        hours = (int)((fill.valid_to - fill.valid_from).TotalHours);
                                    }
                                }
                            }
                            catch
                            {
                                hours = 0;
                            }

                            int minutes = 0;
                            try
                            {
                                minutes = Convert.ToInt32(obj);
                            }
                            catch
                            {
                                minutes = 0;
                            }

                            // As with Hours, a zero total or an unset start leaves the end
                            // unchanged.
                            if (fill.valid_from.Year != 1 && (hours + minutes) > 0)
                            {
                                fill.valid_to = fill.valid_from.AddHours(hours).AddMinutes(minutes);
                            }

                            CalcDuration();
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.Number, Width = NumberFieldWidth, IsFadeInPanel = false }
                    };
                }
                return _minutes;
            }
        }
        FormCell _minutes = null;

        /// <summary>
        /// Hours part of other_time, which holds seconds; the signed input mode also allows
        /// negative values.
        /// </summary>
        public FormCell OtherHours
        {
            get
            {
                if (_otherHours == null || ForceReload)
                {
                    _otherHours = new FormCell(controller)
                    {
                        key = "other_time_hours",
                        Enabled = () => { return true; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        Title = Language.Translate("req_fulfillments_otherTime_lbl") + " (" + Language.Translate("cdesk_default_hour") + ")",
                        FieldValue = () => { try { return TimeSpan.FromSeconds(fill.other_time).Hours; } catch { return 0; } },
                        LoadAction = obj =>
                        {
                            // TimeSpan.Hours is the 0 to 23 component. Example: other_time 5400
                            // loads 1.
                            int min = 0;
                            try
                            {
                                min = TimeSpan.FromSeconds(fill.other_time).Hours;
                            }
                            catch
                            {
                            }
                            (obj as FormCell.IView).Data = min;
                        },
                        SaveAction = (obj) =>
                        {
                            // Keeps the minute component and replaces the hours. Example:
                            // other_time 5400 with 2 typed gives 2*3600 + 30*60 = 9000.
                            int minutes = 0;

                            try
                            {
                                minutes = TimeSpan.FromSeconds(fill.other_time).Minutes;
                            }
                            catch
                            {
                                minutes = 0;
                            }

                            int hours = 0;
                            try
                            {
                                hours = Convert.ToInt32(obj);
                            }
                            catch
                            {
                                // An empty string or a lone "-" falls to 0 silently; other
                                // unparsable text raises an alert and resets the view to 0. The
                                // cast assumes the value is a string.
                                string val = (((string)obj));
                                //tato cesta sa pouziva aj pri inicializecii udajov a tam je obj string.Empty - ide to do exceptionu a tam sa nastavi na nulu
                                if (!string.IsNullOrEmpty(val) && val != "-")
                                {
                                    UIThread(() =>
                                    {
                                        ShowAlertMsg(Language.Translate("cdesk_wrong_format"), "");
                                        OtherHours.View.Data = 0;
                                        OtherHours.View.LoadData();
                                    });
                                }

                                hours = 0;
                            }

                            // Stores seconds.
                            fill.other_time = minutes * 60 + hours * 60 * 60;

                            CalcDuration();
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.NumberSigned, Width = NumberFieldWidth, IsFadeInPanel = false }
                    };
                }
                return _otherHours;
            }
        }
        FormCell _otherHours = null;

        /// <summary>
        /// Minutes part of other_time; saving keeps the whole hours.
        /// </summary>
        public FormCell OtherMinutes
        {
            get
            {
                if (_otherMinutes == null || ForceReload)
                {
                    _otherMinutes = new FormCell(controller)
                    {
                        key = "other_time_minutes",
                        Enabled = () => { return true; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        Title = Language.Translate("req_fulfillments_otherTime_lbl") + " (" + Language.Translate("cdesk_default_minutes") + ")",
                        FieldValue = () => { try { return TimeSpan.FromSeconds(fill.other_time).Minutes; } catch { return 0; } },
                        LoadAction = obj =>
                        {
                            int min = 0;
                            try
                            {
                                min = TimeSpan.FromSeconds(fill.other_time).Minutes;
                            }
                            catch
                            {
                            }
                            (obj as FormCell.IView).Data = min;
                        },
                        SaveAction = (obj) =>
                        {
                            // Handles bad input the same way as OtherHours: empty or "-" gives 0
                            // quietly, other text alerts and resets the view.
                            int minutes = 0;

                            try
                            {
                                minutes = Convert.ToInt32(obj);
                            }
                            catch
                            {
                                string val = (((string)obj));
                                //tato cesta sa pouziva aj pri inicializecii udajov a tam je obj string.Empty - ide to do exceptionu a tam sa nastavi na nulu
                                if (!string.IsNullOrEmpty(val) && val != "-")
                                {
                                    UIThread(() =>
                                    {
                                        ShowAlertMsg(Language.Translate("cdesk_wrong_format"), "");
                                        OtherMinutes.View.Data = 0;
                                        OtherMinutes.View.LoadData();
                                    });
                                }

                                minutes = 0;
                            }

                            int hours = 0;

                            try
                            {
                                // Truncated total hours. Example: other_time 9000 with 15 typed
                                // gives 2*3600 + 15*60 = 8100.
                                hours = (int)(TimeSpan.FromSeconds(fill.other_time).TotalHours);
                            }
                            catch
                            {
                                hours = 0;
                            }

                            fill.other_time = minutes * 60 + hours * 60 * 60;

                            CalcDuration();
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.NumberSigned, Width = NumberFieldWidth, IsFadeInPanel = false }
                    };
                }
                return _otherMinutes;
            }
        }
        FormCell _otherMinutes = null;

        /// <summary>
        /// Internal note stored unchanged in private_description.
        /// </summary>
        public FormCell Note
        {
            get
            {
                if (_note == null || ForceReload)
                {
                    _note = new FormCell(controller)
                    {
                        key = "private_description",
                        Enabled = () => { return true; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        Title = Language.Translate("req_fulfillments_internalNote_lbl"),
                        FieldValue = () => { return fill.private_description; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.private_description;
                        },
                        SaveAction = (obj) =>
                        {
                            fill.private_description = (string)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.TitleField() { Font = RenlaVio.FormHelper.PoppinsRegular, TitleFont = RenlaVio.FormHelper.PoppinsRegular }
                    };
                }
                return _note;
            }
        }
        FormCell _note = null;

        /// <summary>
        /// Free text for used material, enabled by the usedMaterial setting; in reports it appears
        /// only when filled in.
        /// </summary>
        public FormCell Material
        {
            get
            {
                if (_material == null || ForceReload)
                {
                    _material = new FormCell(controller)
                    {
                        key = "used_material",
                        Enabled = () => { return PrilatixApp.Config.GlobalSettings.fill.usedMaterial; },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue && !string.IsNullOrEmpty(cell.StringValue); }, // v report nulu este mozes dat aj ak je enabled a ak un je vyplneny nejaky udaj
                        Required = false,
                        Title = Language.Translate("req_fulfillments_usedMaterial_lbl"),
                        FieldValue = () => { return fill.used_material; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.used_material;
                        },
                        SaveAction = (obj) =>
                        {
                            fill.used_material = (string)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.TextAreaField()
                    };
                }
                return _material;
            }
        }
        FormCell _material = null;

        /// <summary>
        /// Billing item select. It is disabled whenever the jaltavo connector is enabled; otherwise
        /// it is enabled for contract links or when any items were loaded.
        /// </summary>
        public FormCell BillItem
        {
            get
            {
                if (_billItem == null || ForceReload)
                {
                    _billItem = new FormCell(controller)
                    {
                        key = "billing_item_id",
                        Enabled = () => { return (PrilatixApp.Config.GlobalSettings.extsys == null || PrilatixApp.Config.GlobalSettings.extsys.connectors == null || PrilatixApp.Config.GlobalSettings.extsys.connectors.jaltavo == null || !PrilatixApp.Config.GlobalSettings.extsys.connectors.jaltavo.enabled) ? (fill.assign_id == 2 || billItems.Count > 0) : false; },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue && !string.IsNullOrEmpty(cell.StringValue); }, // v report nulu este mozes dat aj ak je enabled a musi byt vyplneny udaj
                        Required = false,
                        Title = Language.Translate("fill_billing_item"),
                        FieldValue = () => { return fill.billing_item_id; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).DataSet = billItems;
                            (obj as FormCell.IView).Data = fill.billing_item_id;
                        },
                        SaveAction = (obj) =>
                        {
                            // Stores the choice directly; nothing is reloaded after it.
                            fill.billing_item_id = (int)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _billItem;
            }
        }
        FormCell _billItem = null;

        /// <summary>
        /// Travel checkbox, enabled when contracts are enabled, when fill travel is enabled, or
        /// when the jaltavo connector is enabled.
        /// </summary>
        public FormCell Transport
        {
            get
            {
                if (_transport == null || ForceReload)
                {
                    _transport = new FormCell(controller)
                    {
                        key = "travel",
                        Enabled = () =>
                        {
                            //pri appke nam staci kontrakt, pozriadavku mozme prepravne zadat v pripade ze je povolena v nastaveni
                            return (PrilatixApp.Config.GlobalSettings?.contract != null && PrilatixApp.Config.GlobalSettings.contract.enabled)
                            || (PrilatixApp.Config.GlobalSettings?.fill?.travel != null && PrilatixApp.Config.GlobalSettings.fill.travel.enabled) // vo fille je travel enabled env
                            || (PrilatixApp.Config.GlobalSettings?.extsys?.connectors != null && PrilatixApp.Config.GlobalSettings.extsys.connectors.jaltavo != null && PrilatixApp.Config.GlobalSettings.extsys.connectors.jaltavo.enabled); // ak je jaltavo extsys
                        },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue; }, // v report nulu este mozes dat aj ak je enabled
                        Required = false,
                        Title = Language.Translate("req_fulfillments_transport_lbl"),
                        FieldValue = () => { return fill.travel; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.travel;
                        },
                        SaveAction = (obj) =>
                        {
                            // On a real change, billing travels are re-selected, which also zeroes
                            // billing_travel_id when travel is turned off.
                            if (fill.travel != (bool)obj)
                            {
                                fill.travel = (bool)obj;

                                InitBillTravels(); //nove ucctovne cesty
                                RefreshContent();
                            }

                        },
                        View = new RenlaVio.v2.Views.FormField.CheckField()
                    };
                }
                return _transport;
            }
        }
        FormCell _transport = null;

        /// <summary>
        /// Billing travel select for contract links while travel is on; it is disabled whenever the
        /// jaltavo connector is enabled.
        /// </summary>
        public FormCell BillTravel
        {
            get
            {
                if (_billTravel == null || ForceReload)
                {
                    _billTravel = new FormCell(controller)
                    {
                        key = "billing_travel_id",
                        Enabled = () => { return (PrilatixApp.Config.GlobalSettings.extsys == null || PrilatixApp.Config.GlobalSettings.extsys.connectors == null || PrilatixApp.Config.GlobalSettings.extsys.connectors.jaltavo == null || !PrilatixApp.Config.GlobalSettings.extsys.connectors.jaltavo.enabled) ? (fill.travel && fill.assign_id == 2) : false; },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue && !string.IsNullOrEmpty(cell.StringValue); }, // v report nulu este mozes dat aj ak je enabled a musi byt vyplneny udaj
                        Required = false,
                        Title = Language.Translate("fill_billing_travel"),
                        FieldValue = () => { return fill.billing_travel_id; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).DataSet = billTravels;
                            (obj as FormCell.IView).Data = fill.billing_travel_id;
                        },
                        SaveAction = (obj) =>
                        {
                            fill.billing_travel_id = (int)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _billTravel;
            }
        }
        FormCell _billTravel = null;

        /// <summary>
        /// Travel distance in kilometres, editable only while travel is on.
        /// </summary>
        public FormCell Distance
        {
            get
            {
                if (_distance == null || ForceReload)
                {
                    _distance = new FormCell(controller)
                    {
                        key = "travel_distance",
                        Enabled = () => { return fill.travel; },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue; }, // v report nulu este mozes dat aj ak je enabled
                        Required = false,
                        Title = Language.Translate("req_fulfillments_transportDistance_lbl") + " (km)",
                        FieldValue = () => { return fill.travel_distance; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.travel_distance;
                        },
                        SaveAction = (obj) =>
                        {
                            double val = 0;
                            try
                            {
                                val = Convert.ToDouble(obj);
                            }
                            catch
                            {
                                val = 0;
                            }

                            fill.travel_distance = val;
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.Decimal, Width = NumberFieldWidth }
                    };
                }
                return _distance;
            }
        }
        FormCell _distance = null;

        /// <summary>
        /// Travel duration in hours (travel_period), separate from the work span; SetTravel fills
        /// it from a predefined travel.
        /// </summary>
        public FormCell Duration
        {
            get
            {
                if (_duration == null || ForceReload)
                {
                    _duration = new FormCell(controller)
                    {
                        key = "travel_period",
                        Enabled = () => { return fill.travel; },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue; }, // v report nulu este mozes dat aj ak je enabled
                        Required = false,
                        Title = Language.Translate("fill_travel_duration") + " (" + Language.Translate("cdesk_default_hour") + ")",
                        FieldValue = () => { return fill.travel_period; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.travel_period;
                        },
                        SaveAction = (obj) =>
                        {
                            double val = 0;
                            try
                            {
                                val = Convert.ToDouble(obj);
                            }
                            catch
                            {
                                val = 0;
                            }

                            fill.travel_period = val;
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.Decimal, Width = NumberFieldWidth }
                    };
                }
                return _duration;
            }
        }
        FormCell _duration = null;

        /// <summary>
        /// Fixed travel fee, also prefilled by SetTravel; bad input stores 0.
        /// </summary>
        public FormCell Fixed
        {
            get
            {
                if (_fixed == null || ForceReload)
                {
                    _fixed = new FormCell(controller)
                    {
                        key = "travel_fixed",
                        Enabled = () => { return fill.travel; },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue; }, // v report nulu este mozes dat aj ak je enabled
                        Required = false,
                        Title = Language.Translate("req_fulfillments_transportFee_lbl"),
                        FieldValue = () => { return fill.travel_fixed; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.travel_fixed;
                        },
                        SaveAction = (obj) =>
                        {
                            double val = 0;
                            try
                            {
                                val = Convert.ToDouble(obj);
                            }
                            catch
                            {
                                val = 0;
                            }

                            fill.travel_fixed = val;
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.Decimal, Width = NumberFieldWidth }
                    };
                }

                return _fixed;
            }
        }
        FormCell _fixed = null;

        /// <summary>
        /// Parking fee, editable only while travel is on; bad input stores 0.
        /// </summary>
        public FormCell Parking
        {
            get
            {
                if (_parking == null || ForceReload)
                {
                    _parking = new FormCell(controller)
                    {
                        key = "parking_fee",
                        Enabled = () => { return fill.travel; },
                        EnabledInReport = (cell) => { return cell.IsEnabled && cell.SupportStringValue; }, // v report nulu este mozes dat aj ak je enabled
                        Required = false,
                        Title = Language.Translate("req_fulfillments_totalParking_lbl"),
                        FieldValue = () => { return fill.parking_fee; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.parking_fee;
                        },
                        SaveAction = (obj) =>
                        {
                            double val = 0;
                            try
                            {
                                val = Convert.ToDouble(obj);
                            }
                            catch
                            {
                                val = 0;
                            }

                            fill.parking_fee = val;
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.Decimal, Width = NumberFieldWidth }
                    };
                }
                return _parking;
            }
        }
        FormCell _parking = null;

        /// <summary>
        /// Button shown only while the link may not change. Pressing it unlocks the link cells,
        /// though their other read-only checks still apply.
        /// </summary>
        public FormCell ChangeLinkType
        {
            get
            {
                if (_changeLinkType == null || ForceReload)
                {
                    _changeLinkType = new FormCell(controller)
                    {
                        key = "change_link_type",
                        Enabled = () => { return !fill.CanChangeLink; },
                        EnabledInReport = (cell) => { return false; },
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("cdesk_change_link_type"),
                        FieldValue = () => { return true; },
                        LoadAction = obj =>
                        { //change state to fill
                            // The view receives this callback as its data. Invoking it sets
                            // CanChangeLink and redraws on the UI thread, which also hides the
                            // button because Enabled becomes false.
                            Action callback = () =>
                            {
                                fill.CanChangeLink = true;
                                UIThread(RefreshContent);
                            };
                            (obj as FormCell.IView).Data = callback;
                        },
                        SaveAction = (obj) =>
                        {
                            //nezaujima nas lebo sa robi normalna zmena
                        },
                        View = new RenlaVio.v2.Views.FormField.ButtonField() { Icon = RenlaVio.ResourcesManager.GetImage("notif-menu-link") }
                    };
                }
                return _changeLinkType;
            }
        }
        FormCell _changeLinkType = null;



        /// <summary>
        /// Attachment list for the record.
        /// </summary>
        public FormCell AttachmentBrowser
        {
            get
            {
                if (_attachmentBrowser == null || ForceReload)
                {
                    // Unlike the other cells, it is built without the panel.
                    _attachmentBrowser = new FormCell(null)
                    {
                        key = "files",
                        Enabled = () => { return true; },
                        Required = false,
                        Title = Language.Translate("req_fulfillments_files_lbl"),

                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.files;
                        },
                        SaveAction = (obj) =>
                        {
                            // Only a List<Attachment> replaces the files; any other value keeps
                            // the current list.
                            var atc = (obj as List<Attachment>);
                            if (atc != null)
                            {
                                fill.files = atc;
                            }
                        },
                        FieldValue = () => { return 1; },
                        View = new RenlaVio.v2.Views.FormField.AttachmentField() { HardDelete = true }
                    };
                }
                return _attachmentBrowser;
            }
        }
        FormCell _attachmentBrowser = null;

        /// <summary>
        /// Always disabled placeholder with a blank title; its load and save do nothing.
        /// </summary>
        public FormCell WarehouseList
        {
            get
            {
                if (_warehouseList == null || ForceReload)
                {
                    _warehouseList = new FormCell(controller)
                    {
                        key = "warehouse_list",
                        Enabled = () => { return false; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = " ",
                        FieldValue = () => { return true; },
                        LoadAction = obj =>
                        {
                        },
                        SaveAction = (obj) =>
                        { },
                        View = new RenlaVio.v2.Views.FormField.ButtonField()
                    };
                }
                return _warehouseList;
            }
        }
        FormCell _warehouseList = null;

        /// <summary>
        /// Always disabled entry labelled for adding an issue card; it has no key, and its required
        /// check always passes.
        /// </summary>
        public FormCell AddIssueCard
        {
            get
            {
                if (_addIssueCard == null || ForceReload)
                {
                    _addIssueCard = new FormCell(controller)
                    {
                        Enabled = () => { return false; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = "+ " + Language.Translate("cdesk_add_issue_card"),
                        FieldValue = () => { return true; },
                        CheckRequiredField = () => { return true; },
                        LoadAction = obj =>
                        {
                        },
                        SaveAction = (obj) =>
                        { },
                        View = new RenlaVio.CompanyTags(controller, layout)
                    };
                }
                return _addIssueCard;
            }
        }
        FormCell _addIssueCard = null;




        /// <summary>
        /// Work duration in seconds for table editing; saving moves the end date.
        /// </summary>
        public FormCell DurationTable // not part of FormField - forced seting on Table
        {
            get
            {
                if (_durationTable == null || ForceReload)
                {
                    _durationTable = new FormCell(controller)
                    {
                        key = "_durationTable",
                        Enabled = () => { return true; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        Title = Language.Translate("fill_duration"),
                        FieldValue = () => { return fill.valid_to; },
                        LoadAction = obj =>
                        {
                            // Both dates must be set. Example: 08:00 to 09:30 loads 5400.
                            int secs = 0;

                            if (fill.valid_to.Year != 1 && fill.valid_from.Year != 1)
                            {
                                secs = (int)((fill.valid_to - fill.valid_from).TotalSeconds);
                            }

                            (obj as FormCell.IView).Data = secs;
                        },
                        SaveAction = (obj) =>
                        {
                            // Only boxed ints are applied; any other value is ignored without
                            // recalculating.
                            if (obj is int)
                            {
                                int secs = (int)obj;

                                // hours holds the fractional total, so AddHours alone carries the
                                // span and minutes stays at or near 0. Example: 5400 gives hours
                                // 1.5 and valid_to 90 minutes after start.
                                TimeSpan ts = TimeSpan.FromSeconds(secs);
                                double hours = ts.TotalHours;
                                ts = ts.Subtract(TimeSpan.FromHours(hours));
                                double minutes = ts.TotalMinutes;

                                // A zero span or an unset start leaves the end unchanged, but
                                // CalcDuration still runs.
                                if (fill.valid_from.Year != 1 && hours + minutes > 0)
                                {
                                    fill.valid_to = fill.valid_from.AddHours(hours).AddMinutes(minutes);
                                    UIThread(() =>
                                    {
                                        EndDate?.View?.LoadData();
                                    });
                                }

                                CalcDuration();
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.Number, Width = NumberFieldWidth, IsFadeInPanel = false }
                    };
                }
                return _durationTable;
            }
        }
        FormCell _durationTable = null;

        /// <summary>
        /// Other time in raw seconds for table editing; only boxed ints are stored.
        /// </summary>
        public FormCell OtherTimeTable // not part of FormField - forced seting on Table
        {
            get
            {
                if (_otherTimeTable == null || ForceReload)
                {
                    _otherTimeTable = new FormCell(controller)
                    {
                        key = "_otherTimeTable",
                        Enabled = () => { return true; },
                        EnabledInReport = (cell) => { return false; }, // v report nulu nedas
                        Required = false,
                        Title = Language.Translate("other_time_hours"),
                        FieldValue = () => { return fill.other_time; },
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).Data = fill.other_time;
                        },
                        SaveAction = (obj) =>
                        {
                            if (obj is int)
                            {
                                int other_time = (int)obj;

                                fill.other_time = other_time;
                                CalcDuration();
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.Number, Width = NumberFieldWidth, IsFadeInPanel = false }
                    };
                }
                return _otherTimeTable;
            }
        }
        FormCell _otherTimeTable = null;
        #endregion
    }
}
