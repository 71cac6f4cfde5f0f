/*
 * Holds the main window's bindable state: flags and status texts for connectors, sync and the
 * WebSocket link, the selected toolbar section, and whether the two Veltanor create entries are
 * shown. Each setter stores a new value and raises a change notification only when the value
 * differs from the old one, so assigning the same value again stays silent. Choosing a toolbar
 * section recomputes both visibility flags from the section and the app config before it announces
 * the section itself. Create-menu requests go to a navigation service that the constructor builds.
 */
using Prilatix;
using RenlaVio.v2.Services;
using Eto.Drawing;
using Eto.Forms;
using System.Runtime.CompilerServices;

namespace RenlaVio.v2.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// Nullable, so it has three states; the lifted != in the setter treats null and false as
        /// different, so going from null to false still raises a notification.
        /// </summary>
        private bool? _connectorsState;
        /// <summary>
        /// The setter compares with the string != operator, which checks the text, so assigning an
        /// equal string built elsewhere does not notify.
        /// </summary>
        private string _connectorsStatus;
        /// <summary>
        /// Both start hidden and change only through SelectedToolbarSection, so a first selection
        /// that keeps them hidden raises no change for them.
        /// </summary>
        private bool _createVeltanorInVisible = false;
        private bool _createVeltanorOutVisible = false;
        private bool _isSyncing;
        private MenuManager.MenuSection _selectedToolbarSection;
        private bool _syncState;
        private string _syncStatus;
        private bool _webSocketState;
        private string _webSocketStatus;
        /// <summary>
        /// Created in the constructor and never replaced, so ShowCreateMenu can call it without a
        /// null check.
        /// </summary>
        private Services.INavigationService navigationService;

        public bool? ConnectorsState
        {
            get => _connectorsState;
            set
            {
                if (_connectorsState != value)
                {
                    _connectorsState = value;
                    OnPropertyChanged();
                }
            }
        }

        public string ConnectorsStatus
        {
            get => _connectorsStatus;
            set
            {
                if (_connectorsStatus != value)
                {
                    _connectorsStatus = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool CreateVeltanorInVisible
        {
            get => _createVeltanorInVisible;
            set
            {
                if (_createVeltanorInVisible != value)
                {
                    _createVeltanorInVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool CreateVeltanorOutVisible
        {
            get => _createVeltanorOutVisible;
            set
            {
                if (_createVeltanorOutVisible != value)
                {
                    _createVeltanorOutVisible = value;
                    OnPropertyChanged();
                }
            }
        }
        
        private bool _isConnected;

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged();
                }
            }
        }
        
        public bool IsSyncing
        {
            get => _isSyncing;
            set
            {
                if (_isSyncing != value)
                {
                    _isSyncing = value;
                    OnPropertyChanged();
                }
            }
        }

        public MenuManager.MenuSection SelectedToolbarSection
        {
            get => _selectedToolbarSection;
            set
            {
                if (_selectedToolbarSection != value)
                {
                    _selectedToolbarSection = value;

                    // The Veltanor create entries appear only for the toolbar section with Id 17,
                    // and only when the config exists and VeltanorWarehouse is set. Every other
                    // section, including null, hides both entries.
                    if (value != null && value.Id == 17 && PrilatixApp.Config != null && 
                        PrilatixApp.Config.VeltanorWarehouse)
                    {
                        CreateVeltanorInVisible = true;
                        CreateVeltanorOutVisible = true;
                    }
                    else
                    {
                        CreateVeltanorInVisible = false;
                        CreateVeltanorOutVisible = false;
                    }

                    // Raised after both visibility flags are set, so a listener reacting to the
                    // section change already sees the flags that belong to it.
                    OnPropertyChanged();
                }
            }
        }

        public bool SyncState
        {
            get => _syncState;
            set
            {
                if (_syncState != value)
                {
                    _syncState = value;
                    OnPropertyChanged();
                }
            }
        }

        public string SyncStatus
        {
            get => _syncStatus;
            set
            {
                if (_syncStatus != value)
                {
                    _syncStatus = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool WebSocketState
        {
            get => _webSocketState;
            set
            {
                if (_webSocketState != value)
                {
                    _webSocketState = value;
                    OnPropertyChanged();
                }
            }
        }

        public string WebSocketStatus
        {
            get => _webSocketStatus;
            set
            {
                if (_webSocketStatus != value)
                {
                    _webSocketStatus = value;
                    OnPropertyChanged();
                }
            }
        }

        public MainViewModel()
        {
            navigationService = new Services.NavigationService();
        }

        /// <summary>
        /// Both arguments default to null and are passed on unchanged; what a null target or
        /// position means is decided by the navigation service.
        /// </summary>
        public void ShowCreateMenu(Control relativeTo = null, PointF? relativePos = null)
        {
            navigationService.CreateObjectMenu(relativeTo, relativePos);
        }

        /// <summary>
        /// Only forwards to the base. Setters call it with no argument, so the caller-member-name
        /// attribute fills in the name of the property being set.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }
    }
}
