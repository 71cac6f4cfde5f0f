/*
 * Builds and caches one shared description of the offer list's columns, each pairing a key and a
 * translated header with a delegate that turns an Offer into display text. Create assembles the
 * whole set, loading the offer statuses and the user list once so that several columns can share
 * them as filter choices. The Columns property creates this set on first access and returns the
 * same instance after that, until Dispose clears the cache so the next access rebuilds it. Each
 * value delegate catches any exception and returns an empty string.
 */
using Prilatix;
using ValroRo;
using System;
using System.Collections.Generic;
using static Prilatix.InovaObjectManager;

namespace Prilatix
{
    /// <summary>
    /// Holds no per-instance state: the only state is the cached configuration in the static field
    /// below.
    /// </summary>
    public static class OfferColumns
    {
        /// <summary>
        /// Null until Columns is first read, and again after Dispose.
        /// </summary>
        private static ColumnsConfig _columns;

        /// <summary>
        /// Callers should go through this property rather than Create, so that all of them share
        /// one configuration and the status and user lists are fetched only once.
        /// </summary>
        public static ColumnsConfig Columns
        {
            get
            {
                // The null check makes the build lazy. After Dispose, the next read here runs
                // Create again and picks up fresh status and user data.
                if (_columns == null)
                {
                    _columns = Create();
                }
                return _columns;
            }
        }

        /// <summary>
        /// Each call returns a new configuration and queries statuses and users again. Columns are
        /// added in the order they should appear, and all of them except the updated_at column
        /// start enabled.
        /// </summary>
        public static ColumnsConfig Create()
        {
            var columns = new ColumnsConfig
            {
                SortBy = 2201,
                SortOrder = 22000,
                ColsId = 22005,
            };

            // Loaded once here and captured by the status column's value delegate and its filter,
            // so both read from the same list.
            List<InovaObject> tstatus = Offer.GetStatutes();

            // Shared as the filter choices of the leader, creator, updater and approver columns.
            List<InovaObject> users = Users(new int[0], true, null);



            // The pattern repeats in every column. The value delegate casts with as, so an
            // argument that is not an Offer becomes null. Reading a member of null then throws,
            // the catch turns that into an empty string, and the cell shows blank instead of
            // failing.
            columns.Columns.Add(new TextColumn("Offer.id", Language.Translate("prilatix_default_number"), delegate (object arg) { var e = arg as Offer; try { return e.id; } catch { return ""; } }, true)
            {
                IsRightAligned = true,
                Enabled = true,
                FilterType = FilterType.Number,
                DataType = DataType.Number,
                DefaultWidth = 75,
            });
          

            // A DateTime that was never set holds DateTime.MinValue, whose Year is 1. Such dates
            // show blank. Any other date, for example one with Year 2, goes through
            // DateTimeHelper.DateWithTime.
            columns.Columns.Add(new TextColumn("Offer.created_at", Language.Translate("prilatix_default_created_at"), delegate (object arg) { var e = arg as Offer; try { if (e.created_at.Year == 1) { return ""; } else { return DateTimeHelper.DateWithTime(e.created_at); } } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
            });

            columns.Columns.Add(new TextColumn("Offer.code", Language.Translate("code"), delegate (object arg) { var e = arg as Offer; try { return e.code; } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.String,
                DataType = DataType.String,
                DefaultWidth = 75,
            });


            columns.Columns.Add(new TextColumn("Offer.title", Language.Translate("cdkes_default_title"), delegate (object arg) { var e = arg as Offer; try { return e.title; } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.String,
                DataType = DataType.String,
                DefaultWidth = 75,
            });

            // Displays the stored company name but filters by number. GetId supplies company_id
            // under the altKey Company.id, and returns null when the row is not an Offer.
            columns.Columns.Add(new TextColumn("Company.customer", Language.Translate("company"), delegate (object arg) { var e = arg as Offer; try { return e.company_name; } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.ObjectQuery,
                DataQuery = new string[] { "Company", "id, name as value", "status='A' and id", "status='A' AND name_nd", "ORDER BY name ASC" },
                altKey = "Company.id",
                DataType = DataType.Number,
                GetId = delegate (object arg) { var task = arg as Offer; return (task != null) ? task.company_id : (long?) null; },
            });

            // Looks up the status label by comparing offer_status with each status id, cast to
            // int, and returns the first match. If no status matches, the loop ends and the cell
            // shows an empty string.
            columns.Columns.Add(new TextColumn("Offer.title", Language.Translate("task_status_lbl"), delegate (object arg) { var e = arg as Offer; try { foreach (ValroRo.InovaObject o in tstatus) { if (e.offer_status == (int)o.id) { return o.value; } } } catch { return ""; } return ""; }, true)
            {
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = tstatus,
                altKey = "Offer.offer_status",
                DataType = DataType.Number,
                GetId = delegate (object arg) { var task = arg as Offer; return (task != null) ? task.offer_status : (long?) null; },
            });

            // Shows leader_name, but the filter's id comes from responsible_person_id rather than
            // a field named after the leader.
            columns.Columns.Add(new TextColumn("Leader.name", Language.Translate("req_request_responsiblePerson_lbl"), delegate (object arg) { var e = arg as Offer; try { return e.leader_name; } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = users,
                altKey = "Leader.id",
                DataType = DataType.Number,
                GetId = delegate (object arg) { var task = arg as Offer; return (task != null) ? task.responsible_person_id : (long?)null; },
            });

           


            // Uses the same pattern as the leader column: the display name comes from creator_name
            // and the filter id from created_by.
            columns.Columns.Add(new TextColumn("Creator.name", Language.Translate("prilatix_default_created_by"), delegate (object arg) { var e = arg as Offer; try { return e.creator_name; } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = users,
                altKey = "Creator.id",
                DataType = DataType.Number,
                GetId = delegate (object arg) { var task = arg as Offer; return (task != null) ? task.created_by : (long?)null; },
            });

            columns.Columns.Add(new TextColumn("Updater.name", Language.Translate("updatedby_lbl"), delegate (object arg) { var e = arg as Offer; try { return e.updater_name; } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = users,
                altKey = "Updater.id",
                DataType = DataType.Number,
                GetId = delegate (object arg) { var task = arg as Offer; return (task != null) ? task.updated_by : (long?)null; },
            });


            // Uses the same blank-on-year-1 date rule as created_at. This is the one column that
            // starts with Enabled set to false.
            columns.Columns.Add(new TextColumn("Offer.updated_at", Language.Translate("cm_watch_last_updated"), delegate (object arg) { var e = arg as Offer; try { if (e.updated_at.Year == 1) { return ""; } else { return DateTimeHelper.DateWithTime(e.updated_at); } } catch { return ""; } }, true)
            {
                Enabled = false,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
            });

            columns.Columns.Add(new TextColumn("Contract.id", Language.Translate("task_case_lbl"), delegate (object arg) { var e = arg as Offer; try { return e.contract_name; } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.ObjectQuery,
                DataQuery = new string[] { "Contract", "id, rc_num || ': ' || rc_title as value", "id", "rc_title_nd", "ORDER BY rc_num DESC" },
                altKey = "Contract.id",
                DataType = DataType.Number,
                GetId = delegate (object arg) { var task = arg as Offer; return (task != null) ? task.contract_id : (long?)null; },
            });

            columns.Columns.Add(new TextColumn("Request.id", Language.Translate("prilatix_tasks_assign_r"), delegate (object arg) { var e = arg as Offer; try { return e.request_name; } catch { return ""; } }, true)
            {
                // The CASE chooses between two label forms. With req_num 15 and title X the label
                // is "CDR-15: X". With req_num 0, req_year 24 and req_year_num 7 it is "CDR-24-7:
                // X". Only requests with req_status below 80 are offered, and the newest by
                // idatetime come first.
                Enabled = true,
                FilterType = FilterType.ObjectQuery,
                DataQuery = new string[] { "REQUEST", "DISTINCT id, CASE WHEN (req_num > 0) THEN 'CDR-' || req_num || ': '|| req_title  ELSE 'CDR-' || req_year || '-' || req_year_num || ': ' || req_title END as value ", "req_status < 80 and id", "req_status < 80 AND req_title_nd", "ORDER BY idatetime DESC" },
                altKey = "Request.id",
                DataType = DataType.Number,
                GetId = delegate (object arg) { var task = arg as Offer; return (task != null) ? task.request_id : (long?) null; },
            });

            // The estimated due date, valid-to and approval date columns all share the
            // blank-on-year-1 rule and number filtering by date.
            columns.Columns.Add(new TextColumn("Offer.estimated_date_due", Language.Translate("req_proposal_deliveryDate_lbl"), delegate (object arg) { var e = arg as Offer; try { if (e.estimated_date_due.Year == 1) { return ""; } else { return DateTimeHelper.DateWithTime(e.estimated_date_due); } } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
            });

            columns.Columns.Add(new TextColumn("Offer.date_valid_to", Language.Translate("offer_valid_to"), delegate (object arg) { var e = arg as Offer; try { if (e.date_valid_to.Year == 1) { return ""; } else { return DateTimeHelper.DateWithTime(e.date_valid_to); } } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
            });

            columns.Columns.Add(new TextColumn("Offer.approved_at", Language.Translate("offer_approved_at"), delegate (object arg) { var e = arg as Offer; try { if (e.approved_at.Year == 1) { return ""; } else { return DateTimeHelper.DateWithTime(e.approved_at); } } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
            });

            // Shows approver_name, and its filter takes the id from approved_by, checked against
            // the shared user list.
            columns.Columns.Add(new TextColumn("Approver.name", Language.Translate("offer_approver"), delegate (object arg) { var e = arg as Offer; try { return e.approver_name; } catch { return ""; } }, true)
            {
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = users,
                altKey = "Approver.id",
                DataType = DataType.Number,
                GetId = delegate (object arg) { var task = arg as Offer; return (task != null) ? task.approved_by : (long?)null; },
            });

            // The price columns return the stored total directly and are right-aligned with a
            // numeric filter, like the id column.
            columns.Columns.Add(new TextColumn("Offer.price_total", Language.Translate("prilatix_price_wo_vat"), delegate (object arg) { var e = arg as Offer; try { return e.price_total; } catch { return ""; } }, true)
            {
                IsRightAligned = true,
                Enabled = true,
                FilterType = FilterType.Number,
                DataType = DataType.Number,
                DefaultWidth = 75,
            });
            columns.Columns.Add(new TextColumn("Offer.price_total_with_vat", Language.Translate("prilatix_price_w_vat"), delegate (object arg) { var e = arg as Offer; try { return e.price_total_with_vat; } catch { return ""; } }, true)
            {
                IsRightAligned = true,
                Enabled = true,
                FilterType = FilterType.Number,
                DataType = DataType.Number,
                DefaultWidth = 75,
            });

            return columns;
        }

        /// <summary>
        /// Drops the cached configuration. Anything already holding the old instance keeps it, and
        /// only later reads of Columns get a rebuilt one.
        /// </summary>
        public static void Dispose()
        {
            _columns = null;
        }
    }
}
