/*
 * Shows a two-row summary of fill timing and travel figures: a row of translated headers over a
 * row of values, with each value bound to a FillListingViewModel. The grid is rebuilt whenever the
 * DataContext becomes a FillListingViewModel, and any other context hides the view. InitLayout
 * first drops the old value-label bindings, then creates fresh labels, queues the rows, sets the
 * titles and binds everything. Create then turns the queued rows into controls. IsInternalMode is
 * mirrored two-way from the view model, and each change re-runs SetTitles so the duration and
 * total headers switch wording.
 */
using Prilatix;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.ViewModels.Listing;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenlaVio.v2.Views.Listing
{
    internal class FillSummaryView : DynamicLayout, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for IsInternalMode; the setter compares against it, so assigning an equal
        /// value raises no event and leaves the titles alone.
        /// </summary>
        private bool _isInternalMode;
        /// <summary>
        /// Header labels are paired with *Val labels that carry bound values; all ten are replaced
        /// by new instances on every rebuild.
        /// </summary>
        private Label duration;
        private Label durationVal;
        private Label otherTime;
        private Label otherTimeVal;
        private Label totalTime;
        private Label totalTimeVal;
        private Label travelDistance;
        private Label travelDistanceVal;
        private Label travelPeriod;
        private Label travelPeriodVal;

        public bool IsInternalMode
        {
            get { return _isInternalMode; }
            set
            {
                if (_isInternalMode != value)
                {
                    _isInternalMode = value;
                    OnPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public FillSummaryView() : base()
        {
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Only a FillListingViewModel has the properties the bindings read, so for any other
            // context the view is just hidden and its previous labels are left in place.
            if (DataContext is FillListingViewModel)
            {
                Visible = true;
                // Clear empties the rows from the last build so the Begin/Add calls in InitLayout
                // do not stack a second copy; Create then builds controls from the new rows.
                Clear();
                InitLayout();
                Create();
            }
            else
                Visible = false;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            // Retitling runs after subscribers are notified, and only for this property; it uses
            // the header labels that InitLayout creates.
            if (propertyName == nameof(IsInternalMode))
            {
                SetTitles();
            }
        }

        private void SetTitles()
        {
            // Internal mode swaps the travel-duration and billing-time wording for work-hours
            // wording; each header repeats its text as its tooltip.
            duration.Text = duration.ToolTip = !IsInternalMode ? Language.Translate("fill_travel_duration") : Language.Translate("work_hours");
            otherTime.Text = otherTime.ToolTip = Language.Translate("req_fulfillments_otherTime_lbl");
            totalTime.Text = totalTime.ToolTip = !IsInternalMode ? Language.Translate("total_billing_time") : Language.Translate("total_work_hours");
            travelPeriod.Text = travelPeriod.ToolTip = Language.Translate("travel_period");
            travelDistance.Text = travelDistance.ToolTip = Language.Translate("travel_distance");
        }

        private void BindLabels()
        {
            durationVal.BindDataContext(c => c.Text, (FillListingViewModel m) => m.Duration);
            otherTimeVal.BindDataContext(c => c.Text, (FillListingViewModel m) => m.OtherTime);
            totalTimeVal.BindDataContext(c => c.Text, (FillListingViewModel m) => m.TotalTime);
            travelPeriodVal.BindDataContext(c => c.Text, (FillListingViewModel m) => m.TravelPeriod);
            travelDistanceVal.BindDataContext(c => c.Text, (FillListingViewModel m) => m.TravelDistance);
            // Bound last, so a value pushed from the view model triggers SetTitles only after
            // every header label exists.
            this.BindDataContext(c => c.IsInternalMode, (FillListingViewModel m) => m.IsInternalMode, DualBindingMode.TwoWay);
        }

        private Label createLabelHeader()
        {
            var lbl = new Label();
            lbl.Font = FormHelper.PoppinsSemiBold;
            lbl.TextColor = PrilatixColors.DefaultForeground;
            return lbl;
        }

        private Label createLabelVal()
        {
            var lbl = new Label();
            lbl.Font = FormHelper.PoppinsRegular;
            lbl.TextColor = PrilatixColors.Text1;
            return lbl;
        }

        private void InitLayout()
        {
            // The old value labels still hold bindings to the view model and are released before
            // the fields point at new labels; on the first build the fields are null and these
            // calls do nothing.
            UnbindLabels();

            // This also drops the view's own IsInternalMode binding, which BindLabels adds again.
            Unbind();

            duration = createLabelHeader();
            otherTime = createLabelHeader();
            totalTime = createLabelHeader();
            travelPeriod = createLabelHeader();
            travelDistance = createLabelHeader();

            durationVal = createLabelVal();
            otherTimeVal = createLabelVal();
            totalTimeVal = createLabelVal();
            travelPeriodVal = createLabelVal();
            travelDistanceVal = createLabelVal();

            // One vertical section with 20-pixel horizontal spacing holds two rows whose cells
            // line up by position: total, duration, other, period, distance.
            BeginVertical(null, new Size(20,0));
            BeginHorizontal();
            Add(totalTime);
            Add(duration);
            Add(otherTime);
            Add(travelPeriod);
            Add(travelDistance);
            EndHorizontal();

            BeginHorizontal();
            Add(totalTimeVal);
            Add(durationVal);
            Add(otherTimeVal);
            Add(travelPeriodVal);
            Add(travelDistanceVal);
            EndHorizontal();

            EndVertical();

            SetTitles();
            BindLabels();
        }

        private void UnbindLabels()
        {
            durationVal?.Unbind();
            otherTimeVal?.Unbind();
            totalTimeVal?.Unbind();
            travelPeriodVal?.Unbind();
            travelDistanceVal?.Unbind();
        }
    }
}
