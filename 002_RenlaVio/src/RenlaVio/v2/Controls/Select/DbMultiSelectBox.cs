using RenlaVio.v2.ViewModels.Select;

namespace RenlaVio.v2.Controls.Select
{
    /// <summary>
    /// Several choices out of a table of the local database; DbParams as for DbSelectBox.
    /// </summary>
    public class DbMultiSelectBox : MultiSelectBoxBase
    {
        private readonly DbMultiSelectBoxViewModel viewModel = new DbMultiSelectBoxViewModel();

        public DbMultiSelectBox()
        {
            AttachViewModel();
        }

        protected override MultiSelectBaseViewModel MultiViewModel => viewModel;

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
