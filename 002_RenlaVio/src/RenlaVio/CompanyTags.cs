/*
 * A cell that shows a single centered button. The button's caption is the view title, and clicking
 * it runs the System.Action stored in Data. ViewTitle both sets the caption and remembers it.
 * LoadData puts the remembered caption back on the button.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{

    /// <summary>
    /// ย่อยลงไปอีกนิดนึง สำหรับ Cell ที่แสดงให้ใช้งานแค่ Button 
    /// </summary>
    public class CompanyTags : Cell
    {
        #region Data
        private Button _value;
        #endregion

        #region Property
        public override object Data { get; set; }
        public override System.EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        public Button ValueView
        {
            get
            {
                if (_value == null)
                {
                    _value = new Button();
                    _value.Font = FormHelper.TitleFont;
                    _value.TextColor = titleColor;
                    _value.Click += (sender, e) =>
                    {
                        // Any Data that is not an Action, including null, makes the click do
                        // nothing.
                        System.Action action = Data as System.Action;
                        action?.Invoke();
                    };
                }
                return _value;
            }
        }

        public override string ViewTitle
        {
            set
            {
                // Stored so LoadData can put the caption back on the button.
                this.title = value;
                this.ValueView.Text = value;
            }
        }
        #endregion

        #region Variables
        string title = "";
        #endregion

        #region Contructor
        public CompanyTags(Panel context, StackLayout parent) : base(context, parent)
        {
        }
        #endregion

        #region Methods
        public override void InitView()
        {
            this.Layout.BeginHorizontal();
            // The button is centered horizontally and vertically within the cell's row.
            this.Layout.AddCentered(ValueView, null, null, null, null, true, true);
            this.Layout.EndHorizontal();
        }

        public override void LoadData()
        {
            if (bulkMode)
                return;

            // Data is not read here; only the caption is refreshed.
            this.ViewTitle = title;
        }
        #endregion
    }
}
