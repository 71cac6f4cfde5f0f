/*
 * A date/time cell whose value view is a date-time picker inside a bordered row with the inherited
 * drop-down button. Data holds a DateTime. Picker edits write into Data and raise ValueChanged,
 * while LoadData copies Data back into the picker and paints past dates red. A cleared picker
 * stores a year-1 placeholder, which LoadData ignores. Clicking the cell opens the inline picker
 * through a style change on Windows; on other platforms it opens a borderless popup calendar, and
 * changes there feed Data and then LoadData.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using static Eto.Forms.DateTimePicker;
using System;

namespace RenlaVio
{

    /// <summary>
    /// DateTime Picker
    /// </summary>
    public class CellDateTime : CellText
    {
        #region Data
        private DateTimePicker _valueView;
        private StackLayout border;
        private bool highlightPastDates = true;
        /// <summary>
        /// Kept here so a picker created later starts in the chosen mode.
        /// </summary>
        private DateTimePickerMode mode = DateTimePickerMode.DateTime;
        #endregion

        #region Property
        public DateTime? DefaultDate { get; set; }

        public override bool Enabled
        {
            get => ValueView.Enabled;
            set
            {
                Application.Instance.Invoke(() =>
                {
                    ValueView.Enabled = value;

                    // The border exists only after InitView has run. Before that, only the
                    // picker's enabled state changes.
                    if (border != null)
                    {
                        if (!value)
                            border.BackgroundColor = ColorHelper.WelvaVik_TabBackgorund;
                        else
                            border.BackgroundColor = ColorHelper.White;
                    }
                });
            }
        }

        public DateTimePickerMode Mode
        {
            set
            {
                // Reading ValueView creates the picker if it does not exist yet, so the mode is
                // applied right away as well as stored.
                Application.Instance.Invoke(() => {
                    this.mode = value;
                    if (ValueView != null)
                    {
                        if (ValueView is DateTimePicker picker)
                            picker.Mode = value;
                    }
                });
            }
        }

        public override Control ValueView
        {
            get
            {
                if (_valueView == null)
                {
                    _valueView = new DateTimePicker()
                    {
                        Mode = this.mode
                    };
                    _valueView.BackgroundColor = valueBackground;
                    _valueView.Style = "datetimepicker";
                    _valueView.TextColor = valueColor;
                    _valueView.Font = FormHelper.CellValueFont;
                    _valueView.ValueChanged += (sender, e) =>
                    {
                        // A cleared picker yields a year-1 placeholder instead of null, so Data
                        // stays a DateTime. LoadData skips year 1 and leaves the picker as it is.
                        if (_valueView.Value.HasValue) Data = _valueView.Value.Value;
                        else Data = new DateTime(1, 1, 1, 1, 0, 0);
                        ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(Data));
                    };

                    _valueView.LostFocus += (sender, e) =>
                    {
                        // Setting an empty style first makes the "close" assignment a real change,
                        // even when the style already held "close".
                        ValueView.Style = "";
                        ValueView.Style = "close";
                    };
                }
                return _valueView;
            }
        }
        #endregion

        #region Contructor    
        public CellDateTime(Panel context, StackLayout parent, bool highlightPastDates = true) : base(context, parent)
        {
            Init(highlightPastDates);
        }
        public CellDateTime(bool highlightPastDates = true)
        {
            Init(highlightPastDates);
        }
        #endregion

        #region Methods
        public override void AfterValueTextChanged()
        {
        }
        public override void InitView()
        {
            this.Layout.BeginHorizontal();

            this.Layout.Add(TitleView, false, false);
            // Kept in a field so Enabled can recolor it and Clicked can place the popup under it.
            border = new StackLayout()
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Style = "border",
                Padding = new Padding(5), 
                BackgroundColor = this.Enabled ? ColorHelper.White : ColorHelper.WelvaVik_TabBackgorund,
                Items =
                {
                    new StackLayoutItem()
                    {
                        Control = ValueView,
                        Expand = true
                    },
                DropDown
                }
            };
            this.Layout.Add(border, true, true);
        }
        public override void LoadData()
        {
            if (bulkMode)
                return;

            if (this.Data == null)
                return;

            // Data must be a DateTime at this point. The year-1 placeholder from a cleared picker
            // is not loaded.
            DateTime dt = (DateTime)Data;
            if (dt.Year == 1)
                return;
            else
            {

                if (ValueView?.IsDisposed == false)
                {
                    if (ValueView is DateTimePicker cal)
                    {
                        var d = (DateTime)Data;
                        // Marks the value as local time without shifting the clock reading.
                        d = DateTime.SpecifyKind(d, DateTimeKind.Local);
                        cal.Value = d;
                        // The value is compared with the current time. A value from two hours ago
                        // is shown in red; one from tomorrow uses the normal value color.
                        if (highlightPastDates && dt < DateTime.Now)
                        {
                            cal.TextColor = Color.FromRgb(0xFF0000);
                        }
                        else
                        {
                            cal.TextColor = this.valueColor;
                        }
                    }
                }
            }
        }

        protected override void Clicked()
        {
            if (Enabled == false)
                return;

            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
            {
                // On Windows the inline picker is opened by cycling its style, and no popup is
                // shown.
                ValueView.Style = "";
                ValueView.Style = "open";
                return;
            }

            
            // The screen position of the border's top-left corner, used to drop the popup just
            // below it.
            var p = this.border.LogicalParent.PointToScreen(this.border.Location);


            // The popup opens on Data, or on the current time when Data is null. It always uses
            // DateTime mode, whatever Mode was set to.
            var calendar = new DateTimePicker()
            {
                Mode = DateTimePickerMode.DateTime,
                Value = (DateTime?)Data ?? DateTime.Now,
                TextColor = ColorHelper.White,
                Style = "dark"
            };

            // The right edges of the popup and the border line up. Example: border at screen x
            // 100, width 300, and a calendar 250 wide give x = 100 + 300 - 250 = 150. The y
            // position is the border's bottom edge.
            var topopup = new Eto.Forms.Form()
            {
                WindowStyle = Eto.Forms.WindowStyle.None,
                BackgroundColor = ColorHelper.CdeskDark,
                Content = calendar,
                Location = new Eto.Drawing.Point((int)p.X + this.border.Width - calendar.Width, (int)(p.Y + this.border.Height)),
                Style = "dark",

            };
            calendar.ValueChanged += (sender, e) =>
            {
                // A cleared popup keeps the old Data. LoadData then pushes the choice into the
                // inline picker.
                this.Data = calendar.Value ?? this.Data;
                this.LoadData();
            };
            topopup.Style = "closeOnOutside";
            topopup.ShowActivated = true;
            topopup.Show();
            // The position is set again after Show, reading calendar.Width once the window is
            // showing.
            topopup.Location = new Eto.Drawing.Point((int)p.X + this.border.Width - calendar.Width, (int)(p.Y + this.border.Height));
        }

        /// <summary>
        /// Shared by both constructors. The drop-down image is set on the UI thread.
        /// </summary>
        private void Init(bool _highlightPastDates)
        {
            highlightPastDates = _highlightPastDates;
            Application.Instance.Invoke(() =>
            {
                DropDown.Image = Bitmap.FromResource("RenlaVio.Resources.fa_orange.small.calendar.png");
            });
        }
        #endregion
    }
}
