/*
 * A clickable rounded entry made of an icon and a title. ImageRef loads the icon through
 * ResourcesManager, and Selected or HighlightColor recolour the entry through UpdateLook.
 * UpdateImage and UpdateLook are virtual, and imageView, label and layout are protected, so
 * subclasses can extend the row. A mouse release runs Command, and changes of Selected are
 * reported through PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Controls.Listing
{
    /// <summary>
    /// Entry of a segment group in the tool panel: icon and title; a click runs Command with
    /// CommandParamater, and the selected entry is filled with HighlightColor.
    /// </summary>
    public class SegmentToolItem : Panel, INotifyPropertyChanged
    {
        private const int IconSize = 20;

        /// <summary>
        /// Protected so that subclasses can add to the row and restyle it.
        /// </summary>
        protected readonly ImageView imageView;
        protected readonly Label label;
        protected readonly StackLayout layout;

        private Color _highlightColor = PrilatixColors.HighlightColor;
        private string _imageRef;
        private bool _selected;

        public event PropertyChangedEventHandler PropertyChanged;

        public SegmentToolItem()
        {
            // The icon stays hidden until an image is set.
            imageView = new ImageView { Size = new Size(IconSize, IconSize), Visible = false };
            label = new Label
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                VerticalAlignment = VerticalAlignment.Center
            };
            layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Padding(10, 5),
                Spacing = 10,
                Items = { imageView, new StackLayoutItem(label, true) }
            };
            Style = "rounded";
            Cursor = Cursors.Pointer;
            Content = layout;
            // UpdateLook is virtual, so an override runs here before the subclass constructor has
            // assigned its own fields.
            UpdateLook();
        }

        public Label Label => label;

        public ICommand Command { get; set; }

        public object CommandParamater { get; set; }

        public string ImageRef
        {
            get => _imageRef;
            set
            {
                _imageRef = value;
                // A null or empty ImageRef clears the icon without asking ResourcesManager.
                imageView.Image = string.IsNullOrEmpty(value) ? null : ResourcesManager.GetImage(value);
                UpdateImage();
            }
        }

        public Color HighlightColor
        {
            get => _highlightColor;
            set
            {
                _highlightColor = value;
                // Unlike Selected, a change of HighlightColor raises no PropertyChanged.
                UpdateLook();
            }
        }

        public bool Selected
        {
            get => _selected;
            set
            {
                // Only a real change restyles the entry and notifies, so assigning the current
                // value raises nothing.
                if (_selected != value)
                {
                    _selected = value;
                    UpdateLook();
                    // CallerMemberName fills in "Selected" as the property name.
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A disabled entry is not shown.
        /// </summary>
        public bool Disabled
        {
            get => !Visible;
            set => Visible = !value;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any mouse release over the entry runs Command with CommandParamater when CanExecute
            // allows it; Selected is not changed here.
            if (Command != null && Command.CanExecute(CommandParamater))
            {
                Command.Execute(CommandParamater);
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Shows the icon when there is one.
        /// </summary>
        protected virtual void UpdateImage()
        {
            imageView.Visible = imageView.Image != null;
        }

        /// <summary>
        /// Colours of the entry after Selected or HighlightColor changed.
        /// </summary>
        protected virtual void UpdateLook()
        {
            BackgroundColor = Selected ? HighlightColor : Colors.Transparent;
            // A selected entry's text takes the foreground GetForeground picks for HighlightColor;
            // other entries use the default foreground.
            label.TextColor = Selected ? PrilatixColors.GetForeground(HighlightColor) : PrilatixColors.DefaultForeground;
        }
    }
}
