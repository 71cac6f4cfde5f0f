/*
 * A form cell that shows a title, a check box and a wrapping note on one row, and reports the
 * box's state as a bool. The owner puts a value in Data and calls LoadData, which copies it into
 * the box. User clicks then go out through ValueChanged. The Enabled setter and the constructor's
 * note text both run through Application.Instance.Invoke, so they are applied on the UI thread.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{

    /// <summary>
    /// ย่อยลงไปอีกนิดนึง สำหรับ Cell ที่แสดงให้ใช้งานแค่ CheckBox 
    /// </summary>
    public class CellCheckBox : Cell
    {
        #region Data
        private Label _note;
        private CheckBox _value;
        #endregion

        #region Property
        public override object Data { get; set; }

        public override bool Enabled
        {
            get => ValueView.Enabled;
            set
            {
                // This runs on the UI thread, so a caller on another thread can still use the
                // setter. Only the check box is disabled; the title and note are left alone.
                Application.Instance.Invoke(() =>
                {
                    ValueView.Enabled = value;
                });
            }
        }

        public Label NoteView
        {
            // The note label is created on first access. Its fixed width of 150 with word wrap
            // makes a long note grow downward instead of widening the row.
            get => _note ?? (_note = new Label()
            {
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                TextColor = ColorHelper.PrilatixCyan,
                Font = FormHelper.CelltitleFont,
                Width = 150,
                Wrap = WrapMode.Word
            });
        }

        public string Title
        {
            get => TitleView.Text;
            set => TitleView.Text = value;
        }

        public override System.EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        public virtual CheckBox ValueView
        {
            get
            {
                if (_value == null)
                {
                    _value = new CheckBox();

                    _value.CheckedChanged += (sender, e) =>
                    {
                        // A three-state box can report null, and that is sent as false, so
                        // listeners always receive a bool.
                        ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(_value.Checked ?? false));
                    };
                }

                return _value;
            }
        }


        public override string ViewTitle
        {
            set
            {
                Title = value;
            }
        }

        #endregion

        #region Contructor
        public CellCheckBox(Panel context, StackLayout parent, string note = "") : base(context, parent)
        {
            Application.Instance.Invoke(() =>
            {
                this.NoteView.Text = note;
            });
        }

        public CellCheckBox()
        {
        }
        #endregion

        #region Methods
        public override void InitView()
        {
            this.Layout.BeginHorizontal();
            this.Layout.Add(TitleView, false, false);
            this.Layout.Add(ValueView, false, false);
            this.Layout.Add(NoteView, false, false);
            this.Layout.EndHorizontal();
        }

        public override void LoadData()
        {
            // Skipped while bulkMode is set, which leaves the box unchanged.
            if (bulkMode)
                return;

            // Only a bool in Data sets the state. Null or any other type unchecks the box, so the
            // string "true" gives unchecked.
            if (Data is bool b)
            {
                ValueView.Checked = b;
            }
            else
            {
                ValueView.Checked = false;
            }
        }
        #endregion
    }
}
