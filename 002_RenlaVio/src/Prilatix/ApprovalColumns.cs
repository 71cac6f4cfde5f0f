/*
 * Builds and caches the column setup for an approval list. Each column pairs a key and a
 * translated title with a lambda that turns a row object into display text, plus filter and
 * data-type settings. Columns creates the setup on first read and keeps it until Dispose clears
 * the cache; the next read then runs Create again. Every column lambda returns an empty string for
 * objects that are not Approval instances and for reads that throw, so a bad row shows blank
 * instead of failing.
 */
using System.Collections.Generic;
using ValroRo;

#nullable enable
namespace Prilatix
{
    public static class ApprovalColumns
    {

        private static ColumnsConfig? _columns;
        public static ColumnsConfig Columns
        {
            get
            {
                if (_columns == null)
                {
                    _columns = Create();
                }
                return _columns;
            }
        }

        /// <summary>
        /// Builds a new configuration on every call. Titles and lookup labels are translated here,
        /// once, so a language change only appears after Dispose followed by a new Columns read.
        /// </summary>
        public static ColumnsConfig Create()
        {
            ColumnsConfig config = new ColumnsConfig()
            {
                SortBy = 20001,
                SortOrder = 20000,
                ColsId = 20002
            };

            // Lookup lists for the type and state columns. Each lambda below resolves an id by
            // scanning its list, and the same list instance is also passed as that column's
            // DataSet.
            List<InovaObject> methods = new List<InovaObject>
            {
                new InovaObject{id=1,value = Language.Translate("in_series")},
                new InovaObject{id=2,value = Language.Translate("parallel")}
            };

            // Matching is by id, not by position, so the ids do not need to be in order. A state
            // of 6 gives the partially approved label. A state with no entry here, such as 4,
            // falls out of the loop and shows as an empty string.
            List<InovaObject> statuses = new List<InovaObject>
            {
                new InovaObject{id=1,value = Language.Translate("approval_state_waiting")},
                new InovaObject{id=2,value = Language.Translate("approval_state_approved")},
                new InovaObject{id=6,value = Language.Translate("approval_state_approved_partially")},
                new InovaObject{id=3,value = Language.Translate("approval_state_declined")},
                new InovaObject{id=5,value = Language.Translate("approval_state_no_approvers")}
            };

            config.Columns.Add(new TextColumn("Approval.id", "ID", (_obj) =>
            {
                if (_obj is Approval approval)
                {
                    // Rows still marked New for sync show a translated label instead of their
                    // numeric id.
                    if (approval.mobile_sync == Enums.ObjectStatus.New)
                    {
                        return Language.Translate("cdesk_new_lbl");
                    }
                    else
                    {
                        try
                        {
                            int val = approval.id;
                            return val.ToString();
                        }
                        catch
                        {
                            return "";
                        }
                    }
                }
                return "";
            }, true)
            {
                DefaultWidth = 75,
                Enabled = true,
                FilterType = FilterType.Number,
                DataType = DataType.Number
            });

            config.Columns.Add(new TextColumn("Approval.created_at", Language.Translate("cdesk_default_created_at"), (_obj) =>
            {
                if (_obj is Approval approval)
                {
                    try
                    {
                        // Year 1 is the year of default(DateTime), so an unset creation time shows
                        // blank rather than as a first-century date.
                        if (approval.created_at.Year == 1)
                        {
                            return "";
                        }

                        return approval.created_at.DateWithTime();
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
                DataType = DataType.Date
            });

            config.Columns.Add(new TextColumn("Approval.name", Language.Translate("cdesk_approval_rule"), (_obj) =>
            {
                if (_obj is Approval approval)
                {
                    try
                    {
                        return approval.name;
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
                FilterType = FilterType.String,
                DataType = DataType.String
            });

            config.Columns.Add(new TextColumn("Approval.type", Language.Translate("approval_method"), (_obj) =>
            {
                if (_obj is Approval approval)
                {
                    try
                    {
                        // Convert.ToInt32 accepts any convertible stored value. For example, a
                        // type of 2 matches the second entry and shows the parallel label. A value
                        // with no match leaves the loop and reaches the final empty return.
                        var id = System.Convert.ToInt32(approval.type);
                        foreach (var obj in methods)
                        {
                            if (id == (int)obj.id)
                            {
                                return obj.value;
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
                DataSet = methods,
                DataType = DataType.Number
            });

            config.Columns.Add(new TextColumn("Approval.state", Language.Translate("task_status_lbl"), (_obj) =>
            {
                if (_obj is Approval approval)
                {
                    try
                    {
                        var id = System.Convert.ToInt32(approval.state);
                        foreach (var obj in statuses)
                        {
                            if (id == (int)obj.id)
                            {
                                return obj.value;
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
                DataSet = statuses,
                DataType = DataType.Number
            }); ;

            config.Columns.Add(new TextColumn("Approval.header", Language.Translate("cdesk_fill_link_to"), (_obj) =>
            {
                if (_obj is Approval approval)
                {
                    try
                    {
                        return approval.Header;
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
                DisabledInFilter = true,
                FilterType = FilterType.String,
                DataType = DataType.String
            });

            return config;
        }
        /// <summary>
        /// Only drops the cached configuration; nothing else is released. The next Columns read
        /// rebuilds it through Create.
        /// </summary>
        public static void Dispose()
        {
            _columns = null;
        }
    }
}
