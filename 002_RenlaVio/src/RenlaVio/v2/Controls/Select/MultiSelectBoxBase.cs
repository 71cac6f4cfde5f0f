/*
 * Keeps the choice in two places: the SelectedItems collection that the box shows, and the view
 * model's SelectedValues and SelectedKeys. A user edit to SelectedItems is pushed into the view
 * model, and a view model change to SelectedValues is copied back into SelectedItems. The syncing
 * flag stops that copy from being pushed back again. An extra list above the search line shows the
 * chosen entries, and a click on one of them removes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.ViewModels.Select;
using ValroRo;

namespace RenlaVio.v2.Controls.Select
{
    /// <summary>
    /// Select box that holds several chosen entries. The drop-down lists the chosen entries above
    /// the entries still to choose; a click on a chosen one removes it.
    /// </summary>
    public abstract class MultiSelectBoxBase : SelectBoxBase
    {
        private const int SelectedListHeight = 80;

        /// <summary>
        /// Holds the chosen entries in the drop-down; it gets a fresh copy of SelectedItems after
        /// each change.
        /// </summary>
        private readonly ListBox selectedList = new ListBox { Height = SelectedListHeight };
        /// <summary>
        /// Set only while SyncSelectedItems rebuilds SelectedItems from the view model.
        /// </summary>
        private bool syncing;

        protected MultiSelectBoxBase()
        {
            // The handler is attached in the constructor, so each later change to SelectedItems,
            // including those made before loading, reaches the view model.
            SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;
        }

        protected abstract MultiSelectBaseViewModel MultiViewModel { get; }

        protected override SelectBaseViewModel ViewModel => MultiViewModel;

        /// <summary>
        /// With this set, SelectedIntKeys gives the chosen entries themselves instead of their
        /// numbers.
        /// </summary>
        public bool ReturnFullObject { get; set; }

        /// <summary>
        /// The chosen entries as the box shows them; changing this collection changes the choice.
        /// </summary>
        public ObservableCollection<IListItem> SelectedItems { get; } = new ObservableCollection<IListItem>();

        public List<IListItem> SelectedValues
        {
            get
            {
                // Reading this never gives null: a missing list is replaced by an empty one in the
                // view model.
                if (MultiViewModel.SelectedValues == null)
                {
                    MultiViewModel.SelectedValues = new List<IListItem>();
                }
                return MultiViewModel.SelectedValues;
            }
            set => MultiViewModel.SelectedValues = value;
        }

        public List<string> SelectedKeys
        {
            get => MultiViewModel.SelectedKeys;
            set => MultiViewModel.SelectedKeys = value;
        }

        /// <summary>
        /// The choice as numbers (entries whose key is no number are left out), or as the entries
        /// themselves with ReturnFullObject. Takes any list of numbers, keys or entries.
        /// </summary>
        public object SelectedIntKeys
        {
            get
            {
                if (ReturnFullObject)
                {
                    // Entries that already are InovaObject are returned as they are; others are
                    // wrapped with id set to the key and value set to the text.
                    return MultiViewModel.SelectedValues?.Select(arg => arg as InovaObject ?? new InovaObject { id = arg.Key, value = arg.Text }).ToList();
                }
                // Example: keys "3", "x" and "12" give [3, 12].
                return MultiViewModel.SelectedKeys?.Where(arg => int.TryParse(arg, out _)).Select(int.Parse).ToList();
            }
            set
            {
                // Nulls are skipped, entries give their Key, and anything else gives ToString();
                // [5, "7", an entry with key "9"] becomes ["5", "7", "9"], and a non-enumerable
                // value gives null.
                MultiViewModel.SelectedKeys = (value as IEnumerable)?.Cast<object>()
                    .Where(arg => arg != null)
                    .Select(arg => arg is IListItem item ? item.Key : arg.ToString())
                    .ToList();
            }
        }

        protected override string DisplayText
        {
            get
            {
                var values = MultiViewModel.SelectedValues;
                // Example: entries with texts "Red" and "Blue" show as "Red, Blue"; no entries
                // give null, so the placeholder shows.
                return values == null || values.Count == 0 ? null : string.Join(", ", values.Select(arg => arg?.Text));
            }
        }

        /// <summary>
        /// Searches again, so entries just chosen or removed leave or return to the list.
        /// </summary>
        public void ReloadItems()
        {
            var text = MultiViewModel.SearchText;
            // The search text is first changed to a different value (a single space when it is
            // null), so that the restoring assignment is a real change even when the text is
            // unchanged.
            MultiViewModel.SearchText = (text ?? "") + " ";
            MultiViewModel.SearchText = text;
        }

        protected override void InitDropDownLayout()
        {
            dropDownLayout.BeginVertical();
            // Added before calling base, so the chosen entries sit above the search line and the
            // result list.
            dropDownLayout.Add(selectedList, true, false);
            dropDownLayout.EndVertical();
            base.InitDropDownLayout();
        }

        protected override void OnItemPicked(IListItem item)
        {
            // Null and entries whose key is already chosen are ignored. An add raises
            // CollectionChanged, which updates the view model and searches again.
            if (item != null && !SelectedItems.Any(arg => arg.Key == item.Key))
            {
                SelectedItems.Add(item);
            }
        }

        protected override void ClearValue()
        {
            // Clear raises CollectionChanged once, so the view model receives an empty list.
            SelectedItems.Clear();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Attached on load and removed on unload, so only one subscription exists while the
            // box is loaded.
            selectedList.MouseUp += SelectedList_MouseUp;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            selectedList.MouseUp -= SelectedList_MouseUp;
            base.OnUnLoad(e);
        }

        protected override void OnViewModelPropertyChanged(string propertyName)
        {
            switch (propertyName)
            {
                // Key changes only re-announce the key properties; the shown items follow the
                // SelectedValues notification.
                case nameof(MultiSelectBaseViewModel.SelectedKeys):
                    OnPropertyChanged(nameof(SelectedKeys));
                    OnPropertyChanged(nameof(SelectedIntKeys));
                    break;
                case nameof(MultiSelectBaseViewModel.SelectedValues):
                    // Runs on the UI thread, because SelectBoxBase marshals the view model's
                    // notifications there.
                    SyncSelectedItems();
                    ShowValue();
                    OnPropertyChanged(nameof(SelectedValues));
                    OnPropertyChanged(nameof(StringValue));
                    // SelectedIntKeys depends on the values only in full-object mode, so it is
                    // raised here just then.
                    if (ReturnFullObject)
                    {
                        OnPropertyChanged(nameof(SelectedIntKeys));
                    }
                    break;
            }
        }

        private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!syncing)
            {
                // Skipped while syncing, because each Clear and Add inside SyncSelectedItems would
                // otherwise push an intermediate list back into the view model.
                MultiViewModel.SelectedValues = SelectedItems.ToList();
                ReloadItems();
            }
            // The list gets a copy, so it does not hold the live collection.
            selectedList.DataStore = SelectedItems.ToList();
        }

        private void SelectedList_MouseUp(object sender, MouseEventArgs e)
        {
            // A disabled box keeps its choice. Remove raises CollectionChanged, which updates the
            // view model.
            if (Enabled && selectedList.SelectedValue is IListItem item)
            {
                SelectedItems.Remove(item);
            }
        }

        private void SyncSelectedItems()
        {
            syncing = true;
            SelectedItems.Clear();
            // A null list from the view model empties the box.
            foreach (var item in MultiViewModel.SelectedValues ?? new List<IListItem>())
            {
                SelectedItems.Add(item);
            }
            syncing = false;
            // Needed because CollectionChanged also fired during the rebuild and set the list at
            // each step; this sets the final state.
            selectedList.DataStore = SelectedItems.ToList();
        }
    }
}
