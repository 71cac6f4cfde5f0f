using Eto.Forms;

namespace RenlaVio
{
    /// <summary>
    /// Editable text cell for the title of a record, shown in the title font.
    /// </summary>
    public class CellTitle : CellEditText
    {
        public CellTitle(Panel context, StackLayout parent) : base(context, parent)
        {
        }

        public override Control ValueView
        {
            get
            {
                bool created = _value == null;
                var view = base.ValueView;
                if (created)
                    _value.Font = FormHelper.TitleFont;
                return view;
            }
        }
    }
}
