/*
 * Adds a rounded count badge to the end of the inherited segment layout. Count fills the badge and
 * shows or hides it. IconAllowed, HighlightOnly and CountColor each rerun the overridden
 * UpdateImage or UpdateLook, which set icon visibility and colours on top of the base rules.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Controls.Listing
{
    /// <summary>
    /// Segment entry with a count badge after its title. With HighlightOnly only the badge takes
    /// CountColor, otherwise the selected entry is filled with it too; IconAllowed shows the icon.
    /// A null count hides the badge.
    /// </summary>
    public class SegmentCountToolItem : SegmentToolItem
    {
        private readonly Label countLbl;
        private readonly Panel countBorder;

        private int? _count;
        /// <summary>
        /// The badge uses the error notification colour until CountColor is set.
        /// </summary>
        private Color _countColor = PrilatixColors.NotificationCountError;
        private bool _highlightOnly;
        private bool _iconAllowed;

        public SegmentCountToolItem()
        {
            countLbl = new Label
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = Colors.White,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            countBorder = new Panel
            {
                Style = "rounded",
                Padding = new Padding(6, 0),
                MinimumSize = new Size(20, 20),
                Content = countLbl,
                Visible = false,
                Tag = 10
            };
            // The badge goes after the label in the row built by SegmentToolItem.
            layout.Items.Add(countBorder);
            // UpdateLook runs again because the base constructor called this override while
            // countBorder was still null. UpdateImage hides any icon, since IconAllowed starts
            // false.
            UpdateImage();
            UpdateLook();
        }

        public bool IconAllowed
        {
            get => _iconAllowed;
            set
            {
                _iconAllowed = value;
                UpdateImage();
            }
        }

        public bool HighlightOnly
        {
            get => _highlightOnly;
            set
            {
                _highlightOnly = value;
                UpdateLook();
            }
        }

        public Color CountColor
        {
            get => _countColor;
            set
            {
                _countColor = value;
                UpdateLook();
            }
        }

        public int? Count
        {
            get => _count;
            set
            {
                _count = value;
                countLbl.Text = value?.ToString();
                countBorder.Visible = value.HasValue;
            }
        }

        protected override void UpdateLook()
        {
            // Null only during the base constructor's call, before this class's fields are
            // assigned; the base colours apply then.
            if (countBorder == null)
            {
                base.UpdateLook();
                return;
            }
            countBorder.BackgroundColor = CountColor;
            countLbl.TextColor = PrilatixColors.GetForeground(CountColor);
            if (HighlightOnly)
            {
                // In highlight-only mode the entry is never filled and HighlightColor is not used;
                // a semi-bold title marks the selected entry instead.
                BackgroundColor = Colors.Transparent;
                label.TextColor = PrilatixColors.DefaultForeground;
                label.Font = Selected ? FormHelper.PoppinsSemiBold : FormHelper.PoppinsRegular;
            }
            else
            {
                base.UpdateLook();
            }
        }

        protected override void UpdateImage()
        {
            // Unlike the base rule, an icon that has been set stays hidden until IconAllowed is
            // true.
            imageView.Visible = IconAllowed && imageView.Image != null;
        }
    }
}
