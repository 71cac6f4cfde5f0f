/*
 * Wraps an icon in a rounded, padded panel that is painted with the highlight colour while
 * Selected is true and is transparent otherwise. It has no click handling of its own; other code
 * reacts to its mouse events and sets Selected.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    /// Toolbar icon button of the listing; Selected highlights it while the action it stands for
    /// is switched on.
    /// </summary>
    public class ActionToggleButton : Panel, INotifyPropertyChanged
    {
        private readonly ImageView imageView;
        private bool _selected;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Selected
        {
            get => _selected;
            set
            {
                // Only a real change repaints and raises PropertyChanged, so a binding that sets
                // the same value back does not loop.
                if (_selected != value)
                {
                    _selected = value;
                    BackgroundColor = value ? PrilatixColors.HighlightColor : Colors.Transparent;
                    OnPropertyChanged();
                }
            }
        }

        public ActionToggleButton(string icon)
        {
            imageView = new ImageView
            {
                Image = ResourcesManager.GetImage(icon),
                Cursor = Cursors.Pointer
            };
            Style = "rounded";
            Padding = new Padding(4);
            BackgroundColor = Colors.Transparent;
            Cursor = Cursors.Pointer;
            Content = imageView;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
