/*
 * Builds the column set for PushNotification rows lazily and only once, then keeps it in a static
 * field until Dispose clears it. Each column pairs a getter lambda with filter settings that name
 * the filter type, data type and lookup source. Each getter casts the row to PushNotification and
 * returns an empty string for any other object or on any exception. Titles come from
 * Language.Translate at build time, so a language change needs Dispose before the next read of
 * Columns.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Prilatix
{
    public static class PushColumns
    {
        private static ColumnsConfig _columns;

        public static ColumnsConfig Columns
        {
            get
            {
                // Only the first read at start, or the first after Dispose, builds the
                // configuration; later reads return the same instance.
                if (_columns == null)
                {
                    // The three numeric settings are passed through as given; WorkOrderColumns
                    // sets its own, different values.
                    _columns = new ColumnsConfig()
                    {
                        SortBy = 8001,
                        SortOrder = 8000,
                        ColsId = 8011
                    };
                    // Fetched once per build and handed to the User.nick column as its DataSet for
                    // object filtering.
                    var solvers = InovaObjectManager.Solvers(new int[] { }, true);

                    // Shows company_name but filters through altKey Company.id as a number, with
                    // choices loaded from the DataQuery parts rather than a fixed set.
                    _columns.Columns.Add(new TextColumn("Company.customer", Language.Translate("customer"),
                        (arg) =>
                        {
                            var pushNotification = arg as PushNotification;
                            if (pushNotification == null) return "";
                            // Property reads are wrapped so that a failing getter renders as an
                            // empty cell instead of breaking the column.
                            try
                            {
                                return pushNotification.company_name;
                            }
                            catch
                            {
                                return "";
                            }
                        })
                    {
                        Enabled = true,
                        FilterType = FilterType.ObjectQuery,
                        DataQuery = new string[] { "Company", "id, name as value", "status='A' and id", "status='A' AND name_nd", "ORDER BY name ASC" },
                        altKey = "Company.id",
                        DataType = DataType.Number
                    });

                    _columns.Columns.Add(new TextColumn("PushNotification.title_en",
                        Language.Translate("cdkes_default_title"),
                        arg =>
                        {
                            var pushNotification = arg as PushNotification;

                            if (pushNotification == null) return "";
                            try
                            {
                                return pushNotification.Title;
                            }
                            catch
                            {
                                return "";
                            }
                        })
                    {
                        // The title and content columns both set ShowTooltip and filter as
                        // strings; they differ only in width, 200 against 300.
                        DefaultWidth = 200,
                        ShowTooltip = true,
                        Enabled = true,
                        FilterType = FilterType.String,
                        DataType = DataType.String
                    });

                    _columns.Columns.Add(new TextColumn("PushNotification.content_en",
                        Language.Translate("cdesk_discussion_msg"),
                        (arg) =>
                        {
                            var pushNotification = arg as PushNotification;
                            if (pushNotification == null) return "";
                            try
                            {
                                return pushNotification.Content;
                            }
                            catch
                            {
                                return "";
                            }
                         
                        })
                    {
                        DefaultWidth = 300,
                        ShowTooltip = true,
                        Enabled = true,
                        FilterType = FilterType.String,
                        DataType = DataType.String
                    });
                    _columns.Columns.Add(new TextColumn("User.nick", Language.Translate("cdesk_default_user"),
                      (arg) =>
                      {
                          var pushNotification = arg as PushNotification;
                          if (pushNotification == null) return "";
                          try
                          {
                              return pushNotification.user_name;
                          }
                          catch
                          {
                              return "";
                          }
                      })
                    {
                        // Filters by User.id against the solvers list, while the cell shows
                        // user_name.
                        Enabled = true,
                        FilterType = FilterType.Object,
                        DataSet = solvers,
                        altKey = "User.id",
                        DataType = DataType.Number
                    });

                    _columns.Columns.Add(new TextColumn("PushNotification.idatetime",
                        Language.Translate("cdesk_default_date"),
                        (arg) =>
                        {
                            var pushNotification = arg as PushNotification;
                            if (pushNotification == null) return "";
                            try
                            {
                                // Uses the value's own ToString rather than DateTimeHelper, unlike
                                // the WorkOrder date columns.
                                return pushNotification.idatetime.ToString();
                            }
                            catch
                            {
                                return "";
                            }
                        })
                    {
                        Enabled = true,
                        FilterType = FilterType.Date,
                        DataType = DataType.Date
                    });
                }
                return _columns;
            }
        }

        /// <summary>
        /// Drops the cached configuration; the next read of Columns rebuilds it, re-translating
        /// titles and re-fetching solvers.
        /// </summary>
        public static void Dispose() {
            _columns = null;
        }
    }
}
