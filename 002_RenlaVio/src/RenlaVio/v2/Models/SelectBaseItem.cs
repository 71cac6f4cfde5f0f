namespace RenlaVio.v2.Models
{
    /// <summary>
    /// A select box in the tool panel. The selection is kept either as a string key or as an int
    /// id, as UseStringKey says; the command gets the selected id.
    /// </summary>
    public abstract class SelectBaseItem : BaseToolItem
    {
        private string _selectedItemKey;
        private int _selectedItemId;

        public string Placeholder { get; set; }

        /// <summary>
        /// Shows the placeholder as the box's tooltip too.
        /// </summary>
        public bool UseTooltip { get; set; }

        public bool UseStringKey { get; set; }

        public string SelectedItemKey
        {
            get => _selectedItemKey;
            set
            {
                if (_selectedItemKey != value)
                {
                    _selectedItemKey = value;
                    OnPropertyChanged(nameof(SelectedItemKey));
                }
            }
        }

        public int SelectedItemId
        {
            get => _selectedItemId;
            set
            {
                if (_selectedItemId != value)
                {
                    _selectedItemId = value;
                    OnPropertyChanged(nameof(SelectedItemId));
                }
            }
        }
    }
}
