using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Eto.Forms;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Views
{
    /// <summary>
    /// Toolbar control that opens a drop-down popup below PlacementTarget. The popup is built on
    /// its first opening, when the control already has its size.
    /// </summary>
    public abstract class DropDownBase : Panel, INotifyPropertyChanged
    {
        private const int ReopenDelay = 250;

        private bool _isDropDownOpen;

        protected Popup dropDown;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// False for a short while after the popup closed. The click outside that closed it then
        /// cannot open it again at once.
        /// </summary>
        public bool CanOpenDropDown { get; private set; } = true;

        public bool IsDropDownOpen
        {
            get => _isDropDownOpen;
            set
            {
                if (_isDropDownOpen != value)
                {
                    if (value && dropDown == null)
                    {
                        InitDropDownLayout();
                    }
                    _isDropDownOpen = value;
                    if (dropDown != null && dropDown.IsOpen != value)
                    {
                        dropDown.IsOpen = value;
                    }
                    OnPropertyChanged();
                    if (!value)
                    {
                        BlockReopen();
                    }
                }
            }
        }

        protected abstract Control PlacementTarget { get; }

        protected abstract Control PopupContent { get; }

        protected DropDownBase()
        {
            InitLayout();
        }

        protected virtual void InitDropDownLayout()
        {
            dropDown = new Popup
            {
                PlacementTarget = PlacementTarget,
                Content = PopupContent
            };
            // The popup closes itself on an outside click; the binding carries that back.
            dropDown.Bind(c => c.IsOpen, this, m => m.IsDropDownOpen, DualBindingMode.TwoWay);
        }

        protected virtual void InitLayout()
        {
        }

        /// <summary>
        /// The popup's content on the drop-down panel, which draws its frame.
        /// </summary>
        protected static GridPanel CreatePopupPanel(Control content)
        {
            Panel panel1 = new Panel { Style = "DropDownPanel", BackgroundColor = PrilatixColors.DefaultBackground };
            panel1.Margin(2, 2, 2, 2);
            return new GridPanel
            {
                Panel1 = panel1,
                Panel2 = content
            };
        }

        /// <summary>
        /// Opens the popup, unless it has just closed; otherwise closes it.
        /// </summary>
        protected void ToggleDropDown()
        {
            if (CanOpenDropDown && !IsDropDownOpen)
            {
                IsDropDownOpen = true;
                return;
            }

            IsDropDownOpen = false;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private async void BlockReopen()
        {
            CanOpenDropDown = false;
            await Task.Delay(ReopenDelay);
            CanOpenDropDown = true;
        }
    }
}
