/*
 * Loads a single-select list from the database through PrilatixRepository, using paged SQL built
 * from the positional DbParams. Each ObjectId row's id and value become a list item's Key and
 * Text. Changing DbParams reloads the selected item when a key is set and restarts the base class
 * search timer. PerformSearch queries on a worker thread, then on the UI thread replaces Items and
 * reapplies the list box selection.
 */
using Prilatix;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Select
{
    public class DbSelectBoxViewModel : SingleSelectBaseViewModel
    {
        #region Properties

        /// <summary>
        /// Positions: 0 table, 1 select columns, 2 filter column, 3 search expression, 4 sort
        /// clause, 5 optional key column. Sort always reads index 4, so at least five entries are
        /// needed; Key is used only when there are exactly six.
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

        protected override void LoadSelectedValue()
        {
            if (DbParams != null)
            {
                // The selected key is passed as a ? parameter rather than joined into the SQL
                // text. It is matched on Key, or on WhereFilter when Key is empty.
                IListItem item = PrilatixRepository.Query<ObjectId>($"SELECT {SelectFields} FROM {Table} WHERE {(string.IsNullOrEmpty(Key) ? WhereFilter : Key)} = ? ", SelectedKey)?.Select(arg => new ListItem { Key = arg.id.ToString(), Text = arg.value }).FirstOrDefault();
                if (item != null)
                {
                    // Prefers the instance already in Items with the same key, so SelectedValue
                    // refers to the object the list holds.
                    IListItem l = Items.FirstOrDefault(arg => arg.Key == item.Key);
                    if (l != null)
                        item = l;
                }

                SelectedValue = item;
            }
        }

        /// <summary>
        /// Only DbParams gets extra handling here; SearchText, Offset and IsDropDownOpen are
        /// handled by the base override, which is called first.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(DbParams))
            {
                // Without a selected key there is nothing to look up, but the list is still
                // refreshed.
                if (!string.IsNullOrEmpty(SelectedKey))
                {
                    LoadSelectedValue();
                }
                Refresh();
            }
            
        }

        protected override async Task PerformSearch()
        {
            // Nothing is queried until DbParams is set.
            if (DbParams == null) return;

            List<ListItem> temp = null;

            await Task.Run(() =>
            {
                // Diacritics are removed and single quotes doubled for use inside a quoted SQL
                // literal.
                string searchFor = StringUtils.RemoveDiacritics(SearchText)?.Replace("'", "''");
                // Sort clause plus paging; for example, Offset 10 gives " <sort> LIMIT 10 OFFSET
                // 10".
                string filter = " " + Sort + " LIMIT " + limit + " OFFSET " + Offset;

                if (string.IsNullOrEmpty(searchFor))
                {
                    try
                    {
                        TotalRecords = PrilatixRepository.Query<Prilatix.ObjectId>($"SELECT count(*) as id FROM {Table} WHERE {WhereFilter} NOT IN ()").FirstOrDefault().id;
                        temp = PrilatixRepository.Query<Prilatix.ObjectId>($"SELECT {SelectFields} FROM {Table} WHERE {WhereFilter} NOT IN ()" + filter).Select(arg => new ListItem { Key = arg.id.ToString(), Text = arg.value }).ToList();
                    }
                    catch
                    {
                        TotalRecords = 0;
                    }
                }
                else
                {
                    string queryfilter = "";
                    // Case-insensitive check for the #searchfor# placeholder; without it, the
                    // Search column is matched with MATCH against the term wrapped in %. Unlike
                    // the multi-select version, no selected keys are excluded here.
                    if (Search.ToLower().Contains("#searchfor#"))
                    {
                        queryfilter = " WHERE " + Search.Replace("#searchfor#", searchFor);
                    }
                    else
                    {
                        queryfilter = " WHERE " + Search + " MATCH '%" + searchFor + "%'";
                    }
                    try
                    {
                        TotalRecords = PrilatixRepository.Query<Prilatix.ObjectId>("SELECT  count(*) as id FROM " + Table + queryfilter).FirstOrDefault().id;
                        temp = PrilatixRepository.Query<Prilatix.ObjectId>("SELECT " + SelectFields + " FROM " + Table + queryfilter + filter).Select(arg => new ListItem { Key = arg.id.ToString(), Text = arg.value }).ToList();
                    }
                    catch
                    {
                        // Any query failure leaves temp null and sets the total to -1.
                        TotalRecords = -1;
                    }
                }
            });

            Application.Instance.Invoke(() =>
            {
                Items.Clear();
                if (temp != null)
                    Items.AddRange(temp);

                // The setter notifies only on change, so clearing first makes it raise
                // PropertyChanged again even when the selected key is the same. This reapplies the
                // selection to the refilled list.
                ListBoxSelectedKey = null;
                ListBoxSelectedKey = SelectedValue?.Key;

                // To is Offset plus limit, capped at the total. For example, Offset 10 with 14
                // records gives 10, 14 and 14.
                PaginationString = $"{Language.Translate("prilatix_default_from")}: {Offset.ToString()}   {Language.Translate("prilatix_default_to")}: {(Math.Min(Offset + limit, TotalRecords))}   {Language.Translate("prilatix_default_total")}: {TotalRecords.ToString()}";
            });
            temp = null;
        }

        #endregion Methods
    }
}
