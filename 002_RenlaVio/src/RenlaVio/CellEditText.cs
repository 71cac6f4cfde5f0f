/*
 * Turns the text cell into an editable one by replacing its value control with a writable TextBox,
 * created on first access.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class CellEditText : CellText
    {
        public override Control ValueView
        {
            get
            {
                if (_value == null)
                {
                    _value = new TextBox { ReadOnly = false };
                    _value.BackgroundColor = valueBackground;
                    _value.TextColor = valueColor;
                    _value.Font = FormHelper.CellValueFont;
                    // Every text change, typed or set from code, is forwarded to
                    // AfterValueTextChanged.
                    _value.TextChanged += delegate
                    {
                        AfterValueTextChanged();
                    };
                    _value.Style = "plainEditable";
                }
                return _value;
            }
        }

        public CellEditText(Panel context, StackLayout parent) : base(context, parent)
        {
        }

        public CellEditText()
        {
        }
    }
}
