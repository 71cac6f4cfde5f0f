/*
 * Builds the grid column set for fill records (BaseFill) and keeps one cached copy in a static
 * field. Reading Columns calls Create on first use, and Dispose clears the cache so the next read
 * builds it again. Create loads its lookup lists (solvers, billing items, link types, places) once
 * and captures them in the column delegates. Each TextColumn pairs a SQL column expression with a
 * translated header and a display delegate that returns text for one row. Many columns also carry
 * an EditField, which picks the matching editor from a BaseFillManager, and a GetId, which returns
 * the raw value behind the displayed text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using ValroRo;

namespace Prilatix
{
    public static class FillColumns
    {
        /// <summary>
        /// Null until Columns is first read, and null again after Dispose; while set, every read of
        /// Columns returns this same instance.
        /// </summary>
        private static ColumnsConfig _columns;
        public static ColumnsConfig Columns
        {
            get
            {
                // The configuration is built only when the cache is empty, so translations and
                // lookup lists reflect the state at first access, not the state at later reads.
                if (_columns == null)
                {
                    _columns = Create();
                }
                return _columns;
            }
        }
        /// <summary>
        /// Returns a new, independent configuration on every call and leaves the cached one
        /// unchanged; only the Columns getter stores the result.
        /// </summary>
        public static ColumnsConfig Create()
        {
            var cols = new ColumnsConfig
            {
                SortBy = 7001,
                SortOrder = 7000,
                ColsId = 7007,
                CreateManagerAction = (obj, prefix) => {
                    // Rows that are not BaseFill get no manager. BaseFill rows get an
                    // InternalFillManager when _internal is set, and a FillManager otherwise.
                    var work = obj as BaseFill;
                    if (work != null)
                    {
                        if (work._internal)
                        {
                            return new InternalFillManager(work);
                        }

                        return new FillManager(work);
                    }

                    return null;
                }
            };

            // These lookups are read once per Create call. The column delegates below keep using
            // these same lists, so later changes to solvers, billing items or places only appear
            // after Dispose and a rebuild.
            var solvers = InovaObjectManager.Solvers(new int[0], true);
            var linkTypes = BaseFill.LinkTypes;
            // Billing items are projected into id/value pairs. The same list serves as the filter
            // DataSet and as the lookup that turns billing_item_id into a title in the display
            // delegate.
            var billItems = PrilatixRepository.Query<BillingItem>("SELECT BillingItem.id, BillingItem.title FROM BillingItem ").Select(arg => new InovaObject
            {
                id = arg.id,
                value = arg.title
            }).ToList();
            var places = InovaObjectManager.GetFillPlacesAll();

            // The first argument is the SQL expression behind the column, here the fill number.
            // Records whose mobile_sync is New show the translated "new" label instead of a
            // number.
            cols.Columns.Add(new TextColumn("Fill.num", Language.Translate("prilatix_default_number"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    if (work.mobile_sync == Enums.ObjectStatus.New)
                    {
                        return Language.Translate("prilatix_new_lbl");
                    }

                    // As in every column below, any exception while reading the row yields an
                    // empty cell instead of propagating into the grid.
                    try
                    {
                        return work.num;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                IsRightAligned = true,
                DefaultWidth = 75,
                Enabled = true,
                FilterType = FilterType.Number,
                DataType = DataType.Number,
            });

            // The customer name is loaded lazily: when company_name is empty and company_id is
            // positive, the company is fetched and its name is written back onto the record, so
            // later renders of the same row skip the query. If no company is found, the name stays
            // null and null is returned.
            cols.Columns.Add(new TextColumn("Company.customer", Language.Translate("customer"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(work.company_name) && work.company_id > 0)
                        {
                            work.company_name = PrilatixRepository.GetItem<Company>(work.company_id)?.name;
                        }

                        return work.company_name;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = true,
                FilterType = FilterType.ObjectQuery,
                DataQuery = new[] { "Company", "id, name as value", "status='A' and id", "status='A' AND name_nd", "ORDER BY name ASC" },
                altKey = "Company.id",
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.Customer;
                    }
                    return null;
                },
                GetId = (obj) =>
                {
                    var work = obj as BaseFill;
                    return work?.company_id ?? 0;
                }
            });
            cols.Columns.Add(new TextColumn("Fill.description", Language.Translate("req_fulfillments_description_lbl"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        return work.description;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                DefaultWidth = 200,
                Enabled = true,
                FilterType = FilterType.String,
                DataType = DataType.String,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.Description;
                    }
                    return null;
                }
            });
            cols.Columns.Add(new TextColumn("Fill.valid_from", Language.Translate("req_fulfillments_startTime_lbl"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        // A year of 1 means the DateTime was never set (default value), so the
                        // cell is left blank instead of showing the minimum date.
                        if (work.valid_from.Year == 1)
                        {
                            return "";
                        }

                        return DateTimeHelper.DateWithTime(work.valid_from);
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)

            {
                Enabled = true,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.StartDate;
                    }
                    return null;
                }
            });
            cols.Columns.Add(new TextColumn("Fill.valid_to", Language.Translate("req_fulfillments_endTime_lbl"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        // Same unset-date rule as the start column: year 1 shows an empty cell.
                        if (work.valid_to.Year == 1)
                        {
                            return "";
                        }

                        return DateTimeHelper.DateWithTime(work.valid_to);
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = true,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.EndDate;
                    }
                    return null;
                }
            });

            // Shows the formatted DurationVal, while GetId exposes the raw duration field so
            // filtering and sorting work on the number, not the text.
            cols.Columns.Add(new TextColumn("Fill.duration", Language.Translate("fill_duration"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        return work.DurationVal;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = true,
                FilterType = FilterType.Time,
                DataType = DataType.Number,
                GetId = (obj) =>
                {
                    var work = obj as BaseFill;
                    if (work != null)
                    {
                        return work.duration;
                    }
                    return null;
                }
            });

            // The SQL key computes the seconds between valid_from and valid_to: the JulianDay
            // difference in days times 86400, cast to an integer. For example, 08:00 to 09:30 is
            // 0.0625 days, which gives 5400. The display delegate formats the same span with
            // CalcDuration only when both dates are set, and shows an empty cell otherwise.
            cols.Columns.Add(new TextColumn("Cast((JulianDay(Fill.valid_to) - JulianDay(Fill.valid_from))* 24 * 60 * 60 As Integer)", Language.Translate("ff_time"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    if (work.valid_from.Year > 1)
                    {
                        if (work.valid_to.Year > 1)
                        {
                            try
                            {
                                return BaseFill.CalcDuration(work.valid_to - work.valid_from);
                            }
                            catch
                            {
                                return "";
                            }
                        }
                    }
                }
                return "";
            }, true)
            {
                Enabled = true,
                FilterType = FilterType.Time,
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.DurationTable;
                    }
                    return null;
                },
                GetId = (obj) =>
                {
                    var work = obj as BaseFill;
                    if (work != null)
                    {
                        // GetId returns the TimeSpan valid_to − valid_from only when both dates
                        // have a year above 1, and null otherwise, matching the blank display.
                        if (work.valid_from.Year > 1)
                        {
                            if (work.valid_to.Year > 1)
                            {
                                return work.valid_to - work.valid_from;
                            }
                        }
                    }
                    return null;
                }
            });

            // Shows solver_name. The filter offers the preloaded solvers list, and GetId returns
            // solver_id.
            cols.Columns.Add(new TextColumn("User.nick", Language.Translate("req_request_solver_lbl"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        return work.solver_name;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = solvers,
                altKey = "User.id",
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.Solver;
                    }
                    return null;
                },
                GetId = (obj) =>
                {
                    var work = obj as BaseFill;
                    if (work != null)
                    {
                        return work.solver_id;
                    }
                    return null;
                }
            });

            cols.Columns.Add(new TextColumn("Fill.billing_item_id", Language.Translate("fill_billing_item"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        // Linear search of the preloaded billing items. If no id matches, control
                        // falls through to the empty string below, and an exception from the id
                        // cast is caught as well.
                        foreach (var sol in billItems)
                        {
                            if (work.billing_item_id == (int)sol.id)
                            {
                                return sol.value;
                            }
                        }
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = billItems,
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    // Only a FillManager supplies the billing-item editor. Any other manager type
                    // gets a null editor.
                    if (manager is FillManager mgr)
                    {
                        return mgr.BillItem;
                    }
                    return null;
                },
                GetId = (obj) =>
                {
                    var work = obj as BaseFill;
                    if (work != null)
                    {
                        return work.billing_item_id;
                    }
                    return null;
                }
            });

            cols.Columns.Add(new TextColumn("Fill.assign_id", Language.Translate("prilatix_fill_link_to"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        return work.GetAssignTypeLbl();
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                // Starts with Enabled false, unlike the columns above. Filter values come from
                // BaseFill.LinkTypes, and GetId returns assign_id.
                DefaultWidth = 150,
                Enabled = false,
                FilterType = FilterType.Object,
                DataSet = linkTypes,
                altKey = "Fill.assign_id",
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.LinkType;
                    }
                    return null;
                },
                GetId = (obj) =>
                {
                    var work = obj as BaseFill;
                    if (work != null)
                    {
                        return work.assign_id;
                    }
                    return null;
                }
            });
            // The key encodes the link type as a letter prefix before the linked id. For example,
            // assign_id 3 with request_id 42 gives 'c42', and any assign_id outside 1–4 falls to
            // 'e' with task_id. The altKey expression builds a readable label for each type
            // (company name, RC-, CD-, WO-, T- prefixes).
            cols.Columns.Add(new TextColumn("CASE WHEN Fill.assign_id = 1 THEN 'a' || Fill.company_id WHEN Fill.assign_id = 2 THEN 'b' || Fill.contract_id WHEN Fill.assign_id = 3 THEN 'c' || Fill.request_id WHEN Fill.assign_id = 4 THEN 'd' || Fill.work_order_id ELSE 'e' || Fill.task_id END", Language.Translate("task_link_lbl"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        return work.assign_value;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                DefaultWidth = 150,
                Enabled = false,
                FilterType = FilterType.ObjectQuery,
                altKey = "CASE WHEN Fill.assign_id = 1 THEN Company.name WHEN Fill.assign_id = 2 THEN 'RC-' || Contract.rc_num || ': ' || Contract.rc_title WHEN Fill.assign_id = 3 THEN CASE WHEN (Request.req_num > 0) THEN 'CD-' || Request.req_num || ': '|| Request.req_title  ELSE 'CD-' || Request.req_year || '-' || Request.req_year_num || ': ' || Request.req_title END WHEN Fill.assign_id = 4 THEN 'WO-' || WorkOrder.number || ': ' || WorkOrder.name ELSE 'T-' || Task.num || ': ' || Task.name END",
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.LinkValue;
                    }
                    return null;
                },
                GetId = (obj) =>
                {
                    var work = obj as BaseFill;
                    if (work != null)
                    {
                        // Each assign_id from 1 to 5 selects the matching foreign key. Any other
                        // value, and a row that is not a BaseFill, returns 0.
                        switch (work.assign_id)
                        {
                            case 1:
                                return work.company_id;
                            case 2:
                                return work.contract_id;
                            case 3:
                                return work.request_id;
                            case 4:
                                return work.work_order_id;
                            case 5:
                                return work.task_id;
                        }
                    }
                    return 0;
                }
            });


            // The header combines two translations, giving a label followed by the hour unit in
            // parentheses.
            cols.Columns.Add(new TextColumn("Fill.travel_period", Language.Translate("fill_travel_duration") + " (" + Language.Translate("prilatix_default_hour") + ")", (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        return work.travel_period;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = false,
                FilterType = FilterType.Number,
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.Duration;
                    }
                    return null;
                }
            });


            cols.Columns.Add(new TextColumn("Fill.travel_distance", Language.Translate("req_fulfillments_transportDistance_lbl") + " (km)", (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        return work.travel_distance;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = false,
                FilterType = FilterType.Number,
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.Distance;
                    }
                    return null;
                }
            });


            cols.Columns.Add(new TextColumn("Fill.travel_fixed", Language.Translate("req_fulfillments_transportFee_lbl"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        return work.travel_fixed;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = false,
                FilterType = FilterType.Number,
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.Fixed;
                    }
                    return null;
                }
            });


            cols.Columns.Add(new TextColumn("Fill.parking_fee", Language.Translate("req_fulfillments_totalParking_lbl"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        return work.parking_fee;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = false,
                FilterType = FilterType.Number,
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.Parking;
                    }
                    return null;
                }
            });


            cols.Columns.Add(new TextColumn("Fill.other_time", Language.Translate("req_fulfillments_otherTime_lbl"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        // other_time is read as seconds and shown as the hour and minute
                        // components of a TimeSpan. Hours is 0–23 with whole days not added, so
                        // 5400 s shows "1h 30m" and 90000 s shows "1h 0m".
                        return TimeSpan.FromSeconds(work.other_time).Hours + "h " + TimeSpan.FromSeconds(work.other_time).Minutes + "m";
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = false,
                FilterType = FilterType.Time,
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.OtherTimeTable;
                    }
                    return null;
                },
                GetId = (obj) =>
                {
                    var work = obj as BaseFill;
                    if (work != null)
                    {
                        // GetId returns the raw seconds rather than the formatted text.
                        return work.other_time;
                    }
                    return null;
                }
            });


            cols.Columns.Add(new TextColumn("Fill.used_material", Language.Translate("req_fulfillments_usedMaterial_lbl"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        return work.used_material;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = false,
                FilterType = FilterType.String,
                DataType = DataType.String,
                EditField = (manager) =>
                {
                    if (manager is BaseFillManager mgr)
                    {
                        return mgr.Material;
                    }
                    return null;
                }
            });

            cols.Columns.Add(new TextColumn("Fill.place_id", Language.Translate("req_fulfillments_location_lbl"), (arg) =>
            {
                var work = arg as BaseFill;
                if (work != null)
                {
                    try
                    {
                        // Resolves place_id to its name through the preloaded places list. No
                        // match returns the empty string below.
                        foreach (var sol in places)
                        {
                            if (work.place_id == (int)sol.id)
                            {
                                return sol.value;
                            }
                        }
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                // The column is disabled unless system categories exist with places_enabled true
                // and the fill place setting has enabled > 0. A null anywhere in either config
                // chain makes the inner test false, so the column ends up disabled.
                DisabledByAcl = !(PrilatixApp.Config?.GlobalSettings?.system?.categories != null && PrilatixApp.Config.GlobalSettings.system.categories.places_enabled && PrilatixApp.Config?.GlobalSettings?.fill?.place != null && PrilatixApp.Config.GlobalSettings.fill.place.enabled > 0),
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = places,
                DataType = DataType.Number,
                EditField = (manager) =>
                {
                    // As with billing items, only a FillManager provides the places editor.
                    if (manager is FillManager mgr)
                    {
                        return mgr.Places;
                    }
                    return null;
                },
                GetId = (obj) =>
                {
                    var work = obj as BaseFill;
                    if (work != null)
                    {
                        return work.place_id;
                    }
                    return null;
                }
            });

            return cols;
        }

        /// <summary>
        /// Drops the cached configuration. The next read of Columns calls Create again, which
        /// reloads translations and all lookup lists.
        /// </summary>
        public static void Dispose()
        {
            _columns = null;
        }
    }
}
