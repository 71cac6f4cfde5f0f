/*
 * Holds the shared search and paging state for select view models. Changes to SearchText, Offset
 * or IsDropDownOpen restart a one-shot timer. When the timer fires while the drop-down is open,
 * the subclass's PerformSearch fills Items. Because the timer fires on a thread pool thread,
 * subclasses update Items through the UI dispatcher. Pages are limit items wide, and NextPage and
 * PrevPage move Offset within the range of TotalRecords.
 */
using Prilatix;
using Eto.Forms;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Select
{
    public abstract class SelectBaseViewModel : BaseViewModel
    {
        /// <summary>
        /// Page size for every query and for the pagination text.
        /// </summary>
        protected const int limit = 10;

        protected CancellationTokenSource cancellationTokenSource;

        private bool _isDropDownOpen;

        /// <summary>
        /// A 1 ms timer with AutoReset false, so it fires once per Start. Refresh stops and
        /// restarts it, replacing a search that is still pending.
        /// </summary>
        private System.Timers.Timer searchTimer = new System.Timers.Timer(1) { AutoReset = false };

        private string _listBoxselectedKey;

        private int _offset;

        private string _paginationString;

        private string _searchText;

        private int _totalRecords;

        #region Properties

        public bool IsDropDownOpen
        {
            get => _isDropDownOpen;

            set
            {
                if (_isDropDownOpen != value)
                {
                    _isDropDownOpen = value;
                    OnPropertyChanged();
                }
            }
        }

        public FilterCollection<IListItem> Items { get; private set; } = new FilterCollection<IListItem>();

        public string ListBoxSelectedKey
        {
            get => _listBoxselectedKey;

            set
            {
                if (_listBoxselectedKey != value)
                {
                    _listBoxselectedKey = value;
                    OnPropertyChanged();
                }
            }
        }

        public int Offset
        {
            get => _offset;

            set
            {
                if (value != _offset)
                {
                    _offset = value;
                    OnPropertyChanged();
                }
            }
        }

        public string PaginationString
        {
            get => _paginationString;

            set
            {
                if (_paginationString != value)
                {
                    _paginationString = value;
                    OnPropertyChanged();
                }
            }
        }

        public string SearchText
        {
            get => _searchText;

            set
            {
                if (value != _searchText)
                {
                    _searchText = value;
                    OnPropertyChanged();
                }
            }
        }

        public int TotalRecords
        {
            get => _totalRecords;

            set
            {
                if (value != _totalRecords)
                {
                    _totalRecords = value;
                    OnPropertyChanged();
                }
            }
        }

        #endregion Properties

        #region Constructors

        public SelectBaseViewModel()
        {
            cancellationTokenSource = new CancellationTokenSource();
            
            searchTimer.Elapsed += Timer_Elapsed;
        }

        ~SelectBaseViewModel()
        {
            searchTimer.Elapsed -= Timer_Elapsed;
        }

        #endregion Constructors

        #region Methods

        public async Task<bool> NextPage()
        {
            int newOffset = Offset + limit;
            // Moves only while the new offset is below the total. With 25 records, Offset 10 moves
            // to 20, but 20 does not move to 30.
            if (newOffset < TotalRecords)
            {
                // Setting Offset also restarts the search timer through OnPropertyChanged. The
                // awaited search makes the returned task finish after the new page has been
                // fetched.
                Offset = newOffset;
                await PerformSearch();

                return true;
            }
            return false;
        }

        public async Task<bool> PrevPage()
        {
            int newOffset = Offset - limit;
            // Stops at the first page: from Offset 0 the new offset would be -10, so false is
            // returned.
            if (newOffset >= 0)
            {
                Offset = newOffset;
                await PerformSearch();
                return true;
            }

            return false;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(SearchText))
            {
                // A new search term starts at the first page; the Offset change itself also calls
                // Refresh.
                Offset = 0;
                Refresh();
            }
            else if (propertyName == nameof(Offset))
            {
                Refresh();
            }
            else if (propertyName == nameof(IsDropDownOpen))
            {
                // Closing the drop-down rewinds to the first page. Refresh still runs, but the
                // timer handler searches only while the drop-down is open.
                if (!IsDropDownOpen)
                {
                    Offset = 0;
                }
                Refresh();
            }
        }

        protected abstract void LoadSelectedValue();

        protected abstract Task PerformSearch();

        protected virtual void Refresh()
        {
            searchTimer.Stop();
            searchTimer.Start();
        }

        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Searches run only while the drop-down is open; timer firings at other times do
            // nothing.
            if (IsDropDownOpen)
            {
                await PerformSearch();
            }
        }

        #endregion Methods
    }
}
