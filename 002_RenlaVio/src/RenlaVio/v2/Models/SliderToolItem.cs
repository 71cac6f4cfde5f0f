namespace RenlaVio.v2.Models
{
    /// <summary>
    /// A slider in the tool panel. The command gets the new value as an int.
    /// </summary>
    public class SliderToolItem : BaseToolItem
    {
        private int _maxValue;
        private int _value;

        public int MinValue { get; set; }

        public string IconResource { get; set; }

        public int MaxValue
        {
            get => _maxValue;
            set
            {
                if (_maxValue != value)
                {
                    _maxValue = value;
                    OnPropertyChanged(nameof(MaxValue));
                }
            }
        }

        public int Value
        {
            get => _value;
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }
    }
}
