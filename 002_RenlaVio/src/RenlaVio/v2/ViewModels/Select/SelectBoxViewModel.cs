/*
 * A select box view model that pages and filters an in-memory item list. PerformSearch filters
 * ItemSource on a worker thread, matching Text as a substring after lower-casing and removing
 * diacritics. It takes ten items from Offset and then updates Items and the pagination text on the
 * UI thread. Setting ItemSource reloads the selected value and calls Refresh.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Prilatix;
using Eto.Forms;

namespace RenlaVio.v2.ViewModels.Select
{
    public class SelectBoxViewModel : SingleSelectBaseViewModel
    {
        private List<IListItem> _itemSource;

        public List<IListItem> ItemSource
        {
            get { return _itemSource; }
            set
            {
                if (_itemSource != value)
                {
                    _itemSource = value;
                    OnPropertyChanged(nameof(ItemSource));
                }
            }
        }

        protected override void LoadSelectedValue()
        {
            if (ItemSource != null)
            {
                // Finds the item with SelectedKey but prefers the instance already in Items, so
                // SelectedValue is the displayed object; with no key match SelectedValue becomes
                // null.
                var item = ItemSource.FirstOrDefault(arg => arg != null && arg.Key == SelectedKey);

                if (item != null)
                {
                    var tempItem = Items.FirstOrDefault(arg => arg.Key == item.Key);
                    if (tempItem != null)
                    {
                        item = tempItem;
                    }
                }

                SelectedValue = item;
            }
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(ItemSource))
            {
                // Loads the selected value only when a key is set.
                if (!string.IsNullOrEmpty(SelectedKey))
                {
                    LoadSelectedValue();
                }

                Refresh();
            }
        }

        protected override async System.Threading.Tasks.Task PerformSearch()
        {
            List<IListItem> temp = null;
            await System.Threading.Tasks.Task.Run(() =>
            {
                if (string.IsNullOrEmpty(SearchText))
                {
                    // Example: Offset 20 with 35 items takes items 21 to 30 and sets TotalRecords
                    // to 35.
                    temp = ItemSource?.Skip(Offset).Take(10).ToList();
                    TotalRecords = ItemSource == null ? 0 : ItemSource.Count;
                }
                else
                {
                    var searchFor = SearchText.ToLower();
                    searchFor = StringUtils.RemoveDiacritics(searchFor);
                    // The filter runs twice: once to count all matches for the total, then again
                    // to take the page.
                    TotalRecords = ItemSource == null
                        ? 0
                        : ItemSource.Count(arg => StringUtils.RemoveDiacritics(arg?.Text?.ToLower()).Contains(searchFor));

                    temp = ItemSource?.Where(arg => StringUtils.RemoveDiacritics(arg?.Text?.ToLower()).Contains(searchFor)).Skip(Offset)
                        .Take(10)
                        .ToList();
                }
            });

            // Items and bound properties are changed through Application.Instance.Invoke, on the
            // UI thread.
            Application.Instance.Invoke(() =>
            {
                var selectedTempItem = ItemSource?.FirstOrDefault(arg => arg != null && arg.Key == SelectedKey);
                Items.Clear();
                if (temp != null)
                {
                    // Drops nulls and keeps only the first item per key; the entry for the
                    // selected key is then replaced with the first ItemSource item having that
                    // key.
                    temp = temp.Where(arg => arg != null).DistinctBy(arg => arg.Key).ToList();
                    var tmpIndex = temp.FindIndex(arg => arg != null && arg.Key == SelectedKey);
                    if (tmpIndex >= 0)
                    {
                        temp[tmpIndex] = selectedTempItem;
                    }

                    Items.AddRange(temp);
                }

                // Setting null first makes a change occur even when the key is the same as before.
                ListBoxSelectedKey = null;
                ListBoxSelectedKey = SelectedValue?.Key;
                // Example: Offset 30 with 35 total gives from 30, to Math.Min(40, 35) = 35, and
                // total 35.
                PaginationString = Language.Translate("cdesk_default_from") + ": " + Offset + "   " +
                                   Language.Translate("cdesk_default_to") + ": " +
                                   System.Math.Min(Offset + 10, TotalRecords) + "   " +
                                   Language.Translate("cdesk_default_total") + ": " +
                                   TotalRecords;
            });
            temp = null;
        }
    }
}
