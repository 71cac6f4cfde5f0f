/*
 * Builds and drives the request detail form. It arranges FormCell sections for a new or an
 * existing request in a narrow or a wide layout. Each request field is a lazily created FormCell
 * with its own callbacks for enabling, read-only state, required checks, loading and saving, and
 * the class fills the select lists those cells show. InitDataSets loads the lists in a set order,
 * because category settings feed the SLA lookup and the solver filtering. Saving one field often
 * sets off a chain: a new customer reloads categories, solvers, SLA, branches, places, applicants
 * and entered-by users; a new category reloads the second-level list, solvers and SLA; a new
 * priority recomputes due dates. List loading can run on Task.Run, view updates are posted through
 * UIThread, and the request is read from the controller when one is attached, otherwise from a
 * locally held copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using RenlaVio;
using Eto.Drawing;
using Eto.Forms;
using HtmlAgilityPack;
using ValroRo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;

namespace Prilatix
{
  /// <summary>
  /// Form manager for one request. When a RequestDetailPanel controller is given, the request
  /// object, its last saved state and RefreshContent all come from the controller; when built from
  /// a bare Request, the class keeps its own copy and its own lastState.
  /// </summary>
  public class RequestBasicManager : ObjectBaseManager
  {
    /// <summary>
    /// Priority options for the current SLA, filled by InitSLA. Each item's customFields holds the
    /// "settings" JSON used to pick a default and the *_type / *_value pairs and "update_type" read
    /// by LoadTimes.
    /// </summary>
    List<InovaObject> priorities;
    /// <summary>
    /// Request types from EnumManager.RequestTypes, scanned by InitCatType for an item flagged as
    /// default.
    /// </summary>
    List<InovaObject> catTypes;
    /// <summary>
    /// First-level category options built by InitCat1st, possibly narrowed by the request catalog's
    /// allowed list.
    /// </summary>
    List<InovaObject> catAreas;
    /// <summary>
    /// Second-level category options for the selected first-level category, built by InitCat2nd;
    /// empty when no first-level category is selected.
    /// </summary>
    List<InovaObject> catAreas2nd;
    /// <summary>
    /// Base list from InitSolvers: solver groups when solver groups are on, plain solvers
    /// otherwise. It is the input to the offline filtering and the source for re-adding a locked
    /// solver.
    /// </summary>
    List<InovaObject> solvers;
    /// <summary>
    /// Solvers offered for the current category, produced by InitRequestSolvers or
    /// InitRequestSolvers_offline and read by the Solver and ReactionSolver cells.
    /// </summary>
    List<InovaObject> requestSolvers;
    /// <summary>
    /// Solver groups offered for the current category when solver groups are on; the SolverGroup
    /// cell may append the current group to it on load.
    /// </summary>
    List<InovaObject> requestSolverGroups;
    /// <summary>
    /// Three fixed options (ids 0, 1, 2) shared by the three notification cells.
    /// </summary>
    List<InovaObject> notificationDataSet;
    List<InovaObject> closeReasons;
    /// <summary>
    /// Candidates for the entered-by field; items carry integer ids for users, or the entered text
    /// itself as id when free text is allowed.
    /// </summary>
    List<InovaObject> enteredByUsers;
    /// <summary>
    /// Candidates for the applicant field, loaded online or by ApplicantOffline and extended when a
    /// free-text applicant is saved.
    /// </summary>
    List<InovaObject> applicants;
    /// <summary>
    /// Branch items for the request's company, used by the Branches cell.
    /// </summary>
    List<InovaObject> branches;
    /// <summary>
    /// Place items for the company, narrowed to the selected branch when the Branches cell is
    /// enabled.
    /// </summary>
    List<InovaObject> places;
    /// <summary>
    /// Visibility options; for a new request without create rights on internal requests the
    /// "hidden" option is left out.
    /// </summary>
    List<InovaObject> visibility;
    /// <summary>
    /// Tag options rebuilt by InitTags on every Tags load and after each tag change.
    /// </summary>
    List<InovaObject> tags;
    /// <summary>
    /// Main groups used to filter the Devices query. Null or empty adds no filter, because the
    /// query clause is only built when the list has items.
    /// </summary>
    List<int> allowedMaingroups = null;
    /// <summary>
    /// Device type ids used to filter the Devices query, with the same null-or-empty rule as
    /// allowedMaingroups.
    /// </summary>
    List<int> allowedCiTypes = null;
    /// <summary>
    /// Id of the request type marked as default, or 0 when none was found.
    /// </summary>
    int defaultCatType = 0;
    /// <summary>
    /// Id of the first-level category whose settings mark it as default; LoadCat1st falls back to
    /// it when the request's category is not in the list.
    /// </summary>
    int defaultCatArea = 0;
    /// <summary>
    /// Default second-level category id, used by LoadCat2nd in the same way.
    /// </summary>
    int defaultCatArea2nd = 0;
    /// <summary>
    /// Solver id held by an existing request when its data sets were loaded. Solver lists re-add it
    /// when the server leaves it out, and it is reset to 0 when the solver group changes.
    /// </summary>
    int solverLocked = 0;
    /// <summary>
    /// Company of the current request, cached and refetched whenever request.id_company no longer
    /// matches its id; shared by InitCatData and the Assign and AltSolution cells.
    /// </summary>
    Company company = null;
    /// <summary>
    /// Settings of the selected category; the second-level category wins when one is chosen. Null
    /// when no settings could be read, which also makes the offline solver list unfiltered.
    /// </summary>
    GlobalSettings.Request.CatArea.Enums.Item.Settings catSettings;
    /// <summary>
    /// First-level category configuration: the global one, or the company's own when its settings
    /// set useOwn to 1. Its status drives whether CatArea is shown and required.
    /// </summary>
    GlobalSettings.Request.CatArea catData;
    /// <summary>
    /// Second-level category configuration, taken from the same source as catData; its status
    /// drives CatArea2nd.
    /// </summary>
    GlobalSettings.Request.CatArea catData2nd;
    /// <summary>
    /// Current SLA from SlaManager.Get; its id is part of the cache key checked by LoadSLA.
    /// </summary>
    SLA sla;
    /// <summary>
    /// Business days of the current SLA, passed to every SetSlaTime call; a null result makes
    /// InitSLA throw.
    /// </summary>
    List<SlaManager.BusinessDays> business_days;
    List<String> holidays;

    #region RequestSLA 
    /// <summary>
    /// Cache key fields: the SLA id, effective category, type and priority seen on the last LoadSLA
    /// or InitSLA call. InitSLA skips all work while they still match the request.
    /// </summary>
    int last_sla_id = 0;
    int last_sla_cat_area = 0;
    int last_sla_cat_type = 0;
    int last_sla_priority = 0;
    /// <summary>
    /// Set once InitSLA has completed a full load; InitViews uses it to run InitSLA for a new
    /// catalog-based request only when no load happened yet.
    /// </summary>
    bool initSla;

    #endregion

    /// <summary>
    /// Null when the manager was built from a bare Request; many callbacks branch on this to read
    /// state from the controller or from the local fields.
    /// </summary>
    RequestDetailPanel controller;
    StackLayout layout;

    /// <summary>
    /// Saved status of the request, compared with fixed values such as 55, 58 and 80 by the cells.
    /// With a controller, several callbacks read controller.lastState instead, and ReactionSolver
    /// copies it here.
    /// </summary>
    public int lastState { get; set; }

    #region Layout

    /// <summary>
    /// Narrow layout for a new request. Each Cells.Add creates one section with the listed cells;
    /// the title sits in a final section flagged SkipSection.
    /// </summary>
    protected void NewRequestMin()
    {

      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Relation });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { RequestCompletion });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { CustomerTestResult });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { ClaimStatusResult });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Customer });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Description });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Contract });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Branches, Places });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Devices });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Type, CatArea, CatArea2nd, Status, Priority });

      var sections = new List<FormCell>() { Response, CompletionFrom, Completion };

      Cells.Add(new FormCell.Section(0, false, ""), sections);
      // Solver GROUO
      var list = new List<FormCell> { Solver, ReactionSolver };
      // With solver groups on, the group cell goes in front of the solver and reaction-solver
      // cells in the same section.
      if(PrilatixApp.Config.GlobalSettings.request.use_solver_group)
      {
        list.Insert(0, SolverGroup);
      }
      Cells.Add(new FormCell.Section(0, false, ""), list);

      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { AssistantSolver });

      var times = new List<FormCell> { DesiredTime, Assign, AltSolution };
      Cells.Add(new FormCell.Section(0, false, ""), times);


      var entered_by_list = new List<FormCell>() { ResponsiblePerson, UserEnteredBy, Applicant };

      Cells.Add(new FormCell.Section(0, false, ""), entered_by_list);

      var hidden_section = new List<FormCell>() { Tags, Visibility, Kind };
      Cells.Add(new FormCell.Section(0, false, ""), hidden_section);
      var hidden_section2 = new List<FormCell>() { CloseReason, Cause, Methods, Weight };
      Cells.Add(new FormCell.Section(0, false, ""), hidden_section2);
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Solution, SolverNote });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { AttachmentBrowser });
      // The title is kept out of the regular section flow through SkipSection.
      Cells.Add(new FormCell.Section(0, false, "") { SkipSection = true }, new List<FormCell>() { Title });

    }

    /// <summary>
    /// Narrow layout for an existing request. Compared with the new-request layout, customer and
    /// contract share a section, status and priority get their own, and branches, devices and
    /// categories move below the people and time sections.
    /// </summary>
    protected void EditRequestMin()
    {
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Relation });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { RequestCompletion });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { CustomerTestResult });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { ClaimStatusResult });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Customer, Contract });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Description });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Status, Priority });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Response, CompletionFrom, Completion });

      // Solver GROUO
      var list = new List<FormCell> { Solver, ReactionSolver };
      // Same solver-group rule as for new requests: the group cell is inserted first.
      if (PrilatixApp.Config.GlobalSettings.request.use_solver_group)
      {
        list.Insert(0, SolverGroup);
      }
      Cells.Add(new FormCell.Section(0, false, ""), list);

      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { AssistantSolver });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { DesiredTime, Assign, AltSolution });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Branches, Places });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Devices });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Type, CatArea, CatArea2nd });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { ResponsiblePerson, UserEnteredBy, Applicant });
      var more_section = new List<FormCell>() { Tags, Visibility, Kind};
      Cells.Add(new FormCell.Section(0, false, ""), more_section);
      var more_section2 = new List<FormCell> { CloseReason, Cause, Methods, Weight };
      Cells.Add(new FormCell.Section(0, false, ""), more_section2);
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Solution, SolverNote });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { AttachmentBrowser });
      // As in every layout, the title goes into the skipped section.
      Cells.Add(new FormCell.Section(0, false, "") { SkipSection = true }, new List<FormCell>() { Title });
    }

    /// <summary>
    /// Wide layout for a new request. Contract shares a section with branches and places, and
    /// Assign and AltSolution join the people section instead of the time section.
    /// </summary>
    protected void NewRequestFull()
    {

      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Relation });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { RequestCompletion });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { CustomerTestResult });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { ClaimStatusResult });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Customer });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Description });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Contract, Branches, Places });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Devices });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Type, CatArea, CatArea2nd, Status, Priority });

      var sections = new List<FormCell>() { Response, CompletionFrom, Completion };

      Cells.Add(new FormCell.Section(0, false, ""), sections);

      // Solver GROUO
      var list = new List<FormCell> { Solver, ReactionSolver };
      // With solver groups on, the group cell leads the solver section.
      if (PrilatixApp.Config.GlobalSettings.request.use_solver_group)
      {
        list.Insert(0, SolverGroup);
      }
      Cells.Add(new FormCell.Section(0, false, ""), list);

      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { AssistantSolver, DesiredTime });

      var entered_by_list = new List<FormCell>() { ResponsiblePerson, UserEnteredBy, Applicant, Assign, AltSolution };

      Cells.Add(new FormCell.Section(0, false, ""), entered_by_list);

      // Tags get a section of their own in the wide layouts.
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Tags });

      var list2 = new List<FormCell> { Visibility, Kind, CloseReason, Cause, Methods, Weight };
      Cells.Add(new FormCell.Section(0, false, ""), list2);


      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Solution, SolverNote });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { AttachmentBrowser });
      Cells.Add(new FormCell.Section(0, false, "") { SkipSection = true }, new List<FormCell>() { Title });

    }

    /// <summary>
    /// Wide layout for an existing request. Several sections are created with true as the second
    /// Section argument, and customer, status, priority, solver, solver group and response time are
    /// placed with the title in the skipped section instead of the regular grid.
    /// </summary>
    protected void EditRequestFull()
    {
      Cells.Add(new FormCell.Section(0, true, ""), new List<FormCell>() { Relation });
      Cells.Add(new FormCell.Section(0, true, ""), new List<FormCell>() { RequestCompletion });
      Cells.Add(new FormCell.Section(0, true, ""), new List<FormCell>() { CustomerTestResult });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { ClaimStatusResult });

      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Description });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Contract, Branches, Places });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Devices });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Type, CatArea, CatArea2nd });

      // Assistant solver and reaction solver share a section here; the main solver is in the
      // skipped section.
      Cells.Add(new FormCell.Section(0, true, ""), new List<FormCell>() { AssistantSolver, ReactionSolver });

      var capeTimes = new List<FormCell> { CompletionFrom, Completion, DesiredTime, Assign, AltSolution };

      var capeUsers = new List<FormCell> { ResponsiblePerson, UserEnteredBy, Applicant };

      Cells.Add(new FormCell.Section(0, false, ""), capeUsers);
      Cells.Add(new FormCell.Section(0, false, ""), capeTimes);

      Cells.Add(new FormCell.Section(0, true, ""), new List<FormCell>() { Tags });

      var list2 = new List<FormCell> { Visibility, Kind, CloseReason, Cause, Methods, Weight };

      Cells.Add(new FormCell.Section(0, false, ""), list2);


      Cells.Add(new FormCell.Section(0, true, ""), new List<FormCell>() { Solution, SolverNote });
      Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { AttachmentBrowser });
      // Customer, Status, Priority, Solver, SolverGroup and Response are still built as cells, but
      // only within this SkipSection group.
      Cells.Add(new FormCell.Section(0, false, "") { SkipSection = true }, new List<FormCell>() { Title, Customer, Status, Priority, Solver, SolverGroup, Response });

    }

    /// <summary>
    /// Read access for the solver list built by InitRequestSolvers; it may be null before that
    /// method has run.
    /// </summary>
    public List<InovaObject> RequestSolvers { get => requestSolvers; }

    #endregion

    ~RequestBasicManager()
    {
    }

    /// <summary>
    /// Drops the references to the loaded lists, settings and SLA data, then lets the base class
    /// release its own resources.
    /// </summary>
    public override void Dispose()
    {
      priorities = null;
      catTypes = null;
      catAreas = null;
      catAreas2nd = null;
      solvers = null;
      requestSolvers = null;
      requestSolverGroups = null;
      notificationDataSet = null;
      closeReasons = null;
      enteredByUsers = null;
      applicants = null;
      branches = null;
      places = null;
      visibility = null;
      company = null;
      catSettings = null;
      catData = null;
      catData2nd = null;
      sla = null;
      business_days = null;
      holidays = null;
      base.Dispose();
    }


    /// <summary>
    /// Decides whether the SLA data must be reloaded and, as a side effect, stores the current key.
    /// Any of these triggers a reload: no SLA yet, an SLA id different from the stored one, or a
    /// changed effective category, type or priority. Example: stored category 12, type 3, priority
    /// 2; the user changes the priority to 4, so the method returns true and stores priority 4. A
    /// second call with nothing changed returns false, unless the SLA is still null.
    /// </summary>
    private bool LoadSLA()
    {
      bool load = false;

      if (sla == null)
      {
        load = true;
      }
      if (sla != null && sla.id != last_sla_id)
      {
        load = true;
      }
      // The effective category is the second-level one when set, otherwise the first-level one.
      // Example: cat_area_id 5 and cat_area_2nd_id 12 give 12; cat_area_2nd_id 0 gives 5.
      int catArea = (request.cat_area_2nd_id > 0) ? request.cat_area_2nd_id : request.cat_area_id;
      if (catArea != last_sla_cat_area)
      {
        load = true;
      }
      if (request.cat_type_id != last_sla_cat_type)
      {
        load = true;
      }
      if (request.req_priority != last_sla_priority)
      {
        load = true;
      }
      // Keys are stored even when nothing changed, so the next call compares against this state.
      last_sla_id = (sla == null) ? 0 : sla.id;
      last_sla_cat_area = catArea;
      last_sla_cat_type = request.cat_type_id;
      last_sla_priority = request.req_priority;

      return load;
    }

    /// <summary>
    /// Loads the SLA for the current request, then its business days, holidays and priority list,
    /// binds the priorities to the Priority cell, and lets LoadTimes compute due dates and edit
    /// rights. Returns at once when LoadSLA reports no change in SLA, category, type or priority.
    /// </summary>
    private void InitSLA()
    {
      if (!LoadSLA())
      {
        return;
      }
      // The SLA returned for the request may differ from the previous one, so the key fields are
      // stored again from it.
      sla = SlaManager.Get(request);
      last_sla_id = sla.id;
      last_sla_cat_area = (request.cat_area_2nd_id > 0) ? request.cat_area_2nd_id : request.cat_area_id;
      last_sla_cat_type = request.cat_type_id;
      last_sla_priority = request.req_priority;

      // Without business days the SLA times cannot be computed, so the load stops with a
      // translated CustomException before any priorities are bound.
      business_days = SlaManager.GetBussinessDays(request);
      if (business_days == null)
      {
        throw new CustomException()
        {
          CustomMessage = Language.Translate("prilatix_wrong_sla_bd")
        };
      }
      holidays = SlaManager.GetHolidays(request);
      priorities = SlaManager.Priorities(sla.id, request);
      Priority.View.DataSet = priorities;

      // Default priority for a fresh request not created from a catalog. The priority is reset to
      // 0, then the first item whose settings JSON has _default true is taken. Example: items 1,
      // 2, 3 where only 2 is flagged default give req_priority 2; with no flagged item it stays 0.
      if (request.mobile_sync == Enums.ObjectStatus.New && request.CatalogData == null)
      {
        request.req_priority = 0;
        foreach (InovaObject item in priorities)
        {
          try
          {
            // The settings are read as a JSON string; a bad JSON makes settings null, and any
            // other failure, such as a missing key, is skipped by the outer catch so the loop
            // moves to the next item.
            string set = ((dynamic)item.customFields)["settings"].ToString();
            Prilatix.GlobalSettings.Request.CatArea.Enums.Item.Settings settings = null;
            try
            {
              settings = JsonConvert.DeserializeObject<GlobalSettings.Request.CatArea.Enums.Item.Settings>(set);
            }
            catch { settings = null; }
            if (settings != null)
            {
              if (settings._default)
              {
                request.req_priority = (int)item.id;
                break;
              }
            }
          }
          catch { }
        }
      }

      // The priority list is refreshed on the UI thread; LoadTimes then works from the
      // req_priority chosen above.
      UIThread(Priority.View.LoadData);
      LoadTimes();

      initSla = true;
    }

    /// <summary>
    /// Fills the SLA due dates of a new request from its priority and decides whether the four date
    /// cells may be edited. For a new request, each date is computed by SlaManager.SetSlaTime from
    /// the current time, the type and value stored on the priority item, the business days and the
    /// holidays. Both the *_sla value and the editable date are set to the same result.
    /// </summary>
    private void LoadTimes()
    {
      // The priority item matching req_priority; null when the request's priority is not in the
      // list, which skips the date computation and leaves update at true.
      var priority = SlaManager.PriorityFromEnum(priorities, request.req_priority);
      if (request.mobile_sync == Enums.ObjectStatus.New && priority != null)
      {
        // The start time is taken once, so all four dates are computed from the same instant.
        DateTime now = DateTime.Now;

        UIThread(() =>
        {
          DateTime due_date_sla;
          try
          {
            // Each date has its own try: a missing customFields key, a failed cast or a null
            // SetSlaTime result leaves that one date as it was without stopping the others.
            due_date_sla = SlaManager.SetSlaTime(Assign, now, (int)priority.customFields["assign_type"], (int)priority.customFields["assign_value"], business_days, holidays).Value;
            request.assign_due_date_sla = due_date_sla;
            request.assign_due_date = due_date_sla;
          }
          catch { }
          try
          {
            due_date_sla = SlaManager.SetSlaTime(AltSolution, now, (int)priority.customFields["close_as_type"], (int)priority.customFields["close_as_value"], business_days, holidays).Value;
            request.req_as_due_date_sla = due_date_sla;
            request.req_as_due_date = due_date_sla;
          }
          catch { }
          try
          {
            due_date_sla = SlaManager.SetSlaTime(Completion, now, (int)priority.customFields["close_type"], (int)priority.customFields["close_value"], business_days, holidays).Value;
            request.req_due_date_sla = due_date_sla;
            request.req_due_date = due_date_sla;
          }
          catch { }
          try
          {
            due_date_sla = SlaManager.SetSlaTime(Response, now, (int)priority.customFields["response_type"], (int)priority.customFields["response_value"], business_days, holidays).Value;
            request.reaction_due_date_sla = due_date_sla;
            request.reaction_due_date = due_date_sla;
          }
          catch { }
        });
      }

      // Edit rights for the date cells follow the priority's update_type: all users, admins only
      // (Is_admin) or operators (Is_operator). Other update_type values keep the default true.
      bool update = true;
      if (priority != null)
      {
        switch ((int)priority.customFields["update_type"])
        {
          case (int)Enums.PriorityUpdateType.all:
            update = true;
            break;
          case (int)Enums.PriorityUpdateType.admin:
            update = PrilatixApp.Config.User.Is_admin;
            break;
          case (int)Enums.PriorityUpdateType.operators:
            update = PrilatixApp.Config.User.Is_operator;
            break;
          case (int)Enums.PriorityUpdateType.operatorsAndAdmins:
            update = PrilatixApp.Config.User.Is_operator;
            break;
        }
      }
      // The && binds tighter than ||, so this reads the controller's last state when one is
      // attached and the local lastState otherwise. A request whose last state is 80 gets
      // read-only dates.
      if (controller != null && controller.lastState == 80 || (controller == null && lastState == 80))
      {
        update = false;
      }
      // A read-only form also locks the four date cells, with the same controller-or-local split
      // as above.
      if (controller != null && controller.ReadOnly || (controller == null && ReadOnly == true))
      {
        update = false;
      }

      // Only cells whose views are already initialised are switched, so this can run before the
      // form is built.
      UIThread(() =>
      {
        if (Assign.Inited)
          Assign.ViewEnabled = update;
        if (AltSolution.Inited)
          AltSolution.ViewEnabled = update;
        if (Completion.Inited)
          Completion.ViewEnabled = update;
        if (Response.Inited)
          Response.ViewEnabled = update;
      });
    }

    /// <summary>
    /// Chooses the category configuration, builds both category lists and their defaults. The
    /// global configuration is used unless the request's company has catarea_settings whose
    /// enumCatAreas.useOwn is 1; then both levels come from the company's JSON. The company is
    /// fetched again only when the cached one belongs to a different id.
    /// </summary>
    private void InitCatData()
    {
      catData = PrilatixApp.Config.GlobalSettings.request.enumCatAreas;
      catData2nd = PrilatixApp.Config.GlobalSettings.request.enumCatAreas2nd;
      if (company == null || company.id != request.id_company)
      {
        company = PrilatixRepository.GetItem<Company>(request.id_company);
      }
      if (company != null && !string.IsNullOrEmpty(company.catarea_settings))
      {
        // The company JSON has the shape of the global request settings; only its two category
        // sections are used.
        Prilatix.GlobalSettings.Request s = JsonConvert.DeserializeObject<Prilatix.GlobalSettings.Request>(company.catarea_settings);
        Prilatix.GlobalSettings.Request.CatArea c = s.enumCatAreas;
        if (c.useOwn == 1)
        {
          catData = c;
          catData2nd = s.enumCatAreas2nd;
        }
      }
      // The first level must be built before the second, because InitCat2nd reads
      // request.cat_area_id and the same catData.
      InitCat1st();
      InitCat2nd();
    }

    /// <summary>
    /// Loads request types and records a default. An item's "default" value is read only when it is
    /// a bool; failures on single items are ignored, and the loop does not stop at the first match,
    /// so later items can still set defaultCatType.
    /// </summary>
    private void InitCatType()
    {
      catTypes = EnumManager.RequestTypes(request.cat_type_id, true);
      bool? def = false;
      foreach (var cat in catTypes)
      {
        try
        {
          if (((dynamic)cat.customFields)["default"] is bool)
          {
            def = (bool?)((dynamic)cat.customFields)["default"];
          }
          if ((def != null) && (bool)def)
          {
            defaultCatType = (int)cat.id;
          }
        }
        catch { }
      }
    }

    /// <summary>
    /// Builds the first-level category list and finds its default. When the request comes from a
    /// catalog whose cat_area_id entry has restrict "limited", only enum items whose ids are in
    /// "allowed" are kept. Example: allowed [3, 7] with enum ids 3, 5 and 7 keeps 3 and 7. The
    /// first item with settings flagged _default sets defaultCatArea and ends the method; no match
    /// gives 0, and any exception gives an empty list and 0.
    /// </summary>
    private void InitCat1st()
    {
      try
      {
        List<GlobalSettings.Request.CatArea.Enums.Item> useEnum = null;
        if (request.CatalogData != null)
        {
          var catAreaToken = request.CatalogData.GetValue("cat_area_id");
          // A catalog without a cat_area_id entry leaves data null, so no limit is applied and the
          // full enum list is used.
          RequestCatalog.BaseParams data = catAreaToken == null ? null : JsonConvert.DeserializeObject<RequestCatalog.BaseParams>(catAreaToken.ToString());
          if (data != null && data.restrict == "limited")
          {
            var allowedList = data.allowed;
            useEnum = catData.enumList.enums.Where(arg => allowedList.Contains(arg.id)).ToList();
          }
        }
        // EnumManager.RequestCatAreas is called with 0 here and with the selected first-level id
        // in InitCat2nd.
        catAreas = EnumManager.RequestCatAreas(0, useEnum ?? catData.enumList.enums);
        foreach (var cat in catAreas)
        {

          GlobalSettings.Request.CatArea.Enums.Item.Settings settings = null;
          try
          {
            // Settings may already be a typed object in customFields or still a JSON string; the
            // typed object is used first, the string is parsed otherwise. Any failure makes
            // settings null for that item.
            var ownSettings = cat.customFields["settings"] as GlobalSettings.Request.CatArea.Enums.Item.Settings;
            if (ownSettings != null)
            {
              settings = ownSettings;
            }
            else
            {
              settings = JsonConvert.DeserializeObject<GlobalSettings.Request.CatArea.Enums.Item.Settings>(
                (string)cat.customFields["settings"]);
            }
          }
          catch { settings = null; }
          if (settings != null)
          {
            if (settings._default)
            {
              defaultCatArea = (int)cat.id;
              return;
            }
          }
        }
        defaultCatArea = 0;
      }
      catch (Exception)
      {
        defaultCatArea = 0;
        catAreas = new List<InovaObject>();
      }
    }

    /// <summary>
    /// Builds the second-level list for the selected first-level category and finds its default, in
    /// the same way as InitCat1st. With no first-level category selected, the list is empty and the
    /// method returns at once.
    /// </summary>
    private void InitCat2nd()
    {
      try
      {
        if (request.cat_area_id == 0)
        {
          catAreas2nd = new List<InovaObject>();
          return;
        }
        List<GlobalSettings.Request.CatArea.Enums.Item> useEnum = null;
        if (request.CatalogData != null)
        {
          // Unlike InitCat1st, the cat_area_id entry is read without a null check; if it is
          // missing, the exception falls to the outer catch, which leaves an empty list and a 0
          // default.
          RequestCatalog.BaseParams data = JsonConvert.DeserializeObject<RequestCatalog.BaseParams>(request.CatalogData.GetValue("cat_area_id").ToString());
          if (data.restrict == "limited")
          {
            try
            {
              // allowed2nd is a JSON object keyed by "parent_" plus the first-level id, each
              // holding an array of allowed second-level ids. Example: cat_area_id 4 and
              // {"parent_4": [10, 11]} keep items 10 and 11. A parse failure or missing key leaves
              // useEnum null, so no limit is applied.
              var jParsed = Newtonsoft.Json.Linq.JObject.Parse(data.allowed2nd);
              var allowed2ndList = jParsed.GetValue("parent_" + request.cat_area_id.ToString()).Values<int>().ToList<int>();
              useEnum = catData.enumList.enums.Where(arg => allowed2ndList.Contains(arg.id)).ToList();
            }
            catch { }
          }
        }
        // The second level is drawn from catData's enum list, with the selected first-level id
        // passed to EnumManager.RequestCatAreas.
        catAreas2nd = EnumManager.RequestCatAreas(request.cat_area_id, useEnum ?? catData.enumList.enums);
        foreach (var cat in catAreas2nd)
        {

          GlobalSettings.Request.CatArea.Enums.Item.Settings settings = null;
          try
          {
            var ownSettings = cat.customFields["settings"] as GlobalSettings.Request.CatArea.Enums.Item.Settings;
            if (ownSettings != null)
            {
              settings = ownSettings;
            }
            else
            {
              settings = JsonConvert.DeserializeObject<GlobalSettings.Request.CatArea.Enums.Item.Settings>(
                (string)cat.customFields["settings"]);
            }
          }
          catch { settings = null; }
          if (settings != null)
          {
            if (settings._default)
            {
              defaultCatArea2nd = (int)cat.id;
              return;
            }
          }
        }
        defaultCatArea2nd = 0;
      }
      catch
      {
        defaultCatArea2nd = 0;
        catAreas2nd = new List<InovaObject>();
      }
    }

    /// <summary>
    /// Binds the first-level list to CatArea and makes the request's category valid for it. A
    /// category that is 0 or absent from the list is replaced by the default. Example: list ids {2,
    /// 5}, request id 9 and default 5 give request.cat_area_id 5. The second level is then rebuilt,
    /// because its list depends on the first-level id just settled.
    /// </summary>
    private void LoadCat1st()
    {
      CatArea.View.DataSet = catAreas;

      if (catAreas.Select(arg1 => (int)arg1.id).ToList().Contains(request.cat_area_id) && request.cat_area_id != 0)
      {
        CatArea.View.Data = request.cat_area_id;
      }
      else
      {
        request.cat_area_id = defaultCatArea;
        CatArea.View.Data = defaultCatArea;
      }
      // The view reload is posted to the UI thread, while the data set and value are assigned
      // directly.
      UIThread(() =>
      {
        CatArea.View.LoadData();
      });
      InitCat2nd();
      LoadCat2nd();
    }

    /// <summary>
    /// Binds the second-level list to CatArea2nd. A second-level id of 0 or one absent from the
    /// list is replaced in the request by defaultCatArea2nd, which may itself be 0.
    /// </summary>
    private void LoadCat2nd()
    {
      CatArea2nd.View.DataSet = catAreas2nd;

      if (catAreas2nd.Select(arg1 => (int)arg1.id).ToList().Contains(request.cat_area_2nd_id) && request.cat_area_2nd_id != 0)
      {
        CatArea2nd.View.Data = request.cat_area_2nd_id;
      }
      else
      {
        request.cat_area_2nd_id = defaultCatArea2nd;

        CatArea2nd.View.Data = defaultCatArea2nd;
      }

      UIThread(() =>
      {
        CatArea2nd.View.LoadData();
      });
    }

    /// <summary>
    /// Reads the settings of the effective category (second level when cat_area_2nd_id &gt; 0, else
    /// first level) and derives the device filters from them. A missing category makes the [0]
    /// index throw, which leaves catSettings null. deviceStatus 1 or 2 uses the category's main
    /// groups and types; 3 sets empty lists, a state in which the Devices cell is disabled;
    /// otherwise, including null settings, the global device configuration applies.
    /// </summary>
    private void InitCatSettings()
    {
      catSettings = null;
      if (request.cat_area_2nd_id <= 0)
      {
        try
        {
          // The settings may be stored as a typed object or as a JSON string, as in InitCat1st.
          var cas = catAreas.Where(arg1 => (int)arg1.id == request.cat_area_id).ToList()[0];
          var ownSettings = cas.customFields["settings"] as GlobalSettings.Request.CatArea.Enums.Item.Settings;
          if (ownSettings != null)
          {
            catSettings = ownSettings;
          }
          else
          {
            catSettings = JsonConvert.DeserializeObject<GlobalSettings.Request.CatArea.Enums.Item.Settings>(
             (string)cas.customFields["settings"]);
          }
        }
        catch
        {
          catSettings = null;
        }
      }
      else
      {
        try
        {
          var cas = catAreas2nd.Where(arg1 => (int)arg1.id == request.cat_area_2nd_id).ToList()[0];
          var ownSettings = cas.customFields["settings"] as GlobalSettings.Request.CatArea.Enums.Item.Settings;
          if (ownSettings != null)
          {
            catSettings = ownSettings;
          }
          else
          {
            catSettings = JsonConvert.DeserializeObject<GlobalSettings.Request.CatArea.Enums.Item.Settings>(
             (string)cas.customFields["settings"]);
          }
        }
        catch
        {
          catSettings = null;
        }
      }
      // deviceStatus 2 also makes the Devices cell required, through its RequiredFunc.
      if (catSettings != null)
      {
        if (catSettings.deviceStatus == 1 || catSettings.deviceStatus == 2)
        {
          allowedMaingroups = catSettings.maingroups;
          allowedCiTypes = catSettings.GetAllowedTypes();
          return;
        }
      }
      if (catSettings != null && catSettings.deviceStatus == 3)
      {
        allowedMaingroups = new List<int>();
        allowedCiTypes = new List<int>();
        return;
      }
      allowedMaingroups = PrilatixApp.Config.GlobalSettings.request.device.maingroup;
      allowedCiTypes = PrilatixApp.Config.GlobalSettings.request.device.GetAllowedTypes();
    }

    /// <summary>
    /// Category settings must be refreshed before the solver lists, because both the online and the
    /// offline solver filtering take catSettings. InitRequestSolvers is not awaited, so its view
    /// reloads may come after this refresh.
    /// </summary>
    private void CatChanged()
    {
      InitCatSettings();
      InitRequestSolvers();
      UIThread(RefreshContent);
    }

    /// <summary>
    /// Rebuilds the solver and solver-group lists for the request's company and effective category.
    /// Online, the request runs on Task.Run, calls the portal API, adds preselected, locked or
    /// current entries that the server left out, and passes the result through RequestSolverManager
    /// for filtering. Any exception, or no internet access, falls back to
    /// InitRequestSolvers_offline. Afterwards the solver-related views that are enabled are
    /// reloaded on the UI thread.
    /// </summary>
    public async System.Threading.Tasks.Task InitRequestSolvers()
    {

      if(InternetAccess.HasInternetAccess)
      {
        await System.Threading.Tasks.Task.Run(() =>
        {
          try
          {
            // The effective category again prefers the second level. Example: cat_area_id 4 and
            // cat_area_2nd_id 9 give 9.
            int catArea = request.cat_area_id;
            if (request.cat_area_2nd_id > 0)
            {
              catArea = request.cat_area_2nd_id;
            }
            requestSolvers = new List<InovaObject>();
            if (PrilatixApp.Config.GlobalSettings.request.use_solver_group)
            {
              requestSolverGroups = new List<InovaObject>();

              // Query example for company 12, a new request, cat_area_id 4 and cat_area_2nd_id 9:
              // "api/request/solvergroup?companyId=12&fieldset=select&catArea=9&catArea2=9", since
              // both parameters take the effective category. An existing request also adds
              // "&itemId=" with its id.
              string parameters = "";
              if (request.mobile_sync != Enums.ObjectStatus.New)
              {
                parameters += "&itemId=" + request.id.ToString();
              }

              if (request.cat_area_id > 0)
              {
                parameters += "&catArea=" + catArea.ToString();
              }

              if (request.cat_area_2nd_id > 0)
              {
                parameters += "&catArea2=" + catArea.ToString();
              }

              var result = ApiPortal.GetFullResponse<List<User>>("api/request/solvergroup?companyId=" + request.id_company.ToString() + "&fieldset=select" + parameters);

              // A null response or null data gives an empty group list instead of null.
              requestSolverGroups = result?.Data?.Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();
              if (requestSolverGroups == null)
              {
                requestSolverGroups = new List<InovaObject>();
              }

              // A preselected group that the server did not list is written into the request and
              // appended from the local repository when found there.
              if (result != null && result.preselected_solver_group_id > 0)
              {
                var availableSG = requestSolverGroups.Select(arg1 => (int)arg1.id).ToList();
                if (!availableSG.Contains(result.preselected_solver_group_id))
                {
                  request.solver_group_id = result.preselected_solver_group_id;
                  User gItem = PrilatixRepository.GetItem<User>(result.preselected_solver_group_id);
                  if (gItem != null)
                  {
                    requestSolverGroups.Add(new InovaObject() { id = gItem.id, value = gItem.name });
                  }
                }
              }

              var availableSG2 = requestSolverGroups.Select(arg1 => (int)arg1.id).ToList();
              // For a request not created from a catalog (catalog_id 0), the group it already has
              // is kept in the list, so the view can still show it.
              if (!availableSG2.Contains(request.solver_group_id) && request.catalog_id == 0)
              {
                User gItem = PrilatixRepository.GetItem<User>(request.solver_group_id);
                if (gItem != null)
                {
                  requestSolverGroups.Add(new InovaObject() { id = gItem.id, value = gItem.name });
                }
              }
              // SolverGroupOn returns the filtered groups and the matching solvers as a pair; both
              // lists are replaced from it.
              var x = RequestSolverManager.SolverGroupOn(request, catSettings, requestSolverGroups, solverLocked);
              requestSolverGroups = x.Item1;
              requestSolvers = x.Item2;

            }
            else
            {

              // Query example for company 12, category 9, group 3 and missed-reaction solver 7:
              // "api/request/solver/customer/12/cat-area/9?fieldset=list&fromGroup=3&exceptUser=7".
              // Parameters whose values are 0 are left out.
              string parameters = "";
              if (request.solver_group_id > 0)
              {
                parameters += "&fromGroup=" + request.solver_group_id.ToString();
              }
              if (request.reaction_missed_id_solver > 0)
              {
                parameters += "&exceptUser=" + request.reaction_missed_id_solver.ToString();
              }

              var result = ApiPortal.GetFullResponse<List<User>>("api/request/solver/customer/" + request.id_company.ToString() + "/cat-area/" + catArea.ToString() + "?fieldset=list" + parameters);
              requestSolvers = result?.Data?.Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();

              if (requestSolvers == null)
              {
                requestSolvers = new List<InovaObject>();
              }

              // A server-preselected solver missing from the list is appended from the local
              // repository; unlike the group case, the request's solver is not changed.
              if (result != null && result.preselected_solver_id > 0)
              {
                var availableSC = requestSolvers.Select(arg1 => (int)arg1.id).ToList();
                if (!availableSC.Contains(result.preselected_solver_id))
                {
                  User uItem = PrilatixRepository.GetItem<User>(result.preselected_solver_id);
                  if (uItem != null)
                  {
                    requestSolvers.Add(new InovaObject() { id = uItem.id, value = uItem.name });
                  }
                }
              }
              // The solver held when the request was opened is put back from the base solvers
              // list, so an existing assignment stays selectable.
              if (solverLocked != 0)
              {
                var availableSC = requestSolvers.Select(arg1 => (int)arg1.id).ToList();
                if (!availableSC.Contains(solverLocked))
                {
                  requestSolvers.AddRange(solvers.Where(arg1 => (int)arg1.id == solverLocked));
                }
              }
              var availableSC2 = requestSolvers.Select(arg1 => (int)arg1.id).ToList();
              // For a request not created from a catalog, its current solver is appended from the
              // repository when missing.
              if (!availableSC2.Contains(request.id_solver) && request.catalog_id == 0)
              {
                User uItem = PrilatixRepository.GetItem<User>(request.id_solver);
                if (uItem != null)
                {
                  requestSolvers.Add(new InovaObject() { id = uItem.id, value = uItem.name });
                }
              }

              requestSolvers = RequestSolverManager.SolverGroupOff(request, catSettings, requestSolvers, solverLocked);
            }

          }
          catch
          {
            // Any failure while calling or reading the API falls back to the locally filtered
            // lists.
            InitRequestSolvers_offline();
          }

          // Runs after both the online and the fallback path, reloading only cells that are
          // enabled and already have a view.
          UIThread(() =>
          {
            if (SolverGroup.IsEnabled && SolverGroup.View != null)
            {
              SolverGroup.LoadAction(SolverGroup.View);
              SolverGroup.View.LoadData();
            }
            if (Solver.IsEnabled && Solver.View != null)
            {
              Solver.LoadAction(Solver.View);
              Solver.View.LoadData();
            }

            if (ReactionSolver.IsEnabled && ReactionSolver.View != null)
            {
              ReactionSolver.LoadAction(ReactionSolver.View);
              ReactionSolver.View.LoadData();
            }
          });

        });
      }
      else
      {
        InitRequestSolvers_offline();
      }

    }

    /// <summary>
    /// Builds solver lists from the locally loaded base list. Without category settings the base
    /// list is used unfiltered; otherwise RequestSolverManager filters it by category, group mode
    /// and locked solver. In group mode the base list holds solver groups, as loaded by
    /// InitSolvers.
    /// </summary>
    private void InitRequestSolvers_offline()
    {
      if (catSettings == null)
      {
        requestSolvers = solvers;
        return;
      }
      if (PrilatixApp.Config.GlobalSettings.request.use_solver_group)
      {
        var x = RequestSolverManager.SolverGroupOn(request, catSettings, solvers, solverLocked);
        requestSolverGroups = x.Item1;
        requestSolvers = x.Item2;
      } else
      {
        requestSolvers = RequestSolverManager.SolverGroupOff(request, catSettings, solvers, solverLocked);
      }

    }


    /// <summary>
    /// Loads the base list for the solver lists: solver groups when groups are on, solvers
    /// otherwise. The request's current group or solver id is passed as a one-item array.
    /// </summary>
    private void InitSolvers()
    {
      if (PrilatixApp.Config.GlobalSettings.request.use_solver_group)
      {
        solvers = InovaObjectManager.SolverGroups(new int[] { request.solver_group_id });
      }
      else
      {
        solvers = InovaObjectManager.Solvers(new int[] { request.id_solver }, true);
      }
    }

    /// <summary>
    /// Reloads the entered-by candidates. The list is reset first, then filled from the portal on a
    /// background task; any error or missing connection uses EnteredOffline. When enteredBy status
    /// is 3 and the request holds a free-text entered_by, that text is added as an item whose id
    /// and value are both the text, so the view can show it.
    /// </summary>
    private async System.Threading.Tasks.Task InitEnteredByUsers()
    {

      enteredByUsers = new List<InovaObject>();

      await System.Threading.Tasks.Task.Run(() =>
      {

        if (InternetAccess.HasInternetAccess)
        {
          try
          {
            // The portal returns users for the company; each becomes an item of user id and name.
            enteredByUsers = ApiPortal.Get<List<User>>("api/user/applicant/" + request.id_company.ToString()).Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();
          }
          catch
          {
            EnteredOffline();
          }
        }
        else
        {
          EnteredOffline();
        }
      });


      if (PrilatixApp.Config.GlobalSettings.request.enteredBy != null)
      {
        if (PrilatixApp.Config.GlobalSettings.request.enteredBy.status == 3 && !string.IsNullOrEmpty(request.entered_by))
        {
          enteredByUsers.Add(new InovaObject() { id = request.entered_by, value = request.entered_by });
        }
      }
      // The view may be absent, so both the cell's view and the cell are null-checked before
      // reloading.
      UIThread(()=> { UserEnteredBy?.View?.LoadData(); });

    }

    /// <summary>
    /// Reloads applicant candidates for the entered-by user and company, from the portal on a
    /// background task, or from ApplicantOffline on failure or without a connection.
    /// </summary>
    private async System.Threading.Tasks.Task InitApplicants()
    {
      applicants = new List<InovaObject>();
      await System.Threading.Tasks.Task.Run(() =>
      {
        if (InternetAccess.HasInternetAccess)
        {
          try
          {
            // Example: entered-by user 42 in company 12 calls "api/user/acceptant/42/12".
            applicants = ApiPortal.Get<List<User>>("api/user/acceptant/" + request.user_entered_by.ToString() + "/" + request.id_company.ToString()).Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();
          }
          catch
          {
            ApplicantOffline();
          }
        } else
        {
          ApplicantOffline();
        }
      });

      UIThread(() => { Applicant?.View?.LoadData(); });
    }

    /// <summary>
    /// The three notification values 0, 1 and 2 map to translated labels; the notify_* fields store
    /// these numbers.
    /// </summary>
    private void InitNotificationsDataSet()
    {
      notificationDataSet = new List<InovaObject>() {
        new InovaObject(){id=0, value = Language.Translate("prilatix_allowed") },
        new InovaObject(){id=1, value = Language.Translate("prilatix_blocked") },
        new InovaObject(){id=2, value = Language.Translate("prilatix_perm_blocked") }
      };
    }

    /// <summary>
    /// Close reasons for the request, passing its current close reason id to
    /// EnumManager.RequestCloseReasons.
    /// </summary>
    private void InitCloseReasons()
    {
      closeReasons = EnumManager.RequestCloseReasons(request.close_reason_id, true);
    }

    /// <summary>
    /// InitBranches and InitPlaces call GetCmdbCi with different first arguments, 5 and 4, for the
    /// request's company.
    /// </summary>
    private void InitBranches()
    {
      branches = InovaObjectManager.GetCmdbCi(5, request.id_company, true, "");
    }

    /// <summary>
    /// Places are narrowed by a raw SQL clause on branch_ci_id only when the Branches cell is
    /// enabled. Example: branch_id 8 adds " AND branch_ci_id =8"; a branch of 0 adds " AND
    /// branch_ci_id =0".
    /// </summary>
    private void InitPlaces()
    {
      if (Branches.IsEnabled == true)
      {
        places = InovaObjectManager.GetCmdbCi(4, request.id_company, true, " AND branch_ci_id =" + request.branch_id.ToString());
      }
      else
      {
        places = InovaObjectManager.GetCmdbCi(4, request.id_company, true, "");
      }
    }

    /// <summary>
    /// Reloads branches and, when the request's branch is not in the new list, resets the view's
    /// value to 0; request.branch_id itself is not changed here.
    /// </summary>
    public void ReloadBranches()
    {
      InitBranches();
      Branches.View.DataSet = branches;
      if (branches.Where(arg => (int)arg.id == request.branch_id).Count() <= 0)
      {
        Branches.View.Data = 0;
      }
      UIThread(Branches.View.LoadData);
    }

    /// <summary>
    /// Same as ReloadBranches for places, run after the branch changes so the place list follows
    /// the branch.
    /// </summary>
    public void ReloadPlaces()
    {
      InitPlaces();
      Places.View.DataSet = places;
      if (places.Where(arg => (int)arg.id == request.place_id).Count() <= 0)
      {
        Places.View.Data = 0;
      }
      UIThread(Places.View.LoadData);
    }

    /// <summary>
    /// For a new request, the "hidden" visibility option is removed unless the user may create
    /// internal requests; existing requests always get the full list.
    /// </summary>
    private void InitVisibility()
    {
      if (request.mobile_sync == Enums.ObjectStatus.New && !Acl.Access(Acl.Modules.request_internal, Acl.Action.Create, false))
      {
        visibility = EnumManager.RequestVisibility.Where(arg => (string)arg.id != "hidden").ToList();
      }
      else
      {
        visibility = EnumManager.RequestVisibility;
      }
    }

    /// <summary>
    /// Builds tag options from stored custom tags (slug "custom-tag", admin_id &gt; 0) and adds any
    /// selected tag not among them. This keeps tags created in the form, which carry negative ids,
    /// selectable.
    /// </summary>
    private void InitTags()
    {
      tags = PrilatixRepository.Query<Tag>("SELECT TAG.id, TAG.name FROM TAG WHERE TAG.slug = ? AND TAG.admin_id > 0", "custom-tag")
                            .Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();
      foreach (var item in request.selectedTags)
      {
        // Ids are compared through GetInt, so an id stored as a string or a long still matches the
        // same integer id.
        if (!tags.Any(arg => GetInt(arg.id) == GetInt(item.id)))
        {
          tags.Add(new InovaObject() { id = GetInt(item.id), value = item.name});
        }
      }
    }

    /// <summary>
    /// Data sets are rebuilt only when company, type, either category or priority differ between
    /// the old and new request. Any pair that is not two Request objects forces a rebuild.
    /// </summary>
    protected override bool ShoulInitDataSets(IListItem oldItem, IListItem newItem)
    {
      if (oldItem is Request old && newItem is Request _new)
      {
        if (old.id_company != _new.id_company) return true;
        if (old.cat_type_id != _new.cat_type_id) return true;
        if (old.cat_area_id != _new.cat_area_id) return true;
        if (old.cat_area_2nd_id != _new.cat_area_2nd_id) return true;
        if (old.priority != _new.priority) return true;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Loads every list the form needs, in an order with dependencies. Category data and settings
    /// come before the SLA and solver lists that read them. For an existing request the current
    /// solver is locked first, so the solver lists keep it. The solver, entered-by and applicant
    /// loaders are async and not awaited; they finish in the background and reload their own views.
    /// </summary>
    protected override void InitDataSets()
    {
      if (request.mobile_sync != Enums.ObjectStatus.New)
      {
        solverLocked = request.id_solver;
      }
      InitCatData();
      InitCatSettings();
      InitCatType();
      InitSLA();
      InitSolvers();
      InitRequestSolvers();
      InitNotificationsDataSet();
      InitCloseReasons();
      InitEnteredByUsers();
      InitApplicants();
      InitBranches();
      InitPlaces();
      InitVisibility();
      InitTags();
    }

    /// <summary>
    /// A picked file is appended to the request as an attachment holding only its path, and the
    /// form is refreshed so it shows up.
    /// </summary>
    protected override void AddFileAction(string path)
    {
      request.files.Add(new Attachment() { filename = path });
      RefreshContent();
    }

    /// <summary>
    /// Stores the assistant solvers and keeps the main solver out of them. The old and new lists
    /// are compared after sorting, so a reordered selection changes nothing. Example: main solver 7
    /// and selection [3, 7, 9] store [3, 9], put the cleaned list back into the view and show an
    /// alert. With main solver 0, an id 0 in the selection is kept, since mid + id_solver must be
    /// positive.
    /// </summary>
    private void CheckAssistentSolver(List<int> ids)
    {

      List<int> ls1 = request.other_solvers?.ToList<int>();
      ls1?.Sort();

      List<int> ls2 = ids?.ToList<int>();
      ls2?.Sort();

      if(ls1.SequenceEqual(ls2))
      {
        return;
      }

      var checkedIds = new List<int>();
      var found = false;
      foreach (var mid in ids)
      {
        if (mid == request.id_solver && (mid + request.id_solver) > 0)
        {
          found = true;
          continue;
        }

        checkedIds.Add(mid);
      }
      request.other_solvers = checkedIds;

      if (found == true)
      {
        AssistantSolver.View.Data = request.other_solvers;
        UIThread(() =>
        {
          AssistantSolver.View.LoadData();
          ShowAlertMsg(Language.Translate("prilatix_req_blocked_other_solver"), "");
        });
      }
    }

    /// <summary>
    /// Responsible persons are stored as given, with no filtering.
    /// </summary>
    private void CheckResponsiblePerson(List<int> ids)
    {
      request.responsible_person = ids;
    }


    /// <summary>
    /// Sections in this form are separated by spacing.
    /// </summary>
    public override DividerType SectionDivider { get => DividerType.Space; }

    Request _request;
    /// <summary>
    /// The request the form edits: the controller's object when a controller is attached, otherwise
    /// the copy in _request.
    /// </summary>
    public Request request
    {
      get
      {
        if (controller == null)
        {
          return _request;
        }
        return controller.Object as Request;
      }
    }

    /// <summary>
    /// RefItem is the base class's access point to the request; setting it stores the value in
    /// _request only, so it matters when no controller is attached.
    /// </summary>
    public override IListItem RefItem { get => request; protected set { _request = value as Request; } }



    #region Constructors

    /// <summary>
    /// Controller-backed form: request, last state and refreshes all come from the panel.
    /// </summary>
    public RequestBasicManager(RequestDetailPanel controller, StackLayout layout)
      : base(controller, layout)
    {
      this.controller = controller;
      this.layout = layout;
    }

    /// <summary>
    /// Standalone form on a bare request; the saved status is captured here as lastState, since
    /// there is no controller to read it from.
    /// </summary>
    public RequestBasicManager(Request _request)
    {
      this._request = _request;
      lastState = request.req_status;
    }

    #endregion

    /// <summary>
    /// With a controller the whole panel refreshes; otherwise the base form refreshes itself.
    /// </summary>
    public override void RefreshContent()
    {
      if (controller != null)
      {
        controller.RefreshContent();
        return;
      }
      base.RefreshContent();
    }

    /// <summary>
    /// Catalog data is loaded before the base class takes the item, so the category builders and
    /// IsDisabledByCatalog can use it during initialisation.
    /// </summary>
    public override System.Threading.Tasks.Task SetObject(IListItem item, bool resetHasChanged = false)
    {
      if (item is Request rq)
      {
        rq.LoadCatalogData();
      }
      return base.SetObject(item, resetHasChanged);
    }

    /// <summary>
    /// Decides from the request's catalog whether a field is locked. A field with no key, a request
    /// without catalog data, or a key missing from it is not locked. cat_area_2nd_id shares the
    /// cat_area_id entry. New requests check "insert", existing ones "update": 1 unlocks for
    /// everyone, 5 for admins, 2 for admins and operators, 4 for admins, operators and solvers, and
    /// any other value or a user outside the group locks it. Example: update 2 and a user who is
    /// only a solver give true.
    /// </summary>
    public static bool IsDisabledByCatalog(Request Object, FormCell item)
    {
      
      if (string.IsNullOrEmpty(item.key))
      {
        return false;
      }
      
      if (Object.CatalogData == null)
      {
        return false;
      }
      
      String value = item.key;
      if (item.key == "cat_area_2nd_id")
      {
        value = "cat_area_id";
      }
      
      var token = Object.CatalogData.GetValue(value);
      if (token == null)
      {
        return false;
      }
      
      RequestCatalog.BaseParams catData = JsonConvert.DeserializeObject<RequestCatalog.BaseParams>(token.ToString());
      
      if (Object.mobile_sync == Enums.ObjectStatus.New)
      {

        if(catData.insert == 1)
        {
          return false;
        }

        if (catData.insert == 5 && PrilatixApp.Config.User.Is_admin)
        {
          return false;
        }
        if (catData.insert == 2)
        {
          if(PrilatixApp.Config.User.Is_admin || PrilatixApp.Config.User.Is_operator)
          {
            return false;
          }
        }
        if (catData.insert == 4)
        {
          if(PrilatixApp.Config.User.Is_admin || PrilatixApp.Config.User.Is_operator || PrilatixApp.Config.User.Is_solver)
          {
            return false;
          }
        }
        return true;
      }

      if (catData.update == 1)
      {
        return false;
      }
      if (catData.update == 5 && PrilatixApp.Config.User.Is_admin)
      {
        return false;
      }
      if (catData.update == 2)
      {
        if (PrilatixApp.Config.User.Is_admin || PrilatixApp.Config.User.Is_operator)
        {
          return false;
        }
      }
      if (catData.update == 4)
      {
        if (PrilatixApp.Config.User.Is_admin || PrilatixApp.Config.User.Is_operator || PrilatixApp.Config.User.Is_solver)
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Prepares the views: marks the request's push notification as read when a controller is
    /// attached, arranges the narrow layout and caches the fields. A new request created from a
    /// catalog also gets an SLA load if none has run, since its priorities may depend on catalog
    /// values.
    /// </summary>
    public override void InitViews()
    {
      if (request != null && controller != null) PushNotification.SetRead("req_api", request.id, true);
      InitLayoutOrder();
      CacheFields();
      if (request.mobile_sync == Enums.ObjectStatus.New && request.CatalogData != null && !initSla)
      {
        InitSLA();
      }
    }

    /// <summary>
    /// Rebuilds all sections. The wide layouts are used only with more than one column outside a
    /// listing panel; ObjectStatus picks the new or edit variant.
    /// </summary>
    public override void ArrangeLayout(int maxCols, bool isListingPanel)
    {
      Cells = new Dictionary<FormCell.Section, List<FormCell>>();
      if (maxCols > 1 && !isListingPanel)
      {
        if (ObjectStatus == Enums.ObjectStatus.New)
        {
          NewRequestFull();
        }
        else
        {
          EditRequestFull();
        }
      }
      else
      {
        if (ObjectStatus == Enums.ObjectStatus.New)
        {
          NewRequestMin();
        }
        else
        {
          EditRequestMin();
        }
      }
    }

    /// <summary>
    /// When set, overrides the request's mobile_sync when choosing between the new and the edit
    /// layout.
    /// </summary>
    public Enums.ObjectStatus? ObjectStatusOverride { get; set; }
    public Enums.ObjectStatus ObjectStatus
    {
      get
      {
        if (ObjectStatusOverride != null)
        {
          return (Enums.ObjectStatus)ObjectStatusOverride;
        }
        return request.mobile_sync;
      }
    }
    /// <summary>
    /// Starts with the narrow layout: one column, as a listing panel.
    /// </summary>
    void InitLayoutOrder()
    {
      ArrangeLayout(1, true);
    }

    FormCell.Section _notificationsHeader;
    /// <summary>
    /// Section header for notifications, created once with a CellHeader view for the controller and
    /// layout.
    /// </summary>
    public FormCell.Section NotificationsHeader
    {
      get
      {
        if (_notificationsHeader == null)
        {
          _notificationsHeader = new FormCell.Section(1, true, Language.Translate("prilatix_notifications")) { View = new CellHeader(controller, layout) };
        }
        return _notificationsHeader;
      }
    }
    FormCell _title;
    /// <summary>
    /// Like every cell below, the title is created on first access and again whenever ForceReload
    /// is set. The title is required, and its save stores the text through NormalizedReqTitle and
    /// passes the stored value to OnTitleChanged.
    /// </summary>
    public FormCell Title
    {
      get
      {
        if (_title == null || ForceReload)
        {
          _title = new FormCell(controller)
          {
            key = "req_title",
            Enabled = () => { return true; },
            Required = true,
            CheckRequiredField = () =>
            {
              if (!string.IsNullOrEmpty(request.req_title)) return true;
              return false;
            },
            FieldValue = () =>
            {
              return request.req_title;
            },
            Title = Language.Translate("req_request_title_lbl"),
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).Data = request.req_title;
            },
            SaveAction = (object obj) =>
            {
              request.NormalizedReqTitle = (string)obj;
              OnTitleChanged(request.NormalizedReqTitle);
            },
            View = new RenlaVio.v2.Views.FormField.TitleField()
          };
        }
        return _title;
      }
    }

    FormCell _description;
    /// <summary>
    /// Required HTML description. FieldValue returns the converted text with newlines, carriage
    /// returns and spaces removed, so versions that differ only in those characters give the same
    /// value. It is read-only for existing requests when description_edit is off.
    /// </summary>
    public FormCell Description
    {
      get
      {
        if (_description == null || ForceReload)
        {
          _description = new FormCell(controller)
          {
            key = "req_text",
            Enabled = () => { return true; },
            Required = true,
            CheckRequiredField = () =>
            {
              if (!string.IsNullOrEmpty(request.req_text)) return true;
              return false;
            },
            FieldValue = () =>
            {
              return StringUtils.HtmlConvert(request.req_text).Replace("\n", "").Replace("\r", "").Replace(" ", "");
            },
            ReadOnly = (bool formReadOnly) =>
            {
              if (formReadOnly) return true;
              if (PrilatixApp.Config.GlobalSettings.request.description_edit == false && request.mobile_sync != Enums.ObjectStatus.New)
              {
                return true;
              }
              return false;
            },
            Title = Language.Translate("req_request_description_lbl"),
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).Data = request.req_text;
            },
            SaveAction = (object obj) =>
            {
              // The HTML view edits req_text directly; images in it are handled through the
              // attachment actions below.
              request.req_text = (string)obj;
            },
            View = new RenlaVio.v2.Views.FormField.HtmlField()
            {
              ImageUploadedAction = new Action<Attachment>((Attachment attachment) =>
              {
                // An image pasted into the description becomes a request attachment, other
                // listeners are told about the change, and the attachment browser shows a
                // translated notice with the file name and reloads.
                request.files.Add(attachment);
                NotificationManager.ObjectAttachmentsChanged?.Invoke(this, request);
                if (AttachmentBrowser.View is RenlaVio.v2.Views.FormField.AttachmentField attachField)
                {
                  UIThread(() =>
                  {
                    var fileNotification = Language.Translate("fileselecter_title") + ":\n";
                    fileNotification += "\n" + attachment.filename;
                    var parent = attachField.AttachmentBrowser.FindParent<RenlaVio.v2.Views.Detail.DetailView>();
                    if (parent != null)
                    {
                      parent.FileNotification = fileNotification;
                    }
                    attachField.AttachmentBrowser.LoadAttachmenets();
                  });
                }
              }),
              ImageRemovedAction = new Action<String>(async (String filehash) =>
              {
                // A removed image is found by its file hash. It is deleted and taken off the
                // request only when the attachment browser uses an AttachmentField and the delete
                // succeeds; the notice and reload follow on the UI thread.
                int index = request.files.FindIndex((Attachment arg) => arg.filehash == filehash);
                if (index >= 0)
                {
                  Attachment fileToRemove = request.files[index];
                  if (fileToRemove != null)
                  {

                    if (AttachmentBrowser.View is RenlaVio.v2.Views.FormField.AttachmentField attachField)
                    {
                      var delResult = await fileToRemove.Delete(false);
                      if (delResult)
                      {
                        request.files.RemoveAt(index);
                        UIThread(() =>
                        {
                          var fileNotification = Language.Translate("prilatix_notify_deleted") + ":\n";
                          fileNotification += "\n" + fileToRemove.filename;

                          var parent = attachField.AttachmentBrowser.FindParent<RenlaVio.v2.Views.Detail.DetailView>();
                          if (parent != null)
                          {
                            parent.FileNotification = fileNotification;
                          }
                          attachField.AttachmentBrowser.LoadAttachmenets();
                        });
                      }
                    }
                  }
                }
              }),
            }
          };
        }
        return _description;
      }
    }

    FormCell _customer;
    /// <summary>
    /// Required customer cell. It is read-only when a contract is set or the request marks the
    /// company read-only. Saving a different company resets the contract and cascades through
    /// categories, solvers, SLA, branches, places and the people lists.
    /// </summary>
    public FormCell Customer
    {
      get
      {
        if (_customer == null || ForceReload)
        {
          _customer = new FormCell(controller)
          {
            key = "id_company",
            Enabled = () => { return true; },
            Required = true,
            CheckRequiredField = () =>
            {
              if (request.id_company != 0) return true;
              return false;
            },
            FieldValue = () =>
            {
              return request.id_company;
            },
            Title = Language.Translate("customer"),
            ReadOnly = (bool formReadOnly) =>
            {
              if (formReadOnly) return true;
              if (request.id_rc > 0)
              {
                return true;
              }
              if (request.CompanyReadonly)
              {
                return true;
              }
              return false;
            },
            LoadAction = (object obj) =>
            {
              var taggs = new List<int>();
              if (PrilatixApp.Config.Tags != null && PrilatixApp.Config.Tags.Count > 0)
              {
                // The customer list is limited to companies tagged with a customer-type group
                // allowed for requests, including nested nodes. Without such a main tag the list
                // is not limited.
                foreach (var customerGroup in (PrilatixApp.Config.Tags.Where(arg => arg.slug == "customer-type" && arg.main_tag == 1).FirstOrDefault()?.nodes ?? new List<Tag>()).Where(arg => arg.request_add == "true").ToList())
                {
                  taggs.Add(customerGroup.id);
                  taggs.AddRange(Tag.GetAllNodes(customerGroup.nodes));
                }
              }
              else
              {
                // Without configured tag trees, every locally stored tag with request_add true
                // limits the list.
                taggs = PrilatixRepository.Query<Tag>("SELECT * FROM Tag WHERE request_add = ? ", true).Select(arg => arg.id).ToList();
              }
              string queryWhere = "";
              string queryOr = "";

              // Each tag becomes a LIKE test on tags_db for ";id;", combined by
              // PrilatixRepository.Or. Example: tags 4 and 9 give tests for '%;4;%' and '%;9;%'.
              // No tags leave queryWhere empty, so only active companies are filtered.
              foreach (var tagID in taggs)
              {
                queryOr = PrilatixRepository.Or(queryOr, "tags_db LIKE '%;" + tagID.ToString() + ";%'");
              }
              if (!string.IsNullOrEmpty(queryOr))
              {
                // The view receives a query description: table, columns, lookup condition, search
                // condition with the #searchfor# placeholder, ordering and key column. The
                // condition keeps companies with status 'A' and the tag filter; prependValue shows
                // the company name before the list loads.
                queryWhere = " AND (" + queryOr + ") ";
              }

              (obj as FormCell.IView).DataSet = new string[] { "Company", "id, name as value", "status='A' " + queryWhere + " AND id", "status='A' " + queryWhere + " AND (Company.alias LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name_nd LIKE '%#searchfor#%')", "ORDER BY name ASC", "id" };
              (obj as FormCell.IView).Data = request.id_company;
              (obj as FormCell.IView).prependValue = request.companyName;
            },
            SaveAction = async (object obj) =>
            {
              if (request.id_company != (int)obj)
              {
                // A new company clears the cached company name and the contract, since the old
                // contract belongs to the previous company.
                request.id_company = (int)obj;
                request.companyName = "";
                request.id_rc = 0;

                if (request.mobile_sync == Enums.ObjectStatus.New)
                {
                  if (PrilatixApp.Config.GlobalSettings.contract?.enabled == true)
                  {
                    if (PrilatixApp.Config.GlobalSettings.request.automatic_select_contract && PrilatixApp.Config.GlobalSettings.contract.enabled)
                    {
                      // For a new request with contracts and automatic selection on, a company
                      // with exactly one contract gets it selected; zero or several leave the
                      // contract empty.
                      var cnt = PrilatixRepository.Query<Contract>("SELECT * FROM Contract WHERE id_company = ?", request.id_company);
                      if(cnt?.Count == 1)
                      {
                        request.id_rc = cnt[0].id;
                        UIThread(() =>
                        {
                          Contract?.View?.LoadData();
                        });
                      }
                    }
                  }
                }

                // Without a controller, the customer name on the request is filled here from the
                // local company record.
                if (controller == null)
                {
                  var cmp = PrilatixRepository.GetItem<Company>(request.id_company);
                  request.company_name = cmp != null ? cmp.customer : "";
                  cmp = null;
                }
                // Order matters: solvers first, then category data for the new company, the
                // first-level list with its default, category settings and solver lists, and
                // finally the SLA for the new category.
                InitSolvers();
                InitCatData();
                LoadCat1st();
                CatChanged();
                InitSLA();
                UIThread(() =>
                {
                  try
                  {
                    // Category cells are made required again from the possibly company-specific
                    // settings; a missing configuration makes them optional.
                    CatArea.Required = catData.status == (int)calculated.formCell.requiredType.required;
                  }
                  catch
                  {
                    CatArea.Required = false;
                  }
                  try
                  {
                    CatArea2nd.Required = catData2nd.status == (int)calculated.formCell.requiredType.required;
                  }
                  catch
                  {
                    CatArea2nd.Required = false;
                  }
                  RefreshContent();
                  ReloadBranches();
                  ReloadPlaces();
                });
                // Applicant status 1 or 2 ties the applicant list to the company, so the list is
                // reloaded and the current applicant cleared.
                if (PrilatixApp.Config.GlobalSettings.request.applicant != null)
                {
                  if (PrilatixApp.Config.GlobalSettings.request.applicant.status > 0 && PrilatixApp.Config.GlobalSettings.request.applicant.status < 3)
                  {
                    InitApplicants();
                    Applicant.View.DataSet = applicants;
                    request.applicant = "";
                    Applicant.View.Data = 0;
                    UIThread(Applicant.View.LoadData);
                  }
                }
                // Any positive entered-by status reloads the entered-by users for the new company
                // and clears the selection.
                if (PrilatixApp.Config.GlobalSettings.request.userEnteredBy != null)
                {
                  if (PrilatixApp.Config.GlobalSettings.request.userEnteredBy.status > 0)
                  {

                    InitEnteredByUsers();
                    UserEnteredBy.View.DataSet = enteredByUsers;
                    request.user_entered_by = 0;
                    UserEnteredBy.View.Data = 0;
                    UIThread(UserEnteredBy.View.LoadData);
                  }
                }
              }
            },
            View = new RenlaVio.v2.Views.FormField.DbSelectField() { IconRef = "ico-customer" },

          };
        }
        return _customer;
      }
    }

    /// <summary>
    /// Master notification switch with values 0, 1 and 2. A change refreshes the form because the
    /// customer and SMS notification cells are enabled only while this is 0.
    /// </summary>
    public FormCell AllNotification
    {
      get
      {
        if (_allNotification == null || ForceReload)
        {
          _allNotification = new FormCell(controller)
          {
            key = "notify_block",
            Enabled = () =>
            {
              return true;
            },
            Required = false,
            Title = Language.Translate("prilatix_all_notifications"),
            FieldValue = () =>
            {
              return request.notify_block;
            },
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = notificationDataSet;
              (obj as FormCell.IView).Data = request.notify_block;
            },
            SaveAction = (object obj) =>
            {
              if ((int)obj != request.notify_block)
              {
                request.notify_block = (int)obj;
                RefreshContent();
              }
            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _allNotification;
      }
    }
    FormCell _allNotification;

    /// <summary>
    /// Customer notification setting, shown only while all notifications are allowed (notify_block
    /// 0).
    /// </summary>
    public FormCell CustomerNotification
    {
      get
      {
        if (_custromerNotification == null || ForceReload)
        {
          _custromerNotification = new FormCell(controller)
          {
            key = "notify_customer_block",
            Enabled = () =>
            {
              if (request.notify_block == 0) return true;
              return false;
            },
            Required = false,
            Title = Language.Translate("prilatix_customer_notifications"),
            FieldValue = () =>
            {
              return request.notify_customer_block;
            },
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = notificationDataSet;
              (obj as FormCell.IView).Data = request.notify_customer_block;
            },
            SaveAction = (object obj) =>
            {
              request.notify_customer_block = (int)obj;
            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _custromerNotification;
      }
    }
    FormCell _custromerNotification;

    /// <summary>
    /// SMS notification setting; it also needs the SMS connector enabled in the configuration.
    /// </summary>
    public FormCell SmsNotification
    {
      get
      {
        if (_smsNotification == null || ForceReload)
        {
          _smsNotification = new FormCell(controller)
          {
            key = "notify_sms_block",
            Enabled = () =>
            {
              if (request.notify_block == 0 && PrilatixApp.Config.Connectors.sms) return true;
              return false;
            },
            Required = false,
            Title = Language.Translate("prilatix_sms_notification"),
            FieldValue = () =>
            {
              return request.notify_sms_block;
            },
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = notificationDataSet;
              (obj as FormCell.IView).Data = request.notify_sms_block;
            },
            SaveAction = (object obj) =>
            {
              request.notify_sms_block = (int)obj;
            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _smsNotification;
      }
    }
    FormCell _smsNotification;

    /// <summary>
    /// Solver group cell, shown when solver groups are on, the ACL grants read access and, for new
    /// requests, the catalog does not lock it. It is required whenever solver groups are on.
    /// </summary>
    public FormCell SolverGroup
    {
      get
      {
        if (_solverGroup == null || ForceReload)
        {
          _solverGroup = new FormCell(controller)
          {
            key = "solver_group_id",
            Enabled = () =>
            {
              if (request.mobile_sync == Enums.ObjectStatus.New && IsDisabledByCatalog(request, SolverGroup)) return false;
              return Acl.Access(Acl.Modules.request_fields_solverGroupId, Acl.Action.Read, false)
                     && PrilatixApp.Config.GlobalSettings.request.use_solver_group;
            },
            CheckRequiredField = () =>
            {
              if (request.solver_group_id > 0) return true;
              return false;
            },
            ReadOnly = (bool formReadOnly) =>
            {
              // In group mode a request with no solver yet keeps the group editable, even on a
              // read-only form; this check runs before the read-only, catalog and status-12
              // checks.
              if (PrilatixApp.Config.GlobalSettings.request.use_solver_group && request.id_solver == 0) {
                return false;
              }
              if (formReadOnly) return true;
              if(IsDisabledByCatalog(request, SolverGroup)) return true;
              if(request.req_status == 12) return true;
              return false;
            },
            Required = PrilatixApp.Config.GlobalSettings.request.use_solver_group,
            Title = Language.Translate("prilatix_req_solver_group"),
            FieldValue = () =>
            {
              return request.solver_group_id;
            },
            AclField = Acl.Modules.request_fields_solverGroupId,
            LoadAction = (object obj) =>
            {
              // A group id absent from the list is added from the local USER table, so the current
              // value can be shown. When the list is null, the ?. chain compares null with 0 and
              // the lookup is skipped.
              if (request.solver_group_id != 0)
              {
                if (requestSolverGroups?.Where(arg => (int)arg.id == request.solver_group_id)?.Count() == 0)
                {
                  var u = PrilatixRepository.Query<User>("SELECT id, name  FROM USER WHERE id = ? ", request.solver_group_id).Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();
                  if (u?.Count > 0)
                  {
                    requestSolverGroups.AddRange(u);
                  }
                }
              }

              (obj as FormCell.IView).DataSet = requestSolverGroups;
              (obj as FormCell.IView).Data = request.solver_group_id;
            },
            SaveAction = (object obj) =>
            {
              // A new group clears the solver and the locked solver, since both belong to the old
              // group, then refilters groups and solvers for it. Without a controller the group
              // name is copied onto the request.
              if (request.solver_group_id != (int)obj)
              {
                solverLocked = 0;
                request.id_solver = 0;
                request.solver_group_id = (int)obj;
                var x = RequestSolverManager.SolverGroupOn(request, catSettings, requestSolverGroups, solverLocked);
                requestSolverGroups = x.Item1;
                requestSolvers = x.Item2;
                if (controller == null)
                {
                  var sl = PrilatixRepository.GetItem<User>(request.solver_group_id);
                  if (sl != null)
                  {
                    request.solver_group_name = sl != null ? sl.name : "";
                  }
                  else
                  {
                    request.solver_group_name = "";
                  }
                  sl = null;
                }
                UIThread(RefreshContent);
              }
            },
            View = new RenlaVio.v2.Views.FormField.SelectField() { IconRef = "ico-users-form" }

          };
        }
        return _solverGroup;
      }
    }
    FormCell _solverGroup;

    /// <summary>
    /// Main solver cell, required only when solver groups are off. It is read-only on a read-only
    /// form, when the catalog locks it, in status 12, or in group mode while no group is chosen.
    /// </summary>
    public FormCell Solver
    {
      get
      {
        if (_solver == null || ForceReload)
        {
          _solver = new FormCell(controller)
          {
            key = "id_solver",
            Enabled = () =>
            {
              if (request.mobile_sync == Enums.ObjectStatus.New && IsDisabledByCatalog(request, Solver)) return false;
              return Acl.Access(Acl.Modules.request_fields_idSolver, Acl.Action.Read, false);
            },
            Required = !PrilatixApp.Config.GlobalSettings.request.use_solver_group,
            CheckRequiredField = () =>
            {
              if (request.id_solver > 0) return true;
              return false;
            },
            ReadOnly = (bool formReadOnly) => {
              if (formReadOnly) return true;
              if (IsDisabledByCatalog(request, Solver)) return true;
              if (request.req_status == 12) return true;
              if (PrilatixApp.Config.GlobalSettings.request.use_solver_group && request.solver_group_id == 0) return true;
              return false;
            },
            Title = Language.Translate("req_request_solver_lbl"),
            FieldValue = () =>
            {
              return request.id_solver;
            },
            AclField = Acl.Modules.request_fields_idSolver,
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = GetSolvers();
              (obj as FormCell.IView).Data = request.id_solver;
            },
            SaveAction = (object obj) =>
            {
              // Without a controller, the solver's nick and full name are copied onto the request
              // from the local user record; an unknown id gives empty names.
              request.id_solver = (int)obj;
              if (controller == null)
              {
                var sl = PrilatixRepository.GetItem<User>(request.id_solver);
                if (sl != null)
                {
                  request.solver_name = sl != null ? sl.nick : "";
                  request.solver_name_full = sl != null ? sl.name : "";
                }
                else
                {
                  request.solver_name = "";
                  request.solver_name_full = "";
                }
                sl = null;
              }
            },

            View = new RenlaVio.v2.Views.FormField.SelectField() { IconRef = "ico-solver" }
          };
        }
        return _solver;
      }
    }
    FormCell _solver;
    /// <summary>
    /// Sets the current user as solver on the request without reloading any view.
    /// </summary>
    private void AsssignToMe()
    {
      request.id_solver = PrilatixApp.Config.User.id;
    }
    /// <summary>
    /// Source list for the Solver cell. In group mode with no filtered solvers yet, the members of
    /// the selected group are used, with the locked solver appended from the repository when
    /// missing. Otherwise the filtered list is returned as it is, which may be null.
    /// </summary>
    private List<InovaObject> GetSolvers()
    {
      if (PrilatixApp.Config.GlobalSettings.request.use_solver_group)
      {
        if(requestSolvers == null || requestSolvers.Count == 0)
        {
          var l = User.GetGroupUsers(request.solver_group_id).Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();
          if (solverLocked > 0 && l != null)
          {
            if (l.FirstOrDefault(arg => (int)arg.id == solverLocked) == null)
            {
              User uItem = PrilatixRepository.GetItem<User>(solverLocked);
              if(uItem != null)
              {
                l.Add(new InovaObject() { id = uItem.id, value = uItem.name });
              }
            }
          }
          return l;
        }
      }
      return requestSolvers;
    }

    /// <summary>
    /// Solver to take over a missed reaction. It is shown only while the last state is below 80,
    /// the reactionMissed setting is enabled and the ACL allows it. With a controller, Enabled
    /// first copies the controller's last state into lastState.
    /// </summary>
    public FormCell ReactionSolver
    {
      get
      {
        if (_reactionSolver == null || ForceReload)
        {
          _reactionSolver = new FormCell(controller)
          {
            key = "reaction_missed_id_solver",
            Enabled = () =>
            {
              if (controller != null)
              {
                lastState = controller.lastState;
              }
              return lastState < 80 &&
                    PrilatixApp.Config.GlobalSettings.request.reactionMissed != null &&
                    PrilatixApp.Config.GlobalSettings.request.reactionMissed.enabled &&
                    Acl.Access(Acl.Modules.request_fields_reactionMissedIdSolver, Acl.Action.Read, false);
            },
            Required = false,
            CheckRequiredField = () =>
            {
              if (request.reaction_missed_id_solver > 0) return true;
              return false;
            },
            Title = Language.Translate("prilatix_req_reaction_missed_solver"),
            FieldValue = () =>
            {
              return request.reaction_missed_id_solver;
            },
            AclField = Acl.Modules.request_fields_reactionMissedIdSolver,
            LoadAction = (object obj) =>
            {
              var input = obj as FormCell.IView;
              // Without groups the options are the filtered solvers; with groups, the members of
              // the selected group.
              if (!PrilatixApp.Config.GlobalSettings.request.use_solver_group)
              {
                input.DataSet = requestSolvers;
              }
              else
              {
                input.DataSet = User.GetGroupUsers(request.solver_group_id)?.Select(arg => new InovaObject() { id = arg.id, value = arg.name })?.ToList();
              }
              (obj as FormCell.IView).Data = request.reaction_missed_id_solver;
            },
            SaveAction = (object obj) =>
            {
              // The reaction solver may not equal the assigned solver. Example: solver 7 and a
              // selection of 7 store 0, reset the view and show an alert, while selecting 5 stores
              // 5.
              if (request.id_solver == (int)obj && request.id_solver > 0)
              {
                request.reaction_missed_id_solver = 0;
                ReactionSolver.View.Data = 0;
                UIThread(()=> 
                {
                  ReactionSolver.View.LoadData();
                  ShowAlertMsg(Language.Translate("prilatix_req_blocked_reaction_solver"), request.Header);
                });
                return;
              }
              request.reaction_missed_id_solver = (int)obj;
            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _reactionSolver;
      }
    }
    FormCell _reactionSolver;

    /// <summary>
    /// Entered-by cell, shown for any positive userEnteredBy status and required when that status
    /// is 2. The required check passes with a positive user id or, failing that, a non-empty
    /// free-text entered_by.
    /// </summary>
    public FormCell UserEnteredBy
    {
      get
      {
        if (_userEnteredBy == null || ForceReload)
        {
          _userEnteredBy = new FormCell(controller)
          {
            key = "user_entered_by",
            Enabled = () =>
            {
              return PrilatixApp.Config.GlobalSettings.request.userEnteredBy != null &&
                    PrilatixApp.Config.GlobalSettings.request.userEnteredBy.status > 0;
            },
            CheckRequiredField = () =>
            {
              if (request.user_entered_by <= 0 || request.user_entered_by == null)
              {
                if (string.IsNullOrEmpty(request.entered_by)) return false;
              }
              return true;
            },
            RequiredFunc = () =>
            {
              return PrilatixApp.Config.GlobalSettings.request.userEnteredBy != null &&
                    PrilatixApp.Config.GlobalSettings.request.userEnteredBy.status == 2;
            },
            Title = Language.Translate("prilatix_userEnteredBy"),
            FieldValue = () =>
            {
              return request.user_entered_by;
            },
            AclField = Acl.Modules.request_fields_enteredBy,
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = enteredByUsers;
              // A positive user id is shown; otherwise the free-text value, which the text-entry
              // view can display.
              if (request.user_entered_by > 0)
              {
                (obj as FormCell.IView).Data = request.user_entered_by;
              }
              else
              {
                (obj as FormCell.IView).Data = request.entered_by;
              }
            },
            SaveAction = (object obj) =>
            {

              // A string value is tried as a number first. Example: "42" is saved as user 42,
              // while text such as "front desk" sets user_entered_by to -1, keeps the text in
              // entered_by and adds it to the list if missing.
              var stringRes = obj as string;
              if (stringRes != null)
              {
                try
                {
                  int subID = Convert.ToInt32(stringRes);
                  SaveEntered(subID);
                }
                catch
                {
                  request.user_entered_by = -1;
                  request.entered_by = stringRes;
                  if (!enteredByUsers.Any(arg => { var s = arg.id as string; return (s != null && s == stringRes); }))
                  {
                    enteredByUsers.Add(new InovaObject() { id = stringRes, value = stringRes });
                  }
                  AfterEnteredByChanged();
                }
              }
              else if (obj is Int32 result)
              {
                // A plain int goes through SaveEntered, which acts only when the value changed.
                SaveEntered(result);

              }
            },
            View = GetUserEnteredByView()
          };
        }
        return _userEnteredBy;
      }
    }
    FormCell _userEnteredBy;

    /// <summary>
    /// enteredBy status 3 allows free text, so an entry field is used whose new records take the
    /// text as both id and value; otherwise a fixed select list.
    /// </summary>
    private FormCell.IView GetUserEnteredByView()
    {
      if (PrilatixApp.Config.GlobalSettings.request.enteredBy != null && PrilatixApp.Config.GlobalSettings.request.enteredBy.status == 3)
      {
        return new RenlaVio.v2.Views.FormField.EntryField()
        {
          AddNewRecordFunc = (str) => { return new InovaObject() { id = str, value = str }; }
        };
      }
      return new RenlaVio.v2.Views.FormField.SelectField();
    }

    /// <summary>
    /// Applicant cell. The request stores the applicant as a JSON-serialized Request.Applicant;
    /// enabled and required come from applicant.enabled (2 makes it required).
    /// </summary>
    public FormCell Applicant
    {
      get
      {
        if (_applicant == null || ForceReload)
        {
          _applicant = new FormCell(controller)
          {
            key = "applicant",
            Enabled = () =>
            {
              return PrilatixApp.Config.GlobalSettings.request.applicant != null &&
                    PrilatixApp.Config.GlobalSettings.request.applicant.enabled > 0;
            },
            CheckRequiredField = () =>
            {
              if (!string.IsNullOrEmpty(request.applicant))
              {
                return true;
              }
              return false;
            },
            FieldValue = () =>
            {
              try
              {
                // Only the applicant's id is serialized as the compared value; missing or
                // unreadable JSON yields "error".
                return JsonConvert.SerializeObject(JsonConvert.DeserializeObject<Request.Applicant>(request.applicant).id);
              }
              catch { return "error";  }
            },
            AclField = Acl.Modules.request_fields_applicant,
            RequiredFunc = () =>
            {
              return PrilatixApp.Config.GlobalSettings.request.applicant != null && 
                     PrilatixApp.Config.GlobalSettings.request.applicant.enabled == 2;
            },
            Title = Language.Translate("prilatix_req_applicant"),
            LoadAction = (object obj) =>
            {

              Request.Applicant appl = null;
              try
              {
                appl = JsonConvert.DeserializeObject<Request.Applicant>(request.applicant);
              }
              catch { }

              // With applicant status 2, free-text applicants are kept: the placeholder id "??" is
              // replaced by the name, and the applicant is added to the list when no item has that
              // name.
              if (PrilatixApp.Config.GlobalSettings.request.applicant != null && PrilatixApp.Config.GlobalSettings.request.applicant.status == 2)
              {
                if(appl != null)
                {
                  appl.id = appl.id == "??" ? appl.name : appl.id;
                }
                if (appl != null && !applicants.Any(arg => arg.value == appl.name))
                {
                  applicants.Add(new InovaObject() { id = appl.id, value = appl.name });
                }
              }

              applicants = applicants.Distinct().ToList();

              (obj as FormCell.IView).DataSet = applicants;
              if(appl != null)
              {
                (obj as FormCell.IView).Data = appl.id;
              }
            },
            SaveAction = (object obj) =>
            {
              // SaveApplicant turns the selected id or typed text into the JSON record and may
              // extend the applicant list.
              request.applicant = SaveApplicant(obj);
            },
            View = GetApplicantView()
          };
        }
        return _applicant;
      }
    }
    FormCell _applicant;

    /// <summary>
    /// Applicant status 2 allows free text through an entry field; otherwise a select list.
    /// </summary>
    private FormCell.IView GetApplicantView()
    {
      if (PrilatixApp.Config.GlobalSettings.request.applicant != null && PrilatixApp.Config.GlobalSettings.request.applicant.status == 2)
      {
        return new RenlaVio.v2.Views.FormField.EntryField()
        {
          AddNewRecordFunc = (str) => { return new InovaObject() { id = str, value = str }; }
        };
      }
      return new RenlaVio.v2.Views.FormField.SelectField();
    }

    /// <summary>
    /// For applicant status 2 this returns a creator that gives new items the id "-1" and the typed
    /// text as value; for other statuses it returns null.
    /// </summary>
    private Func<string, InovaObject> GetApplicantFunc()
    {
      if (PrilatixApp.Config.GlobalSettings.request.applicant != null && PrilatixApp.Config.GlobalSettings.request.applicant.status == 2)
      {
        return (obj) =>
        {
          return new InovaObject() { id = "-1", value = obj };
        };
      }
      return null;

    }

    /// <summary>
    /// Multi-select for assistant solvers. Its required flag is read from the setting when the cell
    /// is created, so a later setting change applies only after ForceReload. For new requests it is
    /// hidden when the catalog locks it.
    /// </summary>
    public FormCell AssistantSolver
    {
      get
      {
        if (_assistanSolver == null || ForceReload)
        {
          var statusVal = PrilatixApp.Config.GlobalSettings.request.otherSolvers.status;
          _assistanSolver = new FormCell(controller)
          {
            key = "other_solvers",
            Enabled = () =>
            {
              if (request.mobile_sync == Enums.ObjectStatus.New)
              {
                if (IsDisabledByCatalog(request, AssistantSolver))
                {
                  return false;
                }
              }
              return PrilatixApp.Config.GlobalSettings.request.otherSolvers.status > 0
                            && Acl.Access(Acl.Modules.request_fields_otherSolvers, Acl.Action.Read, false);
            },
            CheckRequiredField = () =>
            {
              if (request.other_solvers.Count != 0) return true;
              return false;
            },
            ReadOnly = (bool formReadOnly) =>
            {
              if (formReadOnly) return true;
              if (IsDisabledByCatalog(request, AssistantSolver)) return true;
              return false;
            },
            Required = statusVal == (int)calculated.formCell.requiredType.required,
            Title = Language.Translate("req_request_assistantSolver_lbl"),
            FieldValue = () =>
            {
              // The ids are sorted before serializing, so the same set in another order gives the
              // same value.
              var orderedList = request.other_solvers.OrderBy(arg => arg).ToList();
              return JsonConvert.SerializeObject(orderedList);
            },
            AclField = Acl.Modules.request_fields_otherSolvers,
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = InovaObjectManager.Solvers(request.other_solvers?.ToArray(), false);
              (obj as FormCell.IView).Data = request.other_solvers;
            },
            SaveAction = (object obj) =>
            {
              // Saving removes the main solver from the selection; see CheckAssistentSolver.
              CheckAssistentSolver((List<int>)obj);
            },
            View = new RenlaVio.v2.Views.FormField.MultiSelectField() { ColSpan = 2 }
          };
        }
        return _assistanSolver;
      }
    }
    FormCell _assistanSolver;

    /// <summary>
    /// Multi-select for responsible persons, with its required flag read once when the cell is
    /// created.
    /// </summary>
    public FormCell ResponsiblePerson
    {
      get
      {
        if (_responsiblePerson == null || ForceReload)
        {
          var statusVal = PrilatixApp.Config.GlobalSettings.request.responsiblePerson.status;
          _responsiblePerson = new FormCell(controller)
          {
            key = "responsible_person",
            Enabled = () =>
            {
              return PrilatixApp.Config.GlobalSettings.request.responsiblePerson.status > 0
                            && Acl.Access(Acl.Modules.request_fields_responsiblePerson, Acl.Action.Read, false);
            },
            CheckRequiredField = () =>
            {
              if (request.responsible_person.Count != 0) return true;
              return false;
            },
            Required = statusVal == (int)calculated.formCell.requiredType.required,
            Title = Language.Translate("req_request_responsiblePerson_lbl"),
            FieldValue = () =>
            {
              var orderedList = request.responsible_person.OrderBy(arg => arg).ToList();
              return JsonConvert.SerializeObject(orderedList);
            },
            AclField = Acl.Modules.request_fields_responsiblePerson,
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = InovaObjectManager.Solvers(request.responsible_person?.ToArray(), false);
              (obj as FormCell.IView).Data = request.responsible_person;

              // In the close_confirm state the view is disabled after loading, by the controller's
              // or the local last state.
              if ((controller != null && controller.lastState == (int)calculated.requestStatusEnum.close_confirm) || (controller == null && lastState == (int)calculated.requestStatusEnum.close_confirm))
              {
                _responsiblePerson.ViewEnabled = false;
              }

            },
            SaveAction = (object obj) =>
            {
              CheckResponsiblePerson((List<int>)obj);
            },
            View = new RenlaVio.v2.Views.FormField.MultiSelectField()
          };
        }
        return _responsiblePerson;
      }
    }
    FormCell _responsiblePerson;

    /// <summary>
    /// Priority select, which cannot be cleared. Its required check accepts any value above -1, so
    /// priority 0 passes.
    /// </summary>
    public FormCell Priority
    {
      get
      {
        if (_priority == null || ForceReload)
        {
          _priority = new FormCell(controller)
          {
            key = "req_priority",
            Enabled = () =>
            {
              if (request.mobile_sync == Enums.ObjectStatus.New && IsDisabledByCatalog(request, Priority)) return false;
              return Acl.Access(Acl.Modules.request_fields_priority, Acl.Action.Read, false);
            },
            Required = true,
            Title = Language.Translate("req_request_priority_lbl"),
            CheckRequiredField = () =>
            {
              if (request.req_priority > -1) return true;
              return false;
            },
            ReadOnly = (bool formReadOnly) =>
            {
              if (formReadOnly) return true;
              if(IsDisabledByCatalog(request, Priority)) return true;
              return false;
            },
            FieldValue = () =>
            {
              return request.req_priority;
            },
            AclField = Acl.Modules.request_fields_priority,
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = priorities;
              (obj as FormCell.IView).Data = request.req_priority;
            },
            SaveAction = (object obj) =>
            {
              // Only a real change recomputes the due dates and date edit rights through
              // LoadTimes.
              if (request.req_priority != (int)obj)
              {
                request.req_priority = (int)obj;
                LoadTimes();
              }
            },
            View = new RenlaVio.v2.Views.FormField.SelectField() { Clearable = false }
          };
        }
        return _priority;
      }
    }
    FormCell _priority;

    /// <summary>
    /// Status select for existing requests only, read-only while the last state is 55. Options come
    /// from Request.GetAllowedStatus using the last saved state, the request kind and the status
    /// list.
    /// </summary>
    public FormCell Status
    {
      get
      {
        if (_status == null || ForceReload)
        {
          _status = new FormCell(controller)
          {
            key = "req_status",
            Enabled = () => { return request.mobile_sync != Enums.ObjectStatus.New; },
            Required = true,
            Title = Language.Translate("req_request_status_lbl"),
            FieldValue = () =>
            {
              return request.req_status;
            },
            ReadOnly = (bool form) =>
            {
              if (form) return true;
              if (lastState == 55) return true;
              return false;
            },
            CheckRequiredField = () =>
            {
              if (request.req_status > 0) return true;
              return false;
            },
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = Request.GetAllowedStatus((controller != null) ? controller.lastState : lastState, request.type,
                     EnumManager.RequestStatuses(request.req_status, true));
              (obj as FormCell.IView).Data = request.req_status;
            },
            SaveAction = (object obj) =>
            {
              // A 0 from the view is ignored. Entering or leaving close_confirm refreshes the
              // form, because the close reason and solver method cells depend on that status.
              int oldStatus = request.req_status;
              if ((int)obj == 0)
              {
                return;
              }
              if ((int)obj != request.req_status)
              {
                request.req_status = (int)obj;

                if (request.req_status == (int)calculated.requestStatusEnum.close_confirm)
                {
                  UIThread(RefreshContent);
                }
                else if (oldStatus == (int)calculated.requestStatusEnum.close_confirm)
                {
                  UIThread(RefreshContent);
                }
              }
            },
            View = new RenlaVio.v2.Views.FormField.SelectField() { Clearable = false }

          };
        }
        return _status;
      }
    }
    FormCell _status;

    /// <summary>
    /// Close reason, shown only when the setting is on and the current status is close_confirm. A
    /// missing close_reason setting makes the access throw, which the catch turns into hidden.
    /// </summary>
    public FormCell CloseReason
    {
      get
      {
        if (_closeReason == null || ForceReload)
        {
          _closeReason = new FormCell(controller)
          {
            key = "close_reason_id",
            Enabled = () =>
            {
              try
              {
                return PrilatixApp.Config.GlobalSettings.request.close_reason.enabled &&
                      request.req_status == (int)calculated.requestStatusEnum.close_confirm;
              }
              catch
              {
                return false;
              }
            },
            Required = false,
            CheckRequiredField = () =>
            {
              if (request.close_reason_id > 0) return true;
              return false;
            },
            FieldValue = () =>
            {
              return request.close_reason_id;
            },
            Title = Language.Translate("req_close_reason"),
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = closeReasons;
              (obj as FormCell.IView).Data = request.close_reason_id;
            },
            SaveAction = (object obj) =>
            {
              request.close_reason_id = (int)obj;
            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _closeReason;
      }
    }
    FormCell _closeReason;

    /// <summary>
    /// Request kind, editable only while a new request has none. FieldValue returns an empty string
    /// for any kind, and the view keys options by string.
    /// </summary>
    public FormCell Kind
    {
      get
      {
        if (_kind == null || ForceReload)
        {
          _kind = new FormCell(controller)
          {
            key = "type",
            Enabled = () =>
            {
              if (string.IsNullOrEmpty(request.type) && request.mobile_sync == Enums.ObjectStatus.New) return true;
              return false;
            },
            Required = true,
            CheckRequiredField = () =>
            {
              if (!string.IsNullOrEmpty(request.type)) return true;
              return false;
            },
            FieldValue = () =>
            {
              return "";
            },
            Title = Language.Translate("prilatix_req_kind"),
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = EnumManager.RequestType;
              (obj as FormCell.IView).Data = request.type;
            },
            SaveAction = (object obj) =>
            {
              request.type = (string)obj;
            },
            View = new RenlaVio.v2.Views.FormField.SelectField() { UseStringKey = true }
          };
        }
        return _kind;
      }
    }
    FormCell _kind;

    /// <summary>
    /// Contract cell, shown when contracts are enabled and both ACL checks pass. It is read-only
    /// until a company is set, because its query is limited to that company.
    /// </summary>
    public FormCell Contract
    {
      get
      {
        if (_contract == null || ForceReload)
        {
          _contract = new FormCell(controller)
          {
            key = "id_rc",
            Enabled = () =>
            {
              return PrilatixApp.Config.GlobalSettings.contract?.enabled == true && 
                      Acl.Access(Acl.Modules.deal, Acl.Action.Read, false) && 
                      Acl.Access(Acl.Modules.request_fields_contractId, Acl.Action.Read, false);
            },
            Required = false,
            CheckRequiredField = () =>
            {
              if (request.id_rc > 0) return true;
              return false;
            },
            ReadOnly = (bool form) =>
            {
              if (form) return true;
              if (request.id_company > 0) return false;
              return true;
            },
            FieldValue = () =>
            {
              return request.id_rc;
            },
            AclField = Acl.Modules.request_fields_contractId,
            Title = Language.Translate("deal"),
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = new[] {
                "Contract JOIN Company ON Contract.id_company = Company.id",
                "DISTINCT Contract.id, Contract.rc_num || ': ' || Contract.rc_title || ' (' || Company.customer || ')' as value",
                @"Contract.id_company = " +
                request.id_company.ToString() +
                 " AND Contract.id",
              @"(Contract.rc_num LIKE '%#searchfor#%' OR Contract.rc_title_nd LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name LIKE '%#searchfor#%') AND Contract.id_company = " +
                request.id_company.ToString(),
              @"ORDER BY Contract.rc_num DESC"
              };
              (obj as FormCell.IView).Data = request.id_rc;
            },
            SaveAction = (object obj) =>
            {
              // A new contract refreshes the form, without running a category or SLA cascade.
              if (request.id_rc != (int)obj)
              {
                request.id_rc = (int)obj;

                RefreshContent();
              }
            },
            View = new RenlaVio.v2.Views.FormField.DbSelectField() { Clearable = true }
          };
        }
        return _contract;
      }
    }
    FormCell _contract;

    /// <summary>
    /// Request type cell. Its required flag uses the setting read when the cell is created; Enabled
    /// reads the setting again on each call. A missing setting counts as 0, which hides the cell.
    /// </summary>
    public FormCell Type
    {
      get
      {
        if (_type == null || ForceReload)
        {
          int _typeConfig = 0;
          try
          {
            _typeConfig = PrilatixApp.Config.GlobalSettings.request.enumCatTypes.status;
          }
          catch
          {
          }
          _type = new FormCell(controller)
          {
            key = "cat_type_id",
            Enabled = () =>
            {
              if (request.mobile_sync == Enums.ObjectStatus.New && IsDisabledByCatalog(request, Type)) return false;
              _typeConfig = 0;
              try
              {
                _typeConfig = PrilatixApp.Config.GlobalSettings.request.enumCatTypes.status;
              }
              catch
              {
              }
              return _typeConfig > 0 && Acl.Access(Acl.Modules.request_fields_catTypeId, Acl.Action.Read, false);
            },
            Required = (_typeConfig == (int)calculated.formCell.requiredType.required),
            CheckRequiredField = () =>
            {
              if (request.cat_type_id > 0) return true;
              return false;
            },
            ReadOnly = (bool formReadOnly) =>
            {
              if (formReadOnly) return true;
              if (IsDisabledByCatalog(request, Type)) return true;
              return false;
            },
            FieldValue = () =>
            {
              return request.cat_type_id;
            },
            AclField = Acl.Modules.request_fields_catTypeId,
            Title = Language.Translate("req_advanced_data_type_lbl"),
            LoadAction = (object obj) =>
            {
              (obj as FormCell.IView).DataSet = EnumManager.RequestTypes(request.cat_type_id, true);
              (obj as FormCell.IView).Data = request.cat_type_id;
            },
            SaveAction = (object obj) =>
            {
              // A new type can select a different SLA, so the SLA and due dates are reloaded
              // before the form refreshes.
              if (request.cat_type_id != (int)obj)
              {
                request.cat_type_id = (int)obj;
                InitSLA();
                UIThread(RefreshContent);
              }
            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _type;
      }
    }
    FormCell _type;
    /// <summary>
    /// First-level category cell. Its required check passes when there is no list or only one
    /// option, since the choice is then made for the user.
    /// </summary>
    public FormCell CatArea
    {
      get
      {
        if (_catArea == null || ForceReload)
        {
          _catArea = new FormCell(controller)
          {
            key = "cat_area_id",
            Enabled = () =>

            {
              // For a new request a catalog lock hides the cell; a missing category configuration
              // also hides it, through the catch.
              if (request.mobile_sync == Enums.ObjectStatus.New && IsDisabledByCatalog(request, CatArea)) return false;
              try
              {
                return catData.status > 0 && Acl.Access(Acl.Modules.request_fields_catArea, Acl.Action.Read, false);
              }
              catch
              {
                return false;
              }
            },
            CheckRequiredField = () =>
            {
              if (catAreas == null || catAreas.Count == 1) return true;
              if (request.cat_area_id != 0)
              {
                return true;
              }
              return false;
            },
            ReadOnly = (bool formReadOnly) =>
            {
              if (formReadOnly) return true;
              if (IsDisabledByCatalog(request, CatArea)) return true;
              return false;
            },

            Required = (catData != null) ? catData.status == (int)calculated.formCell.requiredType.required : false,
            Title = Language.Translate("req_advanced_data_serviceArea_lbl"),
            FieldValue = () =>
            {
              return request.cat_area_id;
            },
            AclField = Acl.Modules.request_fields_catArea,
            LoadAction = (obj) =>
            {
              var st = System.Environment.StackTrace;
              (obj as FormCell.IView).DataSet = catAreas;
              (obj as FormCell.IView).Data = request.cat_area_id;
            },
            SaveAction = (obj) =>
            {
              // On change, the second-level list is rebuilt first, because category settings and
              // solvers read the second-level selection. Then settings, solvers and the SLA follow
              // the new category before the form refreshes.
              if (request.cat_area_id != (int)obj)
              {
                request.cat_area_id = (int)obj;
                InitCat2nd();
                LoadCat2nd();
                CatChanged();
                InitSLA();
                RefreshContent();
              }
            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _catArea;
      }
    }
    FormCell _catArea;

    /// <summary>
    /// Form sections are laid out in at most three columns.
    /// </summary>
    public override int MaxFormSectionCols { get => 3;  }

    /// <summary>
    /// Second-level category cell. It uses the first-level cell for catalog checks, matching
    /// IsDisabledByCatalog, which maps cat_area_2nd_id to the cat_area_id entry.
    /// </summary>
    public FormCell CatArea2nd
    {
      get
      {
        if (_catArea2nd == null || ForceReload)
        {
          _catArea2nd = new FormCell(controller)
          {
            key = "cat_area_2nd_id",
            Enabled = () =>
            {
              if (request.mobile_sync == Enums.ObjectStatus.New && IsDisabledByCatalog(request, CatArea)) return false;
              try
              {
                return catData2nd.status > 0 && Acl.Access(Acl.Modules.request_fields_catArea, Acl.Action.Read, false);
              }
              catch
              {
                return false;
              }
            },
            ReadOnly = (bool form) => {
              if (form) return true;
              if (IsDisabledByCatalog(request, CatArea)) return true;
              try
              {
                // Editable only with a first-level category chosen and more than one second-level
                // option. Example: one option leaves it read-only, and its required check passes
                // anyway.
                return !(((request.cat_area_id > 0) && (catAreas2nd != null) && (catAreas2nd.Count > 1)));
              }
              catch
              {
                return true;
              }
            },
            CheckRequiredField = () =>
            {
              if (catAreas2nd == null || catAreas2nd.Count == 1) return true;
              if (request.cat_area_2nd_id > 0)
              {
                return true;
              }
              return false;
            },

            Required = (catData2nd != null) ? catData2nd.status == (int)calculated.formCell.requiredType.required : false,
            Title = Language.Translate("req_advanced_data_serviceArea_2nd"),
            FieldValue = () =>
            {
              return request.cat_area_2nd_id;
            },
            AclField = Acl.Modules.request_fields_catArea,
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).DataSet = catAreas2nd;
              (obj as FormCell.IView).Data = request.cat_area_2nd_id;
            },
            SaveAction = (obj) =>
            {
              // A new second-level category changes the effective category, so settings, solvers
              // and the SLA are reloaded.
              if ((int)obj != request.cat_area_2nd_id)
              {
                request.cat_area_2nd_id = (int)obj;
                CatChanged();
                InitSLA();
              }
            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _catArea2nd;
      }
    }
    FormCell _catArea2nd;

    /// <summary>
    /// Devices of the request's company. The cell is hidden when devices are globally disabled or
    /// the category's deviceStatus is 3, required when deviceStatus is 2, and read-only from status
    /// 90 upward.
    /// </summary>
    public FormCell Devices
    {
      get
      {
        if (_devices == null || ForceReload)
        {
          _devices = new FormCell(controller)
          {
            key = "devices_id",
            Enabled = () =>
            {
              if (PrilatixApp.Config.GlobalSettings.request.device != null && PrilatixApp.Config.GlobalSettings.request.device.enabled == false)
              {
                return false;
              }
              if (catSettings != null && catSettings.deviceStatus == 3)
              {
                return false;
              }
              return true;
            },
            RequiredFunc = () =>
            {
              if (catSettings != null && catSettings.deviceStatus == 2)
              {
                return true;
              }
              return false;
            },
            CheckRequiredField = () =>
            {
              if (request.devices_id != null && request.devices_id.Count > 0) return true;
              return false;
            },
            ReadOnly = (bool form) =>
            {
              if (form) return true;
              if (request.req_status >= 90)
              {
                return true;
              }
              return false;
            },
            FieldValue = () =>
            {
              return request.devices_id;
            },
            Title = PrilatixApp.Config.CiList_title,
            LoadAction = (obj) =>
            {
              String subMaingroups = "";
              String subTypes = "";
              string subBranch = "";
              // Filters are added only for non-empty lists. Example: main groups [1, 2] add " AND
              // CmdbMaingroup.id IN (1,2) ", and a branch of 8 adds " AND CmdbCi.branch_ci_id =
              // 8".
              if (allowedMaingroups != null && allowedMaingroups.Count > 0)
              {
                subMaingroups = @" AND  CmdbMaingroup.id IN (" + string.Join(",", allowedMaingroups) + ") ";
              }
              if (allowedCiTypes != null && allowedCiTypes.Count > 0)
              {
                subTypes = @" AND  CmdbType.id IN (" + string.Join(",", allowedCiTypes) + ") ";
              }
              if(request.branch_id > 0)
              {
                // The query keeps only devices whose deleted_at equals the default DateTime value
                // and shows main group and type names as a second column.
                subBranch = @" AND CmdbCi.branch_ci_id = " + request.branch_id.ToString();
              }
              (obj as FormCell.IView).DataSet = new[] { "CmdbCi JOIN CmdbMaingroup ON CmdbMaingroup.id = CmdbCi.maingroup_id JOIN CmdbType ON CmdbType.id = CmdbCi.type_id",
                                                        "DISTINCT CmdbCi.id, CmdbCi.name as value,  CmdbMaingroup.name || ' - ' || CmdbType.name  as value2",
                                                        "CmdbCi.company_id = " + request.id_company.ToString() + subMaingroups + subTypes + subBranch + " AND datetime(CmdbCi.deleted_at) = datetime('0001-01-01 00:00:00') AND CmdbCi.id",
                                                        "CmdbCi.company_id = " + request.id_company.ToString() + subMaingroups + subTypes + subBranch + " AND datetime(CmdbCi.deleted_at) = datetime('0001-01-01 00:00:00')  AND (CmdbCi.name LIKE '%#searchfor#%' OR CmdbMaingroup.name LIKE '%#searchfor#%' OR CmdbType.name LIKE '%#searchfor#%')",
                                                        "ORDER BY CmdbCi.id DESC, CmdbCi.name ASC, CmdbMaingroup.name ASC, CmdbType.name ASC",
                                                        "CmdbCi.id"};
              (obj as FormCell.IView).Data = request.devices_id;
            },
            SaveAction = (obj) =>
            {
              // The list is replaced only when the view returns a different list object.
              if (!ReferenceEquals(request.devices_id, (List<int>)obj))
              {
                request.devices_id = (List<int>)obj;
              }
            },
            View = new RenlaVio.v2.Views.FormField.DbMultiSelectField() { ColSpan = 2 }
          };
        }
        return _devices;
      }
    }
    FormCell _devices;

    /// <summary>
    /// Root cause select for existing requests. Mode 3 in root_cause.enabled means the level is
    /// looked up per request type in ReqTypes by the type id as string; a missing type gives 0. Any
    /// other value is the level itself, and the required level makes the cell required.
    /// </summary>
    public FormCell Cause
    {
      get
      {
        if (_cause == null || ForceReload)
        {
          _cause = new FormCell(controller)
          {
            key = "root_cause",
            Enabled = () =>
            {
              if (PrilatixApp.Config.GlobalSettings.request.root_cause == null) return false;

              int _enabled = 0;
              if (PrilatixApp.Config.GlobalSettings.request.root_cause.enabled == 3)
              {
                try
                {
                  _enabled = PrilatixApp.Config.GlobalSettings.request.root_cause.ReqTypes[request.cat_type_id.ToString()];
                }
                catch
                {
                  _enabled = 0;
                }
              }
              else
              {
                _enabled = PrilatixApp.Config.GlobalSettings.request.root_cause.enabled;
              }
              return _enabled > 0 && request.mobile_sync != Enums.ObjectStatus.New;
            },
            ReadOnly = (bool form) =>
            {
              if (form) return true;
              int state = 0;
              if (controller != null)
              {
                state = controller.lastState;
              }
              else
              {
                state = lastState;
              }
              // The cause becomes read-only in the last states 90, 91, 12, 95, 81 and
              // close_confirm.
              if (state == 90 ||
                  state == 91 ||
                  state == 12 ||
                  state == 95 ||
                  state == (int)calculated.requestStatusEnum.close_confirm ||
                  state == 81)
              {
                return true;
              }
              return false;
            },
            RequiredFunc = () =>
            {
              if (PrilatixApp.Config.GlobalSettings.request.root_cause == null) return false;
              int _enabled = 0;
              if (PrilatixApp.Config.GlobalSettings.request.root_cause.enabled == 3)
              {
                try
                {
                  _enabled = PrilatixApp.Config.GlobalSettings.request.root_cause.ReqTypes[request.cat_type_id.ToString()];
                }
                catch
                {
                  _enabled = 0;
                }
              }
              else
              {
                _enabled = PrilatixApp.Config.GlobalSettings.request.root_cause.enabled;
              }
              return _enabled == (int)calculated.formCell.requiredType.required;

            },
            Required = false,
            Title = Language.Translate("prilatix_req_cause"),
            FieldValue = () =>
            {
              return request.root_cause_id;
            },
            AclField = Acl.Modules.request_fields_rootCause,
            CheckRequiredField = () =>
            {
              if (request.root_cause_id > 0) return true;
              return false;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).DataSet = EnumManager.RequestCauses(request.root_cause_id, true);
              (obj as FormCell.IView).Data = request.root_cause_id;
            },
            SaveAction = (obj) =>
            {
              request.root_cause_id = (int)obj;
            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _cause;
      }
    }
    FormCell _cause;

    /// <summary>
    /// Solver method select for existing requests. It uses the same per-type level lookup as the
    /// root cause, but is shown only when the current status or the last state is close_confirm, or
    /// the last state is 90 or 91.
    /// </summary>
    public FormCell Methods
    {
      get
      {
        if (_methods == null || ForceReload)
        {
          _methods = new FormCell(controller)
          {
            key = "solver_method_id",
            Enabled = () =>
            {
              if (PrilatixApp.Config.GlobalSettings.request.solver_method == null) return false;
              int _enabled = 0;
              if (PrilatixApp.Config.GlobalSettings.request.solver_method.enabled == 3)
              {
                try
                {
                  _enabled = PrilatixApp.Config.GlobalSettings.request.solver_method.ReqTypes[request.cat_type_id.ToString()];
                }
                catch
                {
                  _enabled = 0;
                }
              }
              else
              {
                _enabled = PrilatixApp.Config.GlobalSettings.request.solver_method.enabled;
              }
              if (controller != null)
              {
                if (request.req_status == (int)calculated.requestStatusEnum.close_confirm ||
                    controller.lastState == (int)calculated.requestStatusEnum.close_confirm ||
                    controller.lastState == 91 ||
                    controller.lastState == 90)
                {
                  if (_enabled > 0)
                  {
                    return request.mobile_sync != Enums.ObjectStatus.New;
                  }
                }
                return false;
              }
              if (request.req_status == (int)calculated.requestStatusEnum.close_confirm ||
                 lastState == (int)calculated.requestStatusEnum.close_confirm ||
                 lastState == 91 ||
                 lastState == 90)
              {
                if (_enabled > 0)
                {
                  return request.mobile_sync != Enums.ObjectStatus.New;
                }
              }
              return false;
            },
            ReadOnly = (bool form) =>
            {
              if (form) return true;
              int state = 0;
              if (controller != null)
              {
                state = controller.lastState;
              }
              else
              {
                state = lastState;
              }
              // Editable only while the request is being moved into close_confirm: the current
              // status is close_confirm and the saved state is still below it.
              if (request.req_status == (int)calculated.requestStatusEnum.close_confirm && state < (int)calculated.requestStatusEnum.close_confirm)
              {
                return false;
              }
              return true;
            },
            RequiredFunc = () =>
            {
              if (PrilatixApp.Config.GlobalSettings.request.solver_method == null) return false;
              int _enabled = 0;
              if (PrilatixApp.Config.GlobalSettings.request.solver_method.enabled == 3)
              {
                try
                {
                  _enabled = PrilatixApp.Config.GlobalSettings.request.solver_method.ReqTypes[request.cat_type_id.ToString()];
                }
                catch
                {
                  _enabled = 0;
                }
              }
              else
              {
                _enabled = PrilatixApp.Config.GlobalSettings.request.solver_method.enabled;
              }
              return _enabled == (int)calculated.formCell.requiredType.required;

            },
            Required = false,
            Title = Language.Translate("prilatix_req_solver_methods"),
            FieldValue = () =>
            {
              return request.solver_method_id;
            },
            CheckRequiredField = () =>
            {
              if (request.solver_method_id > 0) return true;
              return false;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).DataSet = EnumManager.RequestMethods(request.solver_method_id, true);
              (obj as FormCell.IView).Data = request.solver_method_id;
            },
            SaveAction = (obj) =>
            {
              request.solver_method_id = (int)obj;
            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _methods;
      }
    }
    FormCell _methods;

    /// <summary>
    /// Solution text for existing requests. As with the description, FieldValue strips newlines,
    /// carriage returns and spaces from the converted HTML.
    /// </summary>
    public FormCell Solution
    {
      get
      {
        if (_solution == null || ForceReload)
        {
          _solution = new FormCell(controller)
          {
            key = "solution",
            Enabled = () =>
            {
              return PrilatixApp.Config.GlobalSettings.request.solution != null && PrilatixApp.Config.GlobalSettings.request.solution.enabled && request.mobile_sync != Enums.ObjectStatus.New;
            },
            Required = false,
            Title = Language.Translate("prilatix_req_solution"),
            FieldValue = () =>
            {
              return StringUtils.HtmlConvert(request.solution).Replace("\n", "").Replace("\r", "").Replace(" ", "");
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request.solution;
            },
            SaveAction = (obj) =>
            {
              request.solution = (string)obj;
            },
            View = new RenlaVio.v2.Views.FormField.HtmlField() { AlignbTitleLeft = true }
          };
        }
        return _solution;
      }
    }
    FormCell _solution;

    /// <summary>
    /// Reaction due date. Response, Completion, Assign, AltSolution, CompletionFrom and DesiredTime
    /// treat year 1, the default DateTime, as empty in their required checks.
    /// </summary>
    public FormCell Response
    {
      get
      {
        if (_response == null || ForceReload)
        {
          _response = new FormCell(controller)
          {
            key = "reaction_due_date",
            Enabled = () =>
            {
              return Acl.Access(Acl.Modules.request_fields_reactionDueDate, Acl.Action.Read, false);
            },
            Required = PrilatixApp.Config.GlobalSettings.request.reactionDueDate != null && PrilatixApp.Config.GlobalSettings.request.reactionDueDate.required,
            Title = Language.Translate("req_request_responseTime_lbl"),
            FieldValue = () =>
            {
              return request.reaction_due_date;
            },
            AclField = Acl.Modules.request_fields_reactionDueDate,
            CheckRequiredField = () =>
            {
              if (request.reaction_due_date.Year != 1) return true;
              return false;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request.reaction_due_date;
            },
            SaveAction = (obj) =>
            {
              request.reaction_due_date = (DateTime)obj;
            },
            View = new RenlaVio.v2.Views.FormField.DateTimeField() { IconRef = "ico-date-response" }
          };
        }
        return _response;
      }
    }
    FormCell _response;

    /// <summary>
    /// Completion due date; LoadTimes may fill it from the SLA and disable it.
    /// </summary>
    public FormCell Completion
    {
      get
      {
        if (_completion == null || ForceReload)
        {
          _completion = new FormCell(controller)
          {
            key = "req_due_date",
            Enabled = () =>
            {
              return Acl.Access(Acl.Modules.request_fields_dueDate, Acl.Action.Read, false);
            },
            Required = (PrilatixApp.Config.GlobalSettings.request.dueDate != null) && PrilatixApp.Config.GlobalSettings.request.dueDate.required,
            Title = Language.Translate("req_request_completionTime_lbl"),
            FieldValue = () =>
            {
              return request.req_due_date;
            },
            AclField = Acl.Modules.request_fields_dueDate,
            CheckRequiredField = () =>
            {
              if (request.req_due_date.Year != 1) return true;
              return false;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request.req_due_date;
            },
            SaveAction = (obj) =>
            {
              request.req_due_date = (DateTime)obj;
            },
            View = new RenlaVio.v2.Views.FormField.DateTimeField() { IconRef = "ico-date-to" }
          };
        }
        return _completion;
      }
    }
    FormCell _completion;

    /// <summary>
    /// Assignment due date, shown only when the company uses the deadline counter ("Y") and the
    /// setting and ACL allow it. The cached company is refetched when the request's company
    /// changed.
    /// </summary>
    public FormCell Assign
    {
      get
      {
        if (_assign == null || ForceReload)
        {
          _assign = new FormCell(controller)
          {
            key = "req_request_assignTime_lbl",
            Enabled = () =>
            {
              if (company == null || company.id != request.id_company)
              {
                company = PrilatixRepository.GetItem<Company>(request.id_company);
              }
              return company != null &&
                     (company.req_deadline_counter == "Y") &&
                     (PrilatixApp.Config.GlobalSettings.request.assignDueDate != null) &&
                     PrilatixApp.Config.GlobalSettings.request.assignDueDate.enabled &&
                     Acl.Access(Acl.Modules.request_fields_assignDueDate, Acl.Action.Read, false);
            },
            Required = PrilatixApp.Config.GlobalSettings.request.assignDueDate != null && PrilatixApp.Config.GlobalSettings.request.assignDueDate.required,
            Title = Language.Translate("req_request_assignTime_lbl"),
            FieldValue = () =>
            {
              return request.assign_due_date;
            },
            AclField = Acl.Modules.request_fields_assignDueDate,
            CheckRequiredField = () =>
            {
              if (request.assign_due_date.Year != 1) return true;
              return false;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request.assign_due_date;
            },
            SaveAction = (obj) =>
            {
              request.assign_due_date = (DateTime)obj;
            },
            View = new RenlaVio.v2.Views.FormField.DateTimeField()
          };
        }
        return _assign;
      }
    }
    FormCell _assign;

    /// <summary>
    /// Alternative-solution due date, enabled by the same company deadline-counter check as Assign.
    /// </summary>
    public FormCell AltSolution
    {
      get
      {
        if (_altSolution == null || ForceReload)
        {
          _altSolution = new FormCell(controller)
          {
            key = "req_as_due_date",
            Enabled = () =>
            {
              if (company == null || company.id != request.id_company)
              {
                company = PrilatixRepository.GetItem<Company>(request.id_company);
              }
              return company != null &&
                     (company.req_deadline_counter == "Y") &&
                     (PrilatixApp.Config.GlobalSettings.request.asDueDate != null) &&
                     PrilatixApp.Config.GlobalSettings.request.asDueDate.enabled &&
                     Acl.Access(Acl.Modules.request_fields_asDueDate, Acl.Action.Read, false);
            },
            Required = (PrilatixApp.Config.GlobalSettings.request.asDueDate != null) && PrilatixApp.Config.GlobalSettings.request.asDueDate.required,
            Title = Language.Translate("req_request_closeAsTime_lbl"),
            FieldValue = () =>
            {
              return request.req_as_due_date;
            },
            AclField = Acl.Modules.request_fields_asDueDate,
            CheckRequiredField = () =>
            {
              if (request.req_as_due_date.Year != 1) return true;
              return false;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request.req_as_due_date;
            },
            SaveAction = (obj) =>
            {
              request.req_as_due_date = (DateTime)obj;
            },
            View = new RenlaVio.v2.Views.FormField.DateTimeField()
          };
        }
        return _altSolution;
      }
    }
    FormCell _altSolution;

    /// <summary>
    /// Planned start date, shown for a positive calendar_date_start status and required when that
    /// status is 2.
    /// </summary>
    public FormCell CompletionFrom
    {
      get
      {
        if (_completionFrom == null || ForceReload)
        {
          _completionFrom = new FormCell(controller)
          {
            key = "calendar_date_start",
            Enabled = () =>
            {
              return (Acl.Access(Acl.Modules.request_fields_dueDate, Acl.Action.Read, false) &&
                     PrilatixApp.Config.GlobalSettings.request.calendar_date_start != null && 
                     PrilatixApp.Config.GlobalSettings.request.calendar_date_start.status > 0);
            },
            Required = PrilatixApp.Config.GlobalSettings.request.calendar_date_start != null && PrilatixApp.Config.GlobalSettings.request.calendar_date_start.status == 2,
            Title = Language.Translate("prilatix_req_completion_from"),
            FieldValue = () =>
            {
              return request.calendar_date_start;
            },
            AclField = Acl.Modules.request_fields_dueDate,
            CheckRequiredField = () =>
            {
              if (request.calendar_date_start.Year != 1) return true;
              return false;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request.calendar_date_start;
            },
            SaveAction = (obj) =>
            {
              request.calendar_date_start = (DateTime)obj;
            },
            View = new RenlaVio.v2.Views.FormField.DateTimeField() { IconRef = "ico-date-from" }
          };
        }
        return _completionFrom;
      }
    }
    FormCell _completionFrom;

    /// <summary>
    /// Desired date, with the same per-type level lookup as the root cause when desiredDate.enabled
    /// is 3.
    /// </summary>
    public FormCell DesiredTime
    {
      get
      {
        if (_desiredTime == null || ForceReload)
        {
          _desiredTime = new FormCell(controller)
          {
            key = "desired_date",
            Enabled = () =>
            {
              if (PrilatixApp.Config.GlobalSettings.request.desiredDate == null) return false;
              int _enabled = 0;
              if (PrilatixApp.Config.GlobalSettings.request.desiredDate.enabled == 3)
              {
                try
                {
                  _enabled = PrilatixApp.Config.GlobalSettings.request.desiredDate.ReqTypes[request.cat_type_id.ToString()];
                }
                catch
                {
                  _enabled = 0;
                }
              }
              else
              {
                _enabled = PrilatixApp.Config.GlobalSettings.request.desiredDate.enabled;
              }
              return _enabled > 0 && Acl.Access(Acl.Modules.request_fields_desiredDate, Acl.Action.Read, false);
            },
            RequiredFunc = () =>
            {
              if (PrilatixApp.Config.GlobalSettings.request.desiredDate == null) return false;
              int _enabled = 0;
              if (PrilatixApp.Config.GlobalSettings.request.desiredDate.enabled == 3)
              {
                try
                {
                  _enabled = PrilatixApp.Config.GlobalSettings.request.desiredDate.ReqTypes[request.cat_type_id.ToString()];
                }
                catch
                {
                  _enabled = 0;
                }
              }
              else
              {
                _enabled = PrilatixApp.Config.GlobalSettings.request.desiredDate.enabled;
              }
              return _enabled == (int)calculated.formCell.requiredType.required;
            },
            Title = Language.Translate("prilatix_req_desiredTime"),
            FieldValue = () =>
            {
              return request.desired_date;
            },
            AclField = Acl.Modules.request_fields_desiredDate,
            CheckRequiredField = () =>
            {
              if (request.desired_date.Year != 1) return true;
              return false;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request.desired_date;
            },
            SaveAction = (obj) =>
            {
              request.desired_date = (DateTime)obj;
            },
            View = new RenlaVio.v2.Views.FormField.DateTimeField()
          };
        }
        return _desiredTime;
      }
    }
    FormCell _desiredTime;
    /// <summary>
    /// Solver note for existing requests, normalized in FieldValue like the solution.
    /// </summary>
    public FormCell SolverNote
    {
      get
      {
        if (_solverNote == null || ForceReload)
        {
          _solverNote = new FormCell(controller)
          {
            key = "solver_note",
            Enabled = () =>
            {
              return PrilatixApp.Config.GlobalSettings.request.solver_note != null && PrilatixApp.Config.GlobalSettings.request.solver_note.enabled && request.mobile_sync != Enums.ObjectStatus.New;
            },
            Required = false,
            Title = Language.Translate("prilatix_req_solverNote"),
            FieldValue = () =>
            {
              return StringUtils.HtmlConvert(request.solver_note).Replace("\n", "").Replace("\r", "").Replace(" ", "");
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request.solver_note;
            },
            SaveAction = (obj) =>
            {
              request.solver_note = (string)obj;
            },
            View = new RenlaVio.v2.Views.FormField.HtmlField() { AlignbTitleLeft = true }
          };
        }
        return _solverNote;
      }
    }
    FormCell _solverNote;

    /// <summary>
    /// Link type to a related request, offered only for a new request that has a related request
    /// name. The title includes that name as it was when the cell was created.
    /// </summary>
    public FormCell Relation
    {
      get
      {
        if (_relation == null || ForceReload)
        {
          _relation = new FormCell(controller)
          {
            key = "_relation",
            Enabled = () =>
            {
              return request.mobile_sync == Enums.ObjectStatus.New && !string.IsNullOrWhiteSpace(request.RelatedRequestName) && Acl.Access(Acl.Modules.request_tab_relations, Acl.Action.Read, false);
            },
            Required = false,
            Title = Language.Translate("task_link_lbl") + " (" + request.RelatedRequestName + ")",
            FieldValue = () =>
            {
              return request.RelatedRequestType;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).DataSet = RequestToRequestRelations.GetTypes();
              (obj as FormCell.IView).Data = request.RelatedRequestType;
            },
            SaveAction = (obj) =>
            {
              if (obj is String str)
              {
                request.RelatedRequestType = str;
              }
            },
            View = new RenlaVio.v2.Views.FormField.SelectField() { UseStringKey = true }
          };
        }
        return _relation;
      }
    }
    FormCell _relation;

    /// <summary>
    /// Visibility select backed by two flags. FieldValue gives "hidden" when hidden_for_customer is
    /// set, "internal" when only not_for_customer is set, and "" otherwise.
    /// </summary>
    public FormCell Visibility
    {
      get
      {
        if (_visibility == null || ForceReload)
        {
          _visibility = new FormCell(controller)
          {
            key = "req_visiblity",
            Enabled = () =>
            {
              return Acl.Access(Acl.Modules.request_fields_forCustomer, Acl.Action.Read, false);
            },
            Required = false,
            Title = Language.Translate("prilatix_req_visiblity"),
            FieldValue = () =>
            {
              return ((request.hidden_for_customer > 0 ? "hidden" : (request.not_for_customer > 0 ? "internal" : "")));
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).DataSet = visibility;
              // When loading, either flag puts "hidden" into the view.
              if (request.hidden_for_customer > 0)
              {
                (obj as FormCell.IView).Data = "hidden";
              }
              else if (request.not_for_customer > 0)
              {
                (obj as FormCell.IView).Data = "hidden";
              }
              else
              {
                (obj as FormCell.IView).Data = "";
              }
            },
            SaveAction = (obj) =>
            {
              // "" clears both flags, while "hidden" and "internal" both set both flags to 1.
              switch ((String)obj)
              {
                case "":
                  request.hidden_for_customer = 0;
                  request.not_for_customer = 0;
                  break;
                case "hidden":
                  request.hidden_for_customer = 1;
                  request.not_for_customer = 1;
                  break;
                case "internal":
  
                  request.hidden_for_customer = 1;
                  request.not_for_customer = 1;
                  break;
              }
            },
            View = new RenlaVio.v2.Views.FormField.ReqVisibilityField() { IconRef = "ico-visibility" }
          };
        }
        return _visibility;
      }
    }
    FormCell _visibility;

    /// <summary>
    /// Branch select. Saving a branch reloads places and keeps only the selected devices that
    /// belong to it. Example: devices [3, 5] and branch 8 keep those whose branch_ci_id is 8. The
    /// device view is then reloaded if the cell is enabled.
    /// </summary>
    public FormCell Branches
    {
      get
      {
        if (_branches == null || ForceReload)
        {
          _branches = new FormCell(controller)
          {
            key = "branch_id",
            Enabled = () =>
            {
              bool _enabled = false;
              try
              {
                _enabled = PrilatixApp.Config.GlobalSettings.request.branch.enabled;
              }
              catch
              {
              }
              return _enabled && Acl.Access(Acl.Modules.request_fields_branchId, Acl.Action.Read, false);
            },
            Required = false,
            Title = Language.Translate("req_advanced_data_operations_lbl"),
            FieldValue = () =>
            {
              return request.branch_id;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).DataSet = branches;
              (obj as FormCell.IView).Data = request.branch_id;
            },
            SaveAction = (obj) =>
            {
              request.branch_id = (int)obj;
              ReloadPlaces();

              if (request.branch_id > 0 && request.devices_id != null && request.devices_id.Count > 0)
              {
                var devices = PrilatixRepository.Query<CmdbCi>("SELECT * FROM CmdbCi WHERE id IN (" + string.Join(",", request.devices_id) + ") AND branch_ci_id = ?", request.branch_id);
                request.devices_id = devices.Select(arg => arg.id).ToList();
              }

              try
              {
                UIThread(() =>
                {
                  if (Devices != null && Devices.IsEnabled)
                  {
                    Devices?.LoadAction?.Invoke(Devices?.View);
                    Devices?.View?.LoadData();
                  }
                });
              }
              catch
              {

              }

            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _branches;
      }
    }
    FormCell _branches;

    /// <summary>
    /// Place select; the Branches cell fills its list through ReloadPlaces.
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
              bool _enabled = false;
              try
              {
                _enabled = PrilatixApp.Config.GlobalSettings.request.place.enabled;
              }
              catch
              {
              }
              return _enabled && Acl.Access(Acl.Modules.request_fields_placeId, Acl.Action.Read, false);
            },
            Required = false,
            Title = Language.Translate("req_advanced_data_places_lbl"),
            FieldValue = () =>
            {
              return request.place_id;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).DataSet = places;
              (obj as FormCell.IView).Data = request.place_id;
            },
            SaveAction = (obj) =>
            {
              request.place_id = (int)obj;
            },
            View = new RenlaVio.v2.Views.FormField.SelectField()
          };
        }
        return _places;
      }
    }
    FormCell _places;

    /// <summary>
    /// Attachment list, created without the controller, that ignores files in the
    /// "request_customer_discussion" category. FieldValue is the constant 1. Loading also sets the
    /// browser title and the change callback; saving accepts only a List&lt;Attachment&gt;.
    /// </summary>
    public FormCell AttachmentBrowser
    {
      get
      {
        if (_attachmentBrowser == null || ForceReload)
        {
          _attachmentBrowser = new FormCell()
          {
            key = "files",
            Enabled = () =>
            {
              return true;
            },
            Required = false,
            Title = Language.Translate("req_fulfillments_files_lbl"),
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request.files;
              if (((obj as FormCell.IView) as RenlaVio.v2.Views.FormField.AttachmentField) is RenlaVio.v2.Views.FormField.AttachmentField attachField)
              {
                attachField.OnChangedAction = () =>
                {
                  NotificationManager.ObjectAttachmentsChanged?.Invoke(this, request);
                };
                attachField.BrowserTitle = request.GetObjectTitle();
              }

            },
            SaveAction = (obj) =>
            {
              if (obj is List<Attachment> attach)
              {
                request.files = attach;
              }
            },
            FieldValue = () =>
            {
              return 1;
            },

            View = new RenlaVio.v2.Views.FormField.AttachmentField()
            {
              HardDelete = true,
              IgnoredCategories = new string[] { "request_customer_discussion" },
              OnChangedAction = () =>
              {
                NotificationManager.ObjectAttachmentsChanged?.Invoke(this, request);
              }
            }

          };
        }
        return _attachmentBrowser;
      }
    }
    FormCell _attachmentBrowser;

    /// <summary>
    /// A cell that is never enabled and never shown in reports; it only hosts a CompanyTags view.
    /// </summary>
    public FormCell FillsList
    {
      get
      {
        if (_fillsList == null || ForceReload)
        {
          _fillsList = new FormCell(controller)
          {
            Enabled = () =>
            {
              return false;
            },
            EnabledInReport = (FormCell cell) => { return false; },
            Required = false,
            DoNotFormatTitlle = true,
            Title = " ",
            FieldValue = () =>
            {
              return true;
            },
            LoadAction = (obj) =>
            {
            },
            SaveAction = (obj) =>
            {
            },
            View = new CompanyTags(controller, layout)
          };
        }
        return _fillsList;
      }
    }
    FormCell _fillsList;

    /// <summary>
    /// Completion view shown while the last state is close_confirm. It receives the whole request,
    /// and its save does nothing.
    /// </summary>
    public FormCell RequestCompletion
    {
      get
      {
        if (_requestCompletion == null || ForceReload)
        {
          _requestCompletion = new FormCell(controller)
          {
            key = "requestCompletion",
            Enabled = () =>
            {
              return lastState == (int)calculated.requestStatusEnum.close_confirm;
            },
            Required = false,
            ReadOnly = (bool obj) =>
            {
              return false;
            },
            FieldValue = () =>
            {
              return true;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request;
            },
            SaveAction = (obj) =>
            {
            },
            View = new RenlaVio.v2.Views.FormField.RequestCompletionField()
          };
        }
        return _requestCompletion;
      }
    }
    FormCell _requestCompletion;

    /// <summary>
    /// Event data for a completion answer: the request, whether it was accepted, a rating and a
    /// note.
    /// </summary>
    public class RequestCompletionArgs : System.EventArgs
    {
      public Request Request { get; set; }
      public bool Accept { get; set; }
      public string Rating { get; set; }
      public string Note { get; set; }
    }

    /// <summary>
    /// Test-result view, shown while the last state is 55, with the whole request as its data.
    /// </summary>
    public FormCell CustomerTestResult
    {
      get
      {
        if (_customerTestResult == null || ForceReload)
        {
          _customerTestResult = new FormCell(controller)
          {
            key = "customerTestResult",
            Title = Language.Translate("test_result"),
            Enabled = () =>
            {
              return lastState == 55;
            },
            Required = false,
            ReadOnly = (bool obj) =>
            {
              return false;
            },
            FieldValue = () =>
            {
              return true;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request;
            },
            SaveAction = (obj) =>
            {
            },
            View = new RenlaVio.v2.Views.FormField.CustomerTestResultField()
          };
        }
        return _customerTestResult;
      }
    }
    FormCell _customerTestResult;


    /// <summary>
    /// Claim view, shown while the last state is 58, with the whole request as its data.
    /// </summary>
    public FormCell ClaimStatusResult
    {
      get
      {
        if (_claimStatusResult == null || ForceReload)
        {
          _claimStatusResult = new FormCell(controller)
          {
            key = "claimStatusResult",
            Title = Language.Translate("claim"),
            Enabled = () =>
            {
              return lastState == 58;
            },
            Required = false,
            ReadOnly = (bool obj) =>
            {
              return false;
            },
            FieldValue = () =>
            {
              return true;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request;
            },
            SaveAction = (obj) =>
            {
            },
            View = new RenlaVio.v2.Views.FormField.ClaimStatusField()
          };
        }
        return _claimStatusResult;
      }
    }
    FormCell _claimStatusResult;

    /// <summary>
    /// Request weight, shown while the setting is on, the last state is below close_confirm and the
    /// ACL allows it.
    /// </summary>
    public FormCell Weight
    {
      get
      {
        if (_weight == null || ForceReload)
        {
          _weight = new FormCell(controller)
          {
            key = "request_weight",
            Title = Language.Translate("request_weight"),
            Enabled = () =>
            {
              return PrilatixApp.Config.GlobalSettings.request.request_weight && lastState < (int)calculated.requestStatusEnum.close_confirm && Acl.Access(Acl.Modules.request_fields_requestWeight, Acl.Action.Read, false);
            },
            Required = false,
            AclField = Acl.Modules.request_fields_requestWeight,
            ReadOnly = (bool obj) =>
            {
              if (obj) return true;
              return false;
            },
            FieldValue = () =>
            {
              return true;
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request.request_weight;
            },
            SaveAction = (obj) =>
            {
              try
              {

                // A comma is treated as the decimal mark and parsing ignores the user's culture.
                // Example: "2,5" and "2.5" both store 2.5; non-string values or unparsable text
                // leave the weight unchanged.
                if (obj is String s)
                {
                  double d = double.Parse(s.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
                  request.request_weight = d;
                }
              }
              catch { }
            },
            View = new RenlaVio.v2.Views.FormField.TextField()
            {
              Mode = RenlaVio.v2.Controls.TextBox.InputMode.Decimal
            }
          };
        }
        return _weight;
      }
    }
    FormCell _weight;

    /// <summary>
    /// Read-only creator field for existing requests; its view is disabled each time it loads.
    /// </summary>
    public FormCell InsertedBy
    {
      get
      {
        if (_insertedBy == null || ForceReload)
        {
          _insertedBy = new FormCell(controller)
          {
            Enabled = () =>
            {
              return request.mobile_sync != Enums.ObjectStatus.New;
            },
            key = "creator",
            ReadOnly = (bool obj) =>
            {
              return true;
            },
            Required = false,
            Title = Language.Translate("prilatix_default_created_by"),
            FieldValue = () =>
            {
              return "";
            },
            LoadAction = (obj) =>
            {
              (obj as FormCell.IView).Data = request.creator;
              _insertedBy.ViewEnabled = false;
            },
            SaveAction = (obj) =>
            {
            },
            View = new RenlaVio.v2.Views.FormField.TextField()
          };
        }
        return _insertedBy;
      }
    }
    FormCell _insertedBy;

    /// <summary>
    /// Tag multi-entry. Each load rebuilds the tag list before binding; saves may replace
    /// selectedTags, then rebuild the list and refresh the form.
    /// </summary>
    public FormCell Tags
    {
      get
      {
        if (_tags == null || ForceReload)
        {
          _tags = new FormCell(controller)
          {
            Enabled = () =>
            {
              return Acl.Access(Acl.Modules.request_fields_tags, Acl.Action.Read, false);
            },
            Required = false,
            key = "tags",
            Title = Language.Translate("prilatix_default_tags"),
            FieldValue = () =>
            {
              return request.selectedTags;
            },
            LoadAction = (obj) =>
            {
              InitTags();
              (obj as FormCell.IView).DataSet = tags;
              (obj as FormCell.IView).Data = request.selectedTags.Select(arg => GetInt(arg.id)).ToList();
            },
            SaveAction = (obj) =>
            {
              // The view may return full objects (ReturnFullObject) or plain ids, so each shape is
              // tried with its own cast, and a failed cast leaves that branch skipped.
              List<InovaObject> resTags = null;
              try
              {
                resTags = (List<InovaObject>)obj;
              }
              catch { }
              if (resTags != null)
              {
                List <int> checkList1 = resTags.Select(arg => (int)arg.id).OrderBy(arg => arg).ToList();
                List <int> checkList2 = request.selectedTags.Select(arg => ConvertToInt(arg.id)).OrderBy(arg => arg).ToList();

                if (checkList1 != checkList2)
                {
                  // Selected objects become Tag.Custom entries carrying the same id and value.
                  request.selectedTags = resTags.Select(arg => new Tag.Custom() { id = arg.id, name = arg.value }).ToList();
                  InitTags();
                  UIThread(RefreshContent);
                }
              }

              List<int> resIds = null;
              try
              {
                resIds = (List<int>)obj;
              } catch { }
              if (resIds != null)
              {
                // The id lists are compared as sorted JSON, so only a different set counts as a
                // change. Example: [4, 2] against stored [2, 4] give the same text and nothing is
                // saved.
                var s1 = Newtonsoft.Json.JsonConvert.SerializeObject(resIds.OrderBy(arg => arg).ToList());
                var s2 = Newtonsoft.Json.JsonConvert.SerializeObject(request.selectedTags.Select(arg => ConvertToInt(arg.id)).OrderBy(arg => arg).ToList());

                if (s1 !=s2)
                {
                  // Ids are matched against the view's current data set; items whose id cast fails
                  // are skipped.
                  request.selectedTags = (Tags.View.DataSet as List<InovaObject>)?.Where(arg => { try { return resIds.Contains((int)arg.id); } catch { return false; } }).Select(arg => new Tag.Custom() { id = arg.id, name = arg.value }).ToList();
                  InitTags();
                  UIThread(RefreshContent);
                }
              }

            },
            View = new RenlaVio.v2.Views.FormField.MultiEntryField()
            {
              ColSpan = 2,
              ReturnFullObject = true,
              AddNewRecordFunc = (obj) =>
              {
                // New free-text tags get negative ids, so they never collide with stored tag ids.
                // Each new one goes below the lowest id selected, and never above -100.
                return new InovaObject() { id = Math.Min(-100, (request.selectedTags?.Select(arg => ConvertToInt(arg.id)).DefaultIfEmpty(0).Min() ?? 0) - 1), value = obj };
              }
            }
          };
        }
        return _tags;
      }
    }
    FormCell _tags;
    /// <summary>
    /// Converts a tag id to int, returning 0 when it is null or cannot be converted.
    /// </summary>
    private int ConvertToInt(object id)
    {
      try
      {
        return Convert.ToInt32(id);
      } catch
      {
        return 0;
      }
    }
    /// <summary>
    /// Converts an id to int; on failure it returns minus the current tag count. Example: 3 tags
    /// give -3.
    /// </summary>
    private int GetInt(object test)
    {
      try
      {
        return Convert.ToInt32(test);
      }
      catch
      {
        return ((tags.Count) * -1);
      }
    }

    #region Offline checkers
    /// <summary>
    /// Offline entered-by candidates. With enteredBy status 2 and a company, customer-only users
    /// get the company's assigned users and others its visible users, both without easyclick users
    /// that have no operator, solver or admin role. Without a company the list is empty.
    /// </summary>
    private void EnteredOffline()
    {
      if(PrilatixApp.Config.GlobalSettings.request.enteredBy != null && PrilatixApp.Config.GlobalSettings.request.enteredBy.status == 2)
      {
        if (request.id_company > 0)
        {
          if (PrilatixApp.Config.User.Is_customer && !PrilatixApp.Config.User.Is_operator && !PrilatixApp.Config.User.Is_solver && !PrilatixApp.Config.User.is_admin)
          {
            enteredByUsers = Company.GetAssignedUsers(request.id_company, (User item) =>
            {
              if (item.Is_easyclick && !item.Is_operator && !item.Is_solver && !item.Is_admin)
              {
                return false;
              }
              return true;
            });
          }
          else
          {
            enteredByUsers = Company.GetVisibleUsers(request.id_company, (User item) =>
            {
              if (item.Is_easyclick && !item.Is_operator && !item.Is_solver && !item.Is_admin)
              {
                return false;
              }
              return true;
            });
          }
        } else
        {
          enteredByUsers = new List<InovaObject>();
        }
        if(enteredByUsers.Count() == 0)
        {
          if(enteredByUsers.Any(arg => ((int)arg.id != PrilatixApp.Config.User.id)))
          {
            enteredByUsers.Add(new InovaObject() { id = PrilatixApp.Config.User.id, value = PrilatixApp.Config.User.name });
          }
        }
        return;
      }
      // For other statuses, users come from InovaObjectManager.Users with the current entered-by
      // id, leaving out easyclick or customer accounts that are neither operator nor solver.
      enteredByUsers = InovaObjectManager.Users(new int[] { (request.user_entered_by != null) ? (int)request.user_entered_by : 0 }, false, (User item) =>
            {
              if (item.Is_easyclick || item.Is_customer)
              {
                if (!item.Is_operator && !item.Is_solver)
                {
                  return false;
                }
              }
              return true;
            });
    }
    /// <summary>
    /// Offline applicant candidates. With applicant status 3 they are the inferiors of the
    /// entered-by user, or an empty list with no further changes when none is set. Other statuses
    /// use all users.
    /// </summary>
    private void ApplicantOffline()
    {
      var entered_by_RES = PrilatixRepository.GetItem<User>((request.user_entered_by != null) ? (int)request.user_entered_by : 0);
      bool isNoAll = false;         
      if (PrilatixApp.Config.GlobalSettings.request.applicant != null && PrilatixApp.Config.GlobalSettings.request.applicant.status == 3)
      {
        if (request.user_entered_by != null && (int)request.user_entered_by > 0)
        {
          applicants = UserRelation.GetInferiors((int)request.user_entered_by);
        }
        else
        {
          isNoAll = true;
          applicants = new List<InovaObject>();
        }
      }
      else
      {
        applicants = InovaObjectManager.Users(new int[0], false, null);
      }
      if (!isNoAll)
      {
        // When any listed user differs from the entered-by user and that user exists locally, the
        // entered-by user is appended. All ids are then turned into strings, so they match the
        // applicant ids stored in the request JSON.
        if (applicants.Any(arg => (int)arg.id != request.user_entered_by) && entered_by_RES != null)
        {
          applicants.Add(new InovaObject() { id = entered_by_RES.id, value = entered_by_RES.name });
        }

        applicants = applicants.Select(arg => new InovaObject() { id = arg.id.ToString(), value = arg.value }).ToList();
      }

      applicants = applicants.Distinct().ToList();
    }
    /// <summary>
    /// Stores the entered-by user and runs the follow-up only when the id actually changed.
    /// </summary>
    private void SaveEntered(int result)
    {
      if (request.user_entered_by != result)
      {
        request.user_entered_by = result;
        AfterEnteredByChanged();
      }
    }
    /// <summary>
    /// With applicant status 3 the applicant list depends on the entered-by user, so it is reloaded
    /// and the applicant cleared.
    /// </summary>
    private void AfterEnteredByChanged()
    {
      if (PrilatixApp.Config.GlobalSettings.request.applicant != null)
      {
        if (PrilatixApp.Config.GlobalSettings.request.applicant.status == 3)
        {
          InitApplicants();
          Applicant.View.DataSet = applicants;
          request.applicant = "";
          Applicant.View.Data = 0;
          UIThread(Applicant.View.LoadData);
        }
      }
    }
    /// <summary>
    /// Builds the JSON stored in request.applicant. 0, "0" or null clear it. A numeric id is looked
    /// up: example 15 stores id "15" with that user's name, email and role flags, or the id text as
    /// name when no user is found. Text that is not a number, such as "reception", stores id "??"
    /// with the text as name and adds the text to the applicant list.
    /// </summary>
    private string SaveApplicant(object id)
    {
      if (id is Int32 result)
      {
        if (result == 0)
        {
          return "";
        }
      }
      if (id as string == "0" || id == null)
      {
        return "";
      }
      User applicantUser = null;
      bool isNoUser = false;

      try
      {
        applicantUser = PrilatixRepository.GetItem<User>(Convert.ToInt32(id));
      }
      catch { isNoUser = true; }
      Request.Applicant applicant = new Request.Applicant();
      applicant.id = (isNoUser ? "??" : id.ToString());
      applicant.name = (isNoUser ? id.ToString() : applicantUser != null ? applicantUser.name : id.ToString());
      applicant.email = applicantUser != null ? applicantUser.email : "";
      applicant.is_operator = (applicantUser != null) ? applicantUser.Is_operator : false;
      applicant.is_solver = (applicantUser != null) ? applicantUser.Is_solver : false;
      if(isNoUser)
      {
        applicants.Add(new InovaObject() { id = id, value=id.ToString()});
      }
      return JsonConvert.SerializeObject(applicant);
    }
    #endregion
  }



}
