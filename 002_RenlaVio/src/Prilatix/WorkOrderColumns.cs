/*
 * Defines the columns of the WorkOrder list. Create builds a new ColumnsConfig on each call, and
 * Columns caches one instance until Dispose clears it. CreateManagerAction turns a WorkOrder row
 * into a WorkOrderBasicManager. Several columns have EditField lambdas that cast that manager back
 * to pick their edit field, returning null for anything else. Each display lambda returns an empty
 * string for rows that are not a WorkOrder and catches exceptions from its main read.
 * Translations, solvers and ACL flags are evaluated while Create runs, so the cached set keeps
 * them until Dispose is called.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;

namespace Prilatix
{
    public static class WorkOrderColumns
    {
        private static ColumnsConfig _columns;
        public static void Dispose()
        {
            _columns = null;
        }
        public static ColumnsConfig Columns
        {
            get
            {
                // Lazy cache: only a null field triggers Create. Callers wanting a rebuilt set
                // should call Dispose first, or call Create directly, which does not touch the
                // cache.
                if (_columns == null) _columns = Create();
                return _columns;
            }
        }
        /// <summary>
        /// Adds the columns in a fixed order; the first seven set Enabled to true and the rest to
        /// false. Where DisabledByAcl is set, it is the negation of an Acl.Access read check, so it
        /// is true when read access is denied.
        /// </summary>
        public static ColumnsConfig Create()
        {
            var columns = new ColumnsConfig()
            {
                SortBy = 11001,
                SortOrder = 11000,
                ColsId = 11002,
                CreateManagerAction = (obj, prefix) =>
                {
                    // Non-WorkOrder rows get no manager; the EditField lambdas below only produce
                    // a field for a WorkOrderBasicManager.
                    if (obj is WorkOrder workOrder) return new WorkOrderBasicManager(workOrder);
                    return null;
                }
            };
            // Shared by the solver column as its DataSet and fetched once per Create call.
            var solvers = InovaObjectManager.Solvers(new int[] { }, true);
            // WARNING: columns needs to be initialized before anything here works
            columns.Columns.Add(new TextColumn("WorkOrder.number",
                Language.Translate("cdesk_default_number"),
                (arg) =>
                {
                    if (!(arg is WorkOrder request)) return "";
                    // Objects still marked New in mobile_sync show a translated label instead of
                    // their number; this check runs before the try block.
                    if (request.mobile_sync == Enums.ObjectStatus.New)
                        return Language.Translate("cdesk_new_lbl");
                    // Any exception while reading or formatting the value renders as an empty
                    // cell, and every column below follows the same pattern.
                    try
                    {
                        return request.number;
                    }
                    catch
                    {
                        return "";
                    }
                })
            { IsRightAligned = true, DefaultWidth = 75, Enabled = true, FilterType = FilterType.Number, DataType = DataType.Number,AltTitle=Language.Translate("cdesk_wo_num") });
           
            // Formats through DateTimeHelper.DateWithTime, as the other date columns here do, so
            // they all share one format.
            columns.Columns.Add(new TextColumn("WorkOrder.created_at", Language.Translate("cdesk_default_created_at"), (arg) =>
            {
                var request = arg as WorkOrder;
                if (request == null) return "";
                try
                {
                    // A date whose year is 1 is treated as unset, since the default DateTime falls
                    // in year 1. It renders empty instead of as a year-one date, and the assigned,
                    // due and updated columns do the same.
                    if (request.created_at.Year == 1) return "";
                    return DateTimeHelper.DateWithTime(request.created_at);
                }
                catch
                {
                    return "";
                }

            })
            { Enabled = true, FilterType = FilterType.Date, DataType = DataType.Date });
            columns.Columns.Add(new TextColumn("WorkOrder.name",
                Language.Translate("cdesk_wo_title"),
            (arg) =>
            {
                var request = arg as WorkOrder;
                if (request == null) return "";
                try
                {
                    return request.name;
                }
                catch
                {
                    return "";
                }
            })
            {
                // Name is the only Highlighted column; its EditField returns the manager's Title.
                DefaultWidth = 150,
                Highlighted = true,
                Enabled = true,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_workorder_fields_name, Acl.Action.Read, false),
                FilterType = FilterType.String,
                DataType = DataType.String,
                EditField = (manager) => {
                    // A null or differently typed manager yields no edit field.
                    if (manager != null) {
                        if (manager is WorkOrderBasicManager warranty) {
                            return warranty.Title;
                        }
                    }
                    return null;
                }
            });
            columns.Columns.Add(new TextColumn("User.nick",
                Language.Translate("task_solver_lbl"),

            (arg) =>
            {
                var request = arg as WorkOrder;

                if (request == null) return "";
                try
                {
                    return request.solver_name;
                }
                catch
                {
                    return "";
                }
            })
            {
                // The cell text is solver_name, but filtering uses User.id against the solvers
                // list.
                Enabled = true,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_workorder_fields_solverId, Acl.Action.Read, false),
                FilterType = FilterType.Object,
                DataSet = solvers,
                altKey = "User.id",
                DataType = DataType.Number,
                GetId = (arg) =>
                {
                    // Casting null to int? gives the conditional a nullable type, so non-WorkOrder
                    // rows yield null rather than zero.
                    var request = arg as WorkOrder;
                    return ((request == null) ? (int?)null : request.solver_id);
                },
                EditField = (manager) => {
                    if (manager != null) {
                        if (manager is WorkOrderBasicManager warranty) {
                            return warranty.Solver;
                        }
                    }
                    return null;
                }
            });
            columns.Columns.Add(new TextColumn("WorkOrder.status_id",
                    Language.Translate("req_request_status_lbl"),

               (arg) =>
               {
                   var request = arg as WorkOrder;

                   if (request == null) return "";
                   try
                   {
                       // The cell shows the status name looked up from status_id; GetId below
                       // exposes the raw id instead.
                       return WorkOrder.GetStatusName(request.status_id);
                   }
                   catch
                   {
                       return "";
                   }
               })
            {
                Enabled = true,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_workorder_fields_applicant, Acl.Action.Read, false),
                FilterType = FilterType.String,
                DataType = DataType.String,
                 GetId = (arg) =>
                 {
                     var request = arg as WorkOrder;
                     // Boxing to object lets null and status_id share one conditional type;
                     // non-WorkOrder rows give null.
                     return ((request == null) ? (object)null : request.status_id);
                 },
                EditField = (manager) => {
                    if (manager != null) {
                        if (manager is WorkOrderBasicManager warranty) {
                            return warranty.Status;
                        }
                    }
                    return null;
                }
            });
             // Displays assign_due_date and edits through the manager's Assign; it shares the
             // dates ACL module with the due date column.
             columns.Columns.Add(new TextColumn("WorkOrder.assigned_at", Language.Translate("wo_assing_term"), (arg) =>
            {
                var request = arg as WorkOrder;
                if (request == null) return "";
                try
                {
                    if (request.assign_due_date.Year == 1) return "";
                    return DateTimeHelper.DateWithTime(request.assign_due_date);
                }
                catch
                {
                    return "";
                }

            })
            {
                Enabled = true,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_workorder_fields_dates, Acl.Action.Read, false),
                FilterType = FilterType.Date,
                DataType = DataType.Date,
                EditField = (manager) => {
                    if (manager != null) {
                        if (manager is WorkOrderBasicManager warranty) {
                            return warranty.Assign;
                        }
                    }
                    return null;
                }
            });
            columns.Columns.Add(new TextColumn("WorkOrder.due_date", Language.Translate("req_request_completionTime_lbl"), (arg) =>
            {
                var request = arg as WorkOrder;

                if (request == null) return "";
                try
                {
                    if (request.due_date.Year == 1) return "";
                    return DateTimeHelper.DateWithTime(request.due_date);
                }
                catch
                {
                    return "";
                }

            })
            {
                Enabled = true,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_workorder_fields_dates, Acl.Action.Read, false),
                FilterType = FilterType.Date,
                DataType = DataType.Date,
                EditField = (manager) => {
                    if (manager != null) {
                        if (manager is WorkOrderBasicManager warranty) {
                             // The due date edits through the manager's Completion field.
                             return warranty.Completion ;
                        }
                    }
                    return null;
                }
            });
            // Starts with Enabled set to false and supplies CustomTooltip instead of ShowTooltip.
            columns.Columns.Add(new TextColumn("WorkOrder.description",
                Language.Translate("task_text_lbl"),
            (arg) =>
            {
                var request = arg as WorkOrder;
                if (request == null) return "";
                try
                {
                    // Converts HTML to text, then collapses tabs in order. Double tabs and
                    // newline-plus-tab are deleted, remaining tabs become spaces, and one pass
                    // turns each pair of spaces into one. Example: "a\n\tb\tc" gives "ab c". Four
                    // spaces shrink to two, not one, because Replace makes a single
                    // non-overlapping pass.
                    return StringUtils.HtmlConvert(request.description)
                        .Replace("\t\t", "")
                        .Replace("\n\t", "")
                        .Replace("\t", " ")
                        .Replace("  ", " ")
                        .TrimStart();
                }
                catch
                {
                    return "";
                }
            })
            {
                // The tooltip repeats the cell cleanup but keeps the text up to a length limit and
                // may add a header line.
                CustomTooltip =
                    (arg) =>
                    {
                        var request = arg as WorkOrder;
                        if (request == null) return "";
                        try
                        {
                            var msg = StringUtils.HtmlConvert(request.description);
                            msg = msg.Replace("\t\t", "");
                            msg = msg.Replace("\n\t", "");
                            msg = msg.Replace("\t", " ");
                            msg = msg.Replace("  ", " ");
                            msg = msg.TrimStart();
                            // Only texts longer than 405 characters are cut, to the first 400 plus
                            // five dots. For example, 500 characters become 405, while 403 stay
                            // untouched.
                            if (msg.Length > 405)
                                msg = msg.Substring(0, 400) + ".....";
                            // Objects marked New in mobile_sync show just the text. Others get a
                            // first line of Header, the lowercased translated word for from and
                            // created_by_name, then a line break.
                            if (request.mobile_sync == Enums.ObjectStatus.New)
                                return msg;
                            return request.Header + " " + Language.Translate("cdesk_default_from").ToLower() + " " + request.created_by_name + "\n" + msg;
                        }
                        catch
                        {
                            return "";
                        }
                    },
                DefaultWidth = 150,
                Enabled = false,
                DisabledByAcl =
                    !Acl.Access(Acl.Modules.request_workorder_fields_description, Acl.Action.Read, false),
                FilterType = FilterType.String,
                DataType = DataType.String,
                EditField = (manager) => {
                    if (manager != null) {
                        if (manager is WorkOrderBasicManager warranty) {
                            return warranty.Description;
                        }
                    }
                    return null;
                }
            });
            // Uses the same query-driven company filter as the push notification columns, keyed by
            // Company.id and displaying company_name.
            columns.Columns.Add(new TextColumn("Company.customer",
            Language.Translate("cdesk_tasks_assign_c"),
            (arg) =>
            {
                var request = arg as WorkOrder;
                if (request == null) return "";
                try
                {
                    return request.company_name;
                }
                catch
                {
                    return "";
                }
            })
            {
                Enabled = false,
                DisabledByAcl =
                    !Acl.Access(Acl.Modules.request_workorder_fields_requestId, Acl.Action.Read, false),
                FilterType = FilterType.ObjectQuery,
                DataQuery = new string[] { "Company", "id, name as value", "status='A' and id", "status='A' AND name_nd", "ORDER BY name ASC" },
                altKey = "Company.id",
                DataType = DataType.Number

            });
            // The creator, updater and entered-by columns are plain string filters with no edit
            // field.
            columns.Columns.Add(new TextColumn("Creator.nick",
                Language.Translate("cdesk_default_created_by"),
                    (arg) =>
                    {
                        var request = arg as WorkOrder;
                        if (request == null) return "";
                        try
                        {
                            return request.created_by_name;
                        }
                        catch
                        {
                            return "";
                        }
                    })
            {
                Enabled = false,
                DisabledByAcl =
                    !Acl.Access(Acl.Modules.request_workorder_fields_solverId, Acl.Action.Read, false),
                FilterType = FilterType.String,
                DataType = DataType.String
            });
            // Shows updated_by_name and, like the creator column, is gated by the solverId read
            // module.
            columns.Columns.Add(new TextColumn("UpdatedByUser.nick", Language.Translate("updatedby_lbl"), (arg) =>
            {
                var wo = arg as WorkOrder;
                if (wo == null) return "";
                try
                {
                    return wo.updated_by_name;
                }
                catch
                {
                    return "";
                }
            }
            )
            {
                Enabled = false,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_workorder_fields_solverId, Acl.Action.Read, false),
                FilterType = FilterType.String,
                DataType = DataType.String
            });
            columns.Columns.Add(new TextColumn("WorkOrder.updated_at", Language.Translate("cm_watch_last_updated"), (arg) =>
            {
                var request = arg as WorkOrder;
                if (request == null) return "";
                try
                {
                    if (request.updated_at.Year == 1) return "";
                    return DateTimeHelper.DateWithTime(request.updated_at);
                }
                catch
                {
                    return "";
                }

            }
            )
            {
                Enabled = false,
                FilterType = FilterType.Date,
                DataType = DataType.Date
            });
            columns.Columns.Add(new TextColumn("WorkOrder.applicant",
            Language.Translate("cdesk_req_applicant"),
            (arg) =>
            {
                var request = arg as WorkOrder;
                // Blank or whitespace applicant text returns early. Otherwise the string is parsed
                // as JSON into Request.Applicant, and malformed JSON or a null result lands in the
                // catch and shows empty.
                if (request == null || String.IsNullOrWhiteSpace(request.applicant)) return "";
                try
                {
                    var model = JsonConvert.DeserializeObject<Request.Applicant>(request.applicant);
                    return model.name;
                }
                catch
                {
                    return "";
                }
            })
            {
                Enabled = false,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_workorder_fields_applicant, Acl.Action.Read, false),
                FilterType = FilterType.String,
                DataType = DataType.String
            });
            columns.Columns.Add(new TextColumn("EnteredBy.nick", Language.Translate("cdesk_userEnteredBy"), (arg) =>
            {
                var request = arg as WorkOrder;
                if (request == null) return "";
                try
                {
                    return request.entered_by_name;
                }
                catch
                {
                    return "";
                }
            })
            {
                Enabled = false,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_workorder_fields_applicant, Acl.Action.Read, false),
                FilterType = FilterType.String,
                DataType = DataType.String
            });

            // Keyed "Fills" rather than a table.field pair; the cell shows the total fill time for
            // the work order.
            columns.Columns.Add(new TextColumn("Fills",
                Language.Translate("req_fulfillments_section"),

                (arg) =>
                {
                    var request = arg as WorkOrder;
                    if (request == null)
                        return "";
                    try
                    {
                        // Sums each fill's duration and treats the total as seconds for
                        // BaseFill.CalcDuration. For example, fills of 1800 and 2700 give 4500 s,
                        // a span of 1 h 15 min. No fills give a zero span, and a null Fills list
                        // throws into the catch and shows empty.
                        double val = 0;
                        foreach (var fill in request.Fills)
                        {
                            val += fill.duration;
                        }

                        return BaseFill.CalcDuration(TimeSpan.FromSeconds(val));
                    }
                    catch
                    {
                        return "";
                    }
                })
            {
                Enabled = false,
                FilterType = FilterType.Date,
                DataType = DataType.Date
            });
            // Returns the new instance without storing it; only the Columns getter caches.
            return columns;
        }


    }
}
