/*
 * A contact cell with a title row above an icon and an editable text box. The icon is picked from
 * a one-letter type code given at construction. LoadData writes Data's text into the box. Each
 * edit goes through the virtual ValueViewChanged, which here raises ValueChanged with the plain
 * text. Clicks on the icon go to the virtual _icon_MouseUp, which is empty here, so a subclass can
 * replace both the click handling and the change handling.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio
{

    /// <summary>
    /// ย่อยลงไปอีกนิดนึง สำหรับ Cell ที่แสดงให้ใช้งานแค่ Text 
    /// </summary>
    public class CellContact : Cell
    {
        #region Data
        /// <summary>
        /// The type code passed to the constructor, kept for subclasses.
        /// </summary>
        protected string type;
        private ImageView _icon;
        private TextBox _value;
        #endregion

        #region Property
        public override object Data { get; set; }

        public override System.EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        public TextBox ValueView
        {
            get
            {
                if (_value == null)
                {
                    _value = new TextBox();
                    _value.BackgroundColor = valueBackground;
                    _value.TextColor = valueColor;
                    _value.Font = FormHelper.CellValueFont;
                    // The edit is routed through a virtual method so a subclass can decide what
                    // the event carries.
                    _value.TextChanged += (sender, e) => { ValueViewChanged(); };
                }

                return _value;
            }
        }
        public override string ViewTitle
        {
            set
            {
                this.title = value;
                this.TitleView.Text = value;
            }
        }

        protected ImageView Icon
        {
            get
            {
                if (_icon == null)
                {
                    _icon = new ImageView()
                    {
                        Size = new Size(24, 24),
                    };
                    // Subscribed once, when the icon is first created.
                    _icon.MouseUp += _icon_MouseUp;

                }
                return _icon;
            }
        }
        #endregion

        #region Variables
        string title = "";

        #endregion

        #region Contructor
        public CellContact(Panel context, StackLayout parent, string type) : base(context, parent)
        {
            this.type = type;
            Application.Instance.Invoke(() =>
            {
                // "E", "M" and "P" choose the email, mobile and phone icons. Any other code leaves
                // the icon without an image.
                switch (type)
                {
                    case "E":
                        Icon.Image = Bitmap.FromResource("RenlaVio.Resources.contact.ic_contact_email.png");
                        break;
                    case "M":
                        Icon.Image = Bitmap.FromResource("RenlaVio.Resources.contact.ic_contact_mobile.png");
                        break;
                    case "P":
                        Icon.Image = Bitmap.FromResource("RenlaVio.Resources.contact.ic_contact_phone.png");
                        break;
                }
            });

        }
        #endregion

        #region Methods
        public override void InitView()
        {
            // The title gets its own full-width row. The text box then takes the remaining width
            // beside the fixed 24x24 icon.
            this.Layout.Add(TitleView, true, false);
            this.Layout.BeginHorizontal();
            this.Layout.Add(Icon, false, false);
            this.Layout.Add(ValueView, true, false);
            this.Layout.EndHorizontal();
        }

        public override void LoadData()
        {
            if (bulkMode)
                return;

            // Null Data shows an empty box. Anything else shows its ToString, so the number 42
            // appears as "42".
            this.ValueView.Text = this.Data != null ? this.Data.ToString() : "";
        }

        protected virtual void _icon_MouseUp(object sender, MouseEventArgs e)
        {

        }

        protected virtual void ValueViewChanged()
        {
            ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(_value.Text));
        }
        #endregion
    }
}
