/*
 * Extends the segment tool item with four settings for a count display: whether an icon is
 * allowed, whether only the count is highlighted, an optional count and its color. Each setter
 * stores the value and calls OnPropertyChanged with the property's name only when the new value
 * differs from the stored one.
 */
using Eto.Drawing;

namespace RenlaVio.v2.Models
{
    public class SegmentCountToolItem : SegmentToolItem
    {
        private bool _iconAllowed;
        public bool IconAllowed
        {
            get => _iconAllowed;
            set
            {
                if (_iconAllowed != value)
                {
                    _iconAllowed = value;
                    OnPropertyChanged(nameof(IconAllowed));
                }
            }
        }

        private bool _highlightOnly;
        public bool HighlightCountOnly
        {
            get => _highlightOnly;
            set
            {
                if(_highlightOnly != value)
                {
                    _highlightOnly = value;
                    OnPropertyChanged(nameof(HighlightCountOnly));
                }
            }
        }

        private int? _count;
        /// <summary>
        /// Null means no count is set; a change between null and a number still counts as a
        /// difference and is reported.
        /// </summary>
        public int? Count
        {
            get => _count;
            set
            {
                if (_count != value)
                {
                    _count = value;
                    OnPropertyChanged(nameof(Count));
                }
            }
        }

        private Color _countColor;
        public Color CountColor
        {
            get => _countColor;
            set
            {
                // The colors are compared by value, so assigning an equal color reports nothing.
                if(_countColor != value)
                {
                    _countColor = value;
                    OnPropertyChanged(nameof(CountColor));
                }
            }
        }
    }
}
