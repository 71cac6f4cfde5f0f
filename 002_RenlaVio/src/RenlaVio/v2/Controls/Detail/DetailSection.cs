using Prilatix;
using RenlaVio.v2.ViewModels.Detail;
using Eto.Forms;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenlaVio.v2.Controls.Detail
{
    public abstract class DetailSection : PrilatixTabPage, INotifyPropertyChanged
    {
        bool _secondaryTabAvailable;
        private string headerText;


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when Visible changes, so the detail view can move the selection off a hidden tab.
        /// </summary>
        public event System.EventHandler VisibleChanged;

        public override bool Visible
        {
            get => base.Visible;
            set
            {
                if (base.Visible != value)
                {
                    base.Visible = value;
                    VisibleChanged?.Invoke(this, System.EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Read from the config on every access, so it follows the current setting.
        /// </summary>
        public bool TrimTabHeader => !PrilatixApp.Config.ShowTabHeaders;
        public bool SecondaryTabAvailable
        {
            get
            {
                return _secondaryTabAvailable;
            }
            set
            {
                // Unchanged values raise no notification and skip the title refresh.
                if (_secondaryTabAvailable != value)
                {
                    _secondaryTabAvailable = value;
                    OnPropertyChanged(nameof(SecondaryTabAvailable));
                }
            }
        }

        public DetailSection()
        {
           
            this.BindDataContext((DetailSection c) => c.SecondaryTabAvailable, (DetailViewModel m) => m.SecondaryTabAvailable);
        }
        public override void OnSelectedChanged() {
            SetTitle();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // The title refresh runs only after PropertyChanged subscribers have been notified.
            if (propertyName == nameof(SecondaryTabAvailable))
            {
                SetTitle();
            }
        }
        /// <summary>
        /// Called when the tab is selected and whenever SecondaryTabAvailable changes.
        /// </summary>
        protected abstract void SetTitle();

        /// <summary>
        /// The first text the tab was given, kept because a trimmed header replaces the text.
        /// </summary>
        protected string HeaderText
        {
            get
            {
                if (headerText == null && !string.IsNullOrEmpty(Text))
                {
                    headerText = Text;
                }
                return headerText;
            }
        }

        /// <summary>
        /// Shows title, and count when given, while the tab is selected or headers are not trimmed;
        /// otherwise only the count, with title as tooltip.
        /// </summary>
        protected void ShowHeader(string title, int? count = null)
        {
            if (IsSelected || !TrimTabHeader)
            {
                Text = count.HasValue ? title + " (" + count + ")" : title;
                ToolTip = null;
            }
            else
            {
                Text = count.HasValue ? "(" + count + ")" : "";
                ToolTip = title;
            }
        }
    }
}
