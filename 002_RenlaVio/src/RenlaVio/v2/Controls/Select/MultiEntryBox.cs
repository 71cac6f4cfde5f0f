using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;

namespace RenlaVio.v2.Controls.Select
{
    /// <summary>
    /// Multi select box that also takes free text: Enter in the search line turns the text into a
    /// new entry through AddNewRecordFunc, adds it to the list and chooses it.
    /// </summary>
    public class MultiEntryBox : MultiSelectBox
    {
        /// <summary>
        /// Raised with each entry made from free text.
        /// </summary>
        public event EventHandler<IListItem> ItemAdded;

        /// <summary>
        /// Makes an entry out of the typed text; null refuses the text.
        /// </summary>
        public Func<string, IListItem> AddNewRecordFunc { get; set; }

        /// <summary>
        /// Tells whether the first entry equals the second; by default entries with the same key
        /// are equal.
        /// </summary>
        public Func<IListItem, IListItem, bool> ContainsItemFunc { get; set; }

        /// <summary>
        /// A click anywhere on the box opens the drop-down, not only on its arrow.
        /// </summary>
        public bool OpenOnBackgroundClick { get; set; }

        /// <summary>
        /// Keeps at most one chosen entry: a new choice replaces the one before.
        /// </summary>
        public bool SingleSelection { get; set; }

        /// <summary>
        /// Key of the first chosen entry.
        /// </summary>
        public string SelectedKey
        {
            get => SelectedKeys?.FirstOrDefault();
            set => SelectedKeys = value == null ? null : new List<string> { value };
        }

        protected override void OnItemPicked(IListItem item)
        {
            if (SingleSelection && item != null)
            {
                SelectedItems.Clear();
                IsDropDownOpen = false;
            }
            base.OnItemPicked(item);
        }

        protected override void OnViewModelPropertyChanged(string propertyName)
        {
            base.OnViewModelPropertyChanged(propertyName);
            if (propertyName == nameof(SelectedKeys))
            {
                OnPropertyChanged(nameof(SelectedKey));
            }
        }

        protected override void OnSearchEnter(string text)
        {
            if (listBox.SelectedValue is IListItem item)
            {
                OnItemPicked(item);
                return;
            }

            if (string.IsNullOrWhiteSpace(text) || AddNewRecordFunc == null)
            {
                return;
            }

            var newItem = AddNewRecordFunc(text.Trim());
            if (newItem == null)
            {
                return;
            }

            var source = ItemSource ?? new List<IListItem>();
            var existing = source.FirstOrDefault(arg => Contains(arg, newItem));
            if (existing == null)
            {
                ItemSource = source.Concat(new[] { newItem }).ToList();
                existing = newItem;
            }

            searchBox.Text = "";
            OnItemPicked(existing);
            ItemAdded?.Invoke(this, existing);
        }

        protected override bool OpensOnHeaderClick => OpenOnBackgroundClick;

        private bool Contains(IListItem item, IListItem newItem)
        {
            return ContainsItemFunc != null ? ContainsItemFunc(newItem, item) : item?.Key == newItem.Key;
        }
    }
}
