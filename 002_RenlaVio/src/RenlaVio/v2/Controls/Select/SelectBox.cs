/*
 * Holds an in-memory list of entries in its view model for a single choice, exposed as ItemSource
 * or as InovaSource, which takes any list and converts it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using RenlaVio.v2.ViewModels.Select;

namespace RenlaVio.v2.Controls.Select
{
    /// <summary>
    /// Single choice out of a list held in memory (ItemSource).
    /// </summary>
    public class SelectBox : SingleSelectBoxBase
    {
        private readonly SelectBoxViewModel viewModel = new SelectBoxViewModel();
        private object inovaSource;

        public SelectBox()
        {
            AttachViewModel();
        }

        protected override SingleSelectBaseViewModel SingleViewModel => viewModel;

        public List<IListItem> ItemSource
        {
            get => viewModel.ItemSource;
            set
            {
                // Unlike MultiSelectBox, only a different list reference reaches the view model
                // and raises PropertyChanged.
                if (viewModel.ItemSource != value)
                {
                    viewModel.ItemSource = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The data set of a form field; any list of entries.
        /// </summary>
        public object InovaSource
        {
            get => inovaSource;
            set
            {
                var changed = !ReferenceEquals(inovaSource, value);
                inovaSource = value;
                // A List<IListItem> is kept as it is, other enumerables are filtered down to their
                // IListItem elements, and a non-enumerable value gives null.
                ItemSource = value as List<IListItem> ?? (value as IEnumerable)?.OfType<IListItem>().ToList();
                // ItemSource is handed the value on every set, but InovaSource reports a change
                // only when the reference differs.
                if (changed)
                {
                    OnPropertyChanged();
                }
            }
        }
    }
}
