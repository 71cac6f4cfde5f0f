using System.Collections.Generic;
using Eto.Drawing;

namespace RenlaVio.v2.Models
{
    /// <summary>
    /// One choice of a segment group in the tool panel. Id identifies the choice to the list,
    /// Tag tells apart the kinds of choices in one group, and DefaultTitle keeps the title without
    /// the count that the list adds to it.
    /// </summary>
    public class SegmentToolItem : BaseToolItem
    {
        private bool _selected;
        private Color _highlightColor = PrilatixColors.HighlightColor;
        private string _iconResource;
        private object _commandParamater;

        public object Id { get; set; }

        public string Tag { get; set; }

        public string DefaultTitle { get; set; }

        /// <summary>
        /// Space around the item in the tool panel, read once when the row is built.
        /// </summary>
        public Padding Margin { get; set; }

        /// <summary>
        /// Choices shown below this one while it is selected.
        /// </summary>
        public List<SegmentToolItem> SubItems { get; set; }

        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged(nameof(Selected));
                }
            }
        }

        public Color HighlightColor
        {
            get => _highlightColor;
            set
            {
                if (_highlightColor != value)
                {
                    _highlightColor = value;
                    OnPropertyChanged(nameof(HighlightColor));
                }
            }
        }

        public string IconResource
        {
            get => _iconResource;
            set
            {
                if (_iconResource != value)
                {
                    _iconResource = value;
                    OnPropertyChanged(nameof(IconResource));
                }
            }
        }

        public object CommandParamater
        {
            get => _commandParamater;
            set
            {
                if (_commandParamater != value)
                {
                    _commandParamater = value;
                    OnPropertyChanged(nameof(CommandParamater));
                }
            }
        }
    }
}
