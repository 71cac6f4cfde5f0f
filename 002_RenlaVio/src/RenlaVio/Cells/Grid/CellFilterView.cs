/*
 * Hosts a grid filter cell whose content is an edit view built lazily from the CreateEditView
 * factory the first time Enabled is set. Enabled mirrors its value onto that content when it is a
 * PrilatixFilterView, and selection changes swap the background between the filter and focus
 * colors.
 */
using RenlaVio.Cells;
using RenlaVio.Cells.Enums;
using RenlaVio.Cells.Grid;
using RenlaVio.Controls;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;


namespace RenlaVio.Cells.Grid
{
    public class CellFilterView : CellRootView
    {
        public override bool Enabled
        {
            get { return enabled; }
            set
            {
                // Every set, even with an unchanged value, marks the view enabled and tries to
                // build content, so content exists before the value is pushed to it.
                ViewEnabled = true;
                SetView();
                if (enabled != value)
                {
                    enabled = value;
                    if (Content is PrilatixFilterView filterView)
                    {
                        filterView.Enabled = Enabled;
                    }
                }
            }
        }
        private bool enabled = false;
        public override GridLabel Label { get; protected set; }

        public CellFilterView() : base(ViewType.Filter)
        {

        }

        protected override void Initialize(int customHeight)
        {            
            Style = "gridFilter";
            BackgroundColor = ColorHelper.CellFilter;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(Selected))
            {
                BackgroundColor = Selected ? ColorHelper.CellFilterFocus : ColorHelper.CellFilter;
            }
            else if (propertyName == nameof(GridSelectedRow))
            {
                // A row of -1 is raised to 0; the reassignment reenters this method with 0, which
                // stops there.
                if (GridSelectedRow == -1)
                {
                    GridSelectedRow = 0;
                }
            }
        }        

        protected override void SetStyle()
        {
            
        }

        protected override void SetView()
        {
            // Content is built only once, and an existing EditView is reused rather than
            // recreated.
            if (Content == null && CreateEditView != null)
            {
                if (EditView == null)
                {
                    EditView = CreateEditView();
                }

                Content = EditView;
                if (Content is PrilatixFilterView filterView)
                {
                    filterView.Enabled = Enabled;
                }
            }
        }

        private async void RequestFocus()
        {
            // Focus is requested after a 5 ms delay; when EditView is null, nothing happens.
            await Task.Delay(5);
            EditView?.Focus();
        }
    }
}
