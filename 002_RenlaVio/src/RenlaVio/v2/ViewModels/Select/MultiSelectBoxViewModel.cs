/*
 * Filters and pages an in-memory ItemSource for a multi-select list, leaving out items whose keys
 * are already selected. A change of ItemSource, compared by JSON text, rebuilds SelectedValues
 * from the keys. PerformSearch matches the search text ignoring case and diacritics on a worker
 * thread, then replaces Items on the UI thread.
 */
using Eto.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace RenlaVio.v2.ViewModels.Select
{
    public class MultiSelectBoxViewModel : MultiSelectBaseViewModel
    {
        #region Properties

        public override int Count
        {
            get
            {
                if (ItemSource != null) return ItemSource.Count;
                else return 0;
            }
        }

        private List<IListItem> _itemSource;

        public List<IListItem> ItemSource
        {
            get => _itemSource;

            set
            {
                if (Newtonsoft.Json.JsonConvert.SerializeObject(_itemSource) != Newtonsoft.Json.JsonConvert.SerializeObject(value))
                {
                    _itemSource = value;
                    OnPropertyChanged();
                    LoadSelectedValue();
                }
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The result follows ItemSource order and drops keys that have no item. For example, with
        /// items a, b, c and keys [c, x], SelectedValues becomes [c]. Its keys then differ, so
        /// SelectedKeys is set to [c], and the next reload finds nothing changed.
        /// </summary>
        protected override void LoadSelectedValue()
        {
            if (ItemSource != null)
            {
                SelectedValues = ItemSource.Where(arg => SelectedKeys != null && SelectedKeys.Contains(arg.Key)).ToList();
            }
        }

      

        protected override async Task PerformSearch()
        {
            List<IListItem> temp = null;

            await Task.Run(() =>
            {
                // Without search text, takes the page at Offset from the unselected items and
                // counts all of them.
                if (string.IsNullOrEmpty(SearchText))
                {
                    temp = ItemSource?.Where(arg => SelectedKeys == null || !SelectedKeys.Contains(arg.Key)).Skip(Offset).Take(limit).ToList();
                    TotalRecords = ItemSource == null ? 0 : ItemSource.Count(arg => SelectedKeys == null || !SelectedKeys.Contains(arg.Key));
                }
                else
                {
                    // The term and each item's text are lowercased and stripped of diacritics
                    // before the substring test. The count and the page use the same condition.
                    string searchFor = SearchText.ToLower();
                    searchFor = Prilatix.StringUtils.RemoveDiacritics(searchFor);

                    TotalRecords = ItemSource == null ? 0 : ItemSource.Count(arg => (SelectedKeys == null || !SelectedKeys.Contains(arg?.Key)) && Prilatix.StringUtils.RemoveDiacritics(arg?.Text.ToLower()).Contains(searchFor));
                    temp = ItemSource?.Where(arg => SelectedKeys == null || !SelectedKeys.Contains(arg?.Key)).Where(arg => Prilatix.StringUtils.RemoveDiacritics(arg?.Text.ToLower())
                                                      .Contains(searchFor)).Skip(Offset).Take(limit).ToList();
                }
            });

            Application.Instance.Invoke(() =>
            {
                Items.Clear();
                if (temp != null)
                    Items.AddRange(temp);

                PaginationString = $"{Prilatix.Language.Translate("prilatix_default_from")}: {Offset.ToString()}   {Prilatix.Language.Translate("prilatix_default_to")}: {(System.Math.Min(Offset + limit, TotalRecords))}   {Prilatix.Language.Translate("prilatix_default_total")}: {TotalRecords.ToString()}";
            });
            temp = null;
        }

        #endregion Methods
    }
}
