/*
 * Wraps a DateTimePicker in a rounded panel and exposes its date as a nullable DateTime with
 * change notification, so a form field can bind to it both ways. Setting DateTime pushes the value
 * into the picker on the UI thread. Picker edits come back through Picker_ValueChanged, which
 * writes the backing field directly so they are not pushed back. Focus events drive ValueHasFocus,
 * and the background takes the highlight colour only while the box is enabled and focused. The
 * picker handlers are attached in OnLoad and removed in OnUnLoad.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Views.FormField
{
    /// <summary>
    /// Rounded box around a date picker. DateTime is null (or the year 1) while no date is set; the
    /// picker then shows the placeholder.
    /// </summary>
    public class DateTimeBox : Panel, INotifyPropertyChanged
    {
        private readonly DateTimePicker picker;
        /// <summary>
        /// Kept apart from picker.Value because it may hold a year-1 date that the picker is never
        /// given.
        /// </summary>
        private DateTime? _dateTime;
        private Color _disabledBackgroundColor = PrilatixColors.FieldBackground;
        private Color _enabledBackgroundColor = PrilatixColors.HighlightColor;
        private string _placeholder;
        private bool _valueHasFocus;

        public event PropertyChangedEventHandler PropertyChanged;

        public DateTimeBox()
        {
            picker = new DateTimePicker
            {
                Style = "datetimepicker2",
                Mode = DateTimePickerMode.DateTime
            };
            Style = "rounded";
            Padding = new Padding(5, 0);
            Content = picker;
        }

        public DateTimePicker DateTimePicker => picker;

        public DateTime? DateTime
        {
            get => _dateTime;
            set
            {
                if (_dateTime != value)
                {
                    _dateTime = value;
                    // Invoke lets the setter run from any thread. A date in year 1, such as
                    // DateTime.MinValue, reaches the picker as null, so the picker shows the
                    // placeholder.
                    Application.Instance.Invoke(() => picker.Value = value.HasValue && value.Value.Year > 1 ? value : null);
                    OnPropertyChanged();
                }
            }
        }

        public DateTimePickerMode Mode
        {
            get => picker.Mode;
            set => picker.Mode = value;
        }

        public Color TextColor
        {
            get => picker.TextColor;
            set => picker.TextColor = value;
        }

        public Font Font
        {
            get => picker.Font;
            set => picker.Font = value;
        }

        public Font PlaceholderFont { get; set; }

        public string Placeholder
        {
            get => _placeholder;
            set
            {
                // The text is stored even when the handler does not implement
                // IDatetimePickerStyle. OnLoad passes it to the handler again.
                _placeholder = value;
                (picker.Handler as IDatetimePickerStyle)?.PlaceholderText(value);
            }
        }

        /// <summary>
        /// Background while the box can be edited.
        /// </summary>
        public Color EnabledBackgroudnColor
        {
            get => _enabledBackgroundColor;
            set
            {
                _enabledBackgroundColor = value;
                SetBackground();
            }
        }

        public Color DisabledBackgroundColor
        {
            get => _disabledBackgroundColor;
            set
            {
                _disabledBackgroundColor = value;
                SetBackground();
            }
        }

        /// <summary>
        /// The box fades in when it is shown.
        /// </summary>
        public bool IsFadeInPanel { get; set; }

        public bool ValueHasFocus
        {
            get => _valueHasFocus;
            set
            {
                if (_valueHasFocus != value)
                {
                    _valueHasFocus = value;
                    SetBackground();
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Bindings of the form field that uses this box; they are removed when another field
        /// takes the box over.
        /// </summary>
        public BindingCollection TempBindings { get; } = new BindingCollection();

        /// <summary>
        /// Opens the calendar of the picker.
        /// </summary>
        public void Open()
        {
            // A disabled box stays closed. The calendar opens only through a handler that
            // implements IDatetimePickerStyle.
            if (Enabled)
            {
                picker.Focus();
                (picker.Handler as IDatetimePickerStyle)?.OpenCalendar();
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Attached here and detached in OnUnLoad, so a box that is loaded again does not
            // receive the events twice.
            picker.ValueChanged += Picker_ValueChanged;
            picker.GotFocus += Picker_GotFocus;
            picker.LostFocus += Picker_LostFocus;
            if (IsFadeInPanel)
            {
                this.FadeInPanel();
            }
            // Hands the stored placeholder to the handler again, covering a value set before the
            // box was loaded.
            Placeholder = _placeholder;
            SetBackground();
        }

        protected override void OnUnLoad(EventArgs e)
        {
            picker.ValueChanged -= Picker_ValueChanged;
            picker.GotFocus -= Picker_GotFocus;
            picker.LostFocus -= Picker_LostFocus;
            base.OnUnLoad(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            SetBackground();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Picker_GotFocus(object sender, EventArgs e)
        {
            ValueHasFocus = true;
        }

        private void Picker_LostFocus(object sender, EventArgs e)
        {
            ValueHasFocus = false;
        }

        private void Picker_ValueChanged(object sender, EventArgs e)
        {
            var value = picker.Value;
            // Ignores the null echo of a year-1 date. For example, with _dateTime set to
            // DateTime.MinValue the setter gave the picker null, and the picker reporting null
            // leaves _dateTime unchanged.
            if (_dateTime != value && !(value == null && _dateTime.HasValue && _dateTime.Value.Year == 1))
            {
                // Writes the field rather than the property, so the value is not sent back into
                // the picker.
                _dateTime = value;
                OnPropertyChanged(nameof(DateTime));
            }
        }

        private void SetBackground()
        {
            // Enabled and focused gives the highlight colour. Every other case, including focus on
            // a disabled box, gives DisabledBackgroundColor.
            BackgroundColor = Enabled && ValueHasFocus ? EnabledBackgroudnColor : DisabledBackgroundColor;
        }
    }
}
