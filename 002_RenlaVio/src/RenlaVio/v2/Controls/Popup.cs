using Eto;
using Eto.Forms;
using RenlaVio.v2.IStyle;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Content shown over a placement target. The platform handler draws the popup, opens and
    /// closes it, and writes IsOpen back when the platform closes it by itself.
    /// </summary>
    [Handler(typeof(IHandler))]
    public class Popup : Panel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public new IHandler Handler => (IHandler)base.Handler;

        /// <summary>
        /// Every assignment is passed to the handler and raises PropertyChanged, also when the
        /// value stays the same.
        /// </summary>
        public virtual bool IsOpen
        {
            get => Handler.IsOpen;
            set
            {
                Handler.IsOpen = value;
                OnPropertyChanged();
            }
        }

        public Control PlacementTarget
        {
            get => Handler.PlacementTarget;
            set => Handler.PlacementTarget = value;
        }

        public double VerticalOffset
        {
            get => Handler.VerticalOffset;
            set => Handler.VerticalOffset = value;
        }

        public double HorizontalOffset
        {
            get => Handler.HorizontalOffset;
            set => Handler.HorizontalOffset = value;
        }

        /// <summary>
        /// Opens the popup at the mouse position from now on. Does nothing on a handler without
        /// IPopupStyle.
        /// </summary>
        public void SetPlacementMouse()
        {
            (Handler as IPopupStyle)?.SetPlacementMouse();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public new interface IHandler : Panel.IHandler
        {
            Control PlacementTarget { get; set; }
            bool IsOpen { get; set; }
            double VerticalOffset { get; set; }
            double HorizontalOffset { get; set; }
        }
    }
}
