/*
 * Runs paged SQL searches through PrilatixRepository for a multi-select list, leaving out rows
 * whose keys are already selected. DbParams holds the query parts by position. Every query maps
 * its rows into ObjectId values whose id and value become a list item's Key and Text.
 * PerformSearch builds count and page queries on a worker thread, then replaces Items and the
 * pagination text on the UI thread. LoadSelectedValue turns the selected keys back into list
 * items.
 */
using Prilatix;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Select
{
    public class DbMultiSelectBoxViewModel : MultiSelectBaseViewModel
    {
        #region Properties

        /// <summary>
        /// Counts rows where the WhereFilter part holds. The count is aliased to id so it maps into
        /// ObjectId. Any exception yields 0.
        /// </summary>
        public override int Count
        {
            get
            {
             try
             {
                    return PrilatixRepository.Query<Prilatix.ObjectId>($"SELECT count(*) as id FROM {Table} WHERE {WhereFilter}").FirstOrDefault().id;
                } catch
             {
                    return 0;
             }
            }
        }

        /// <summary>
        /// Positions: 0 table, 1 select columns, 2 filter column or condition, 3 search expression,
        /// 4 sort clause, 5 key column. Sort is read only when there are exactly five entries, and
        /// Key only when there are exactly six.
        /// </summary>
        private string[] _bbParams;

        public string[] DbParams
        {
            get => _bbParams;

            set
            {
                if (_bbParams != value)
                {
                    _bbParams = value;
                    OnPropertyChanged();
                }
            }
        }

        private string Key
        {
            get
            {
                if (DbParams.Length != 6)
                    return "";
                else
               return DbParams[5];
            }
        }

        private string Search
        {
            get
            {
                return DbParams[3];
            }
        }

        private string SelectFields
        {
            get
            {
                return DbParams[1];
            }
        }

        private string Sort
        {
            get
            {
                if (DbParams.Length != 5)
                    return "";
                else
                return DbParams[4];
            }
        }

        private string Table
        {
            get
            {
                return DbParams[0];
            }
        }

        private string WhereFilter
        {
            get
            {
                return DbParams[2];
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Comma-joins the selected keys unquoted for an IN list, e.g. ["3","7"] gives "3,7". Null
        /// or empty keys give an empty string.
        /// </summary>
        protected virtual string GetNotIn()
        {
            string notIn = "";
            if (SelectedKeys != null && SelectedKeys.Count != 0)
            {
                notIn = string.Join(",", SelectedKeys);
            }

            return notIn;
        }

        protected override void LoadSelectedValue()
        {
            if (DbParams != null)
            {
                // Null keys set SelectedValues to null. Otherwise rows are matched on Key, or on
                // WhereFilter when Key is empty, against the joined keys.
                SelectedValues = SelectedKeys == null ? null : PrilatixRepository.Query<ObjectId>($"SELECT {SelectFields} FROM {Table} WHERE {(string.IsNullOrEmpty(Key) ? WhereFilter : Key)} IN ({string.Join(",", SelectedKeys)})").Select(arg => new ListItem { Key = arg.id.ToString(), Text = arg.value }).ToList<IListItem>();
            }
        }

        protected override async Task PerformSearch()
        {
            List<ListItem> temp = null;

            await Task.Run(() =>
            {
                // Diacritics are removed and single quotes doubled so the term can sit inside a
                // quoted SQL literal.
                string searchFor = StringUtils.RemoveDiacritics(SearchText)?.Replace("'", "''");
                // With Offset 20 and sort "ORDER BY name" this gives " ORDER BY name LIMIT 10
                // OFFSET 20", one page of limit rows.
                string filter = " " + Sort + " LIMIT " + limit + " OFFSET " + Offset;
                string notIn = GetNotIn();

                // Without a search term, rows whose WhereFilter value is among the selected keys
                // are left out. On any exception TotalRecords becomes 0 and temp stays null, so
                // the list ends up empty.
                if (string.IsNullOrEmpty(searchFor))
                {
                    try
                    {
                        TotalRecords = PrilatixRepository.Query<Prilatix.ObjectId>($"SELECT count(*) as id FROM {Table} WHERE {WhereFilter} NOT IN ({notIn})").FirstOrDefault().id;
                        temp = PrilatixRepository.Query<Prilatix.ObjectId>($"SELECT {SelectFields} FROM {Table} WHERE {WhereFilter} NOT IN ({notIn})" + filter).Select(arg => new ListItem { Key = arg.id.ToString(), Text = arg.value }).ToList();
                    }
                    catch
                    {
                        TotalRecords = 0;
                    }
                }
                else
                {
                    string queryfilter = "";

                    // The placeholder check ignores case. If Search contains the placeholder, the
                    // term is substituted into it; otherwise the Search column is matched with
                    // MATCH against the term wrapped in %.
                    if (Search.ToLower().Contains("#searchfor#"))
                    {
                        queryfilter = " WHERE (" + Search.Replace("#searchfor#", searchFor) + " ) ";
                    }
                    else
                    {
                        queryfilter = " WHERE (" + Search + " MATCH '%" + searchFor + "%' ) ";
                    }
                    // Selected keys are excluded only when a Key column is configured.
                    if (!string.IsNullOrEmpty(Key))
                    {
                        queryfilter += " AND " + Key + $" NOT IN ({notIn})";
                    }

                    try
                    {
                        TotalRecords = PrilatixRepository.Query<Prilatix.ObjectId>("SELECT  count(*) as id FROM " + Table + queryfilter).FirstOrDefault().id;
                        temp = PrilatixRepository.Query<Prilatix.ObjectId>("SELECT " + SelectFields + " FROM " + Table + queryfilter + filter).Select(arg => new ListItem { Key = arg.id.ToString(), Text = arg.value }).ToList();
                    }
                    catch
                    {
                        // A failed search leaves temp null and reports a total of -1, unlike the 0
                        // of the unfiltered branch.
                        TotalRecords = -1;
                    }
                }
            });

            // Items and PaginationString are updated through Application.Instance.Invoke on the UI
            // thread, since the queries ran inside Task.Run.
            Application.Instance.Invoke(() =>
            {
                Items.Clear();
                if (temp != null)
                    Items.AddRange(temp);

                // Shows From, To and Total, with To capped at the total. For example, Offset 20
                // with 25 records shows 20, 25 and 25.
                PaginationString = $"{Language.Translate("prilatix_default_from")}: {Offset.ToString()}   {Language.Translate("prilatix_default_to")}: {(Math.Min(Offset + limit, TotalRecords))}   {Language.Translate("prilatix_default_total")}: {TotalRecords.ToString()}";
            });
            temp = null;
        }

        #endregion Methods
    }
}
