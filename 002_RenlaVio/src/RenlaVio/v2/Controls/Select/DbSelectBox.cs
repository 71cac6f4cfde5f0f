using RenlaVio.v2.ViewModels.Select;

namespace RenlaVio.v2.Controls.Select
{
    /// <summary>
    /// Single choice out of a table of the local database. DbParams: table, select list (id and
    /// value), key condition, search condition (with #searchfor#), order by, optional key column.
    /// </summary>
    public class DbSelectBox : SingleSelectBoxBase
    {
        private readonly DbSelectBoxViewModel viewModel = new DbSelectBoxViewModel();

        public DbSelectBox()
        {
            AttachViewModel();
        }

        protected override SingleSelectBaseViewModel SingleViewModel => viewModel;

        public string[] DbParams
        {
            get => viewModel.DbParams;
            set
            {
                if (viewModel.DbParams != value)
                {
                    viewModel.DbParams = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
