/*
 * Holds an in-memory list of entries in its view model and shows it as ItemSource, or as
 * InovaSource, which takes any list and converts it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using RenlaVio.v2.ViewModels.Select;

namespace RenlaVio.v2.Controls.Select
{
    /// <summary>
    /// Several choices out of a list held in memory (ItemSource).
    /// </summary>
    public class MultiSelectBox : MultiSelectBoxBase
    {
        private readonly MultiSelectBoxViewModel viewModel = new MultiSelectBoxViewModel();
        private object inovaSource;

        public MultiSelectBox()
        {
            AttachViewModel();
        }

        protected override MultiSelectBaseViewModel MultiViewModel => viewModel;

        public List<IListItem> ItemSource
        {
            get => viewModel.ItemSource;
            set
            {
                // Every assignment reaches the view model and raises PropertyChanged, even when
                // the same list is passed again.
                viewModel.ItemSource = value;
                OnPropertyChanged();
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
                // ItemSource is refreshed on every set, but InovaSource reports a change only when
                // the reference differs.
                if (changed)
                {
                    OnPropertyChanged();
                }
            }
        }
    }
}
