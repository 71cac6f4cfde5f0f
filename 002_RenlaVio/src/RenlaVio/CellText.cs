using Eto.Forms;
using System;

namespace RenlaVio
{
    /// <summary>
    /// Form cell that shows its value as text beside its title. Editable and formatted variants
    /// replace ValueView and report their edits through AfterValueTextChanged.
    /// </summary>
    public class CellText : Cell
    {
        protected TextControl _value;

        public CellText(Panel context, StackLayout parent) : base(context, parent)
        {
        }

        public CellText()
        {
        }

        public override object Data { get; set; }

        public override EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        public override string ViewTitle
        {
            set
            {
                Title = value;
                Application.Instance.Invoke(() => TitleView.Text = value);
            }
        }

        /// <summary>
        /// The title the cell was given, also used as the title of its editor window.
        /// </summary>
        public string Title { get; private set; }

        public virtual Control ValueView
        {
            get
            {
                if (_value == null)
                {
                    _value = new Label
                    {
                        Font = FormHelper.CellValueFont,
                        TextColor = valueColor,
                        Wrap = WrapMode.Word
                    };
                }
                return _value;
            }
        }

        /// <summary>
        /// Takes the edited text as the cell's data and tells the listeners.
        /// </summary>
        public virtual void AfterValueTextChanged()
        {
            if (_value == null)
                return;
            Data = _value.Text;
            ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(Data));
        }

        public override void InitView()
        {
            Layout.BeginHorizontal();
            Layout.Add(TitleView, false, false);
            Layout.Add(ValueView, true, false);
            Layout.EndHorizontal();
        }

        public override void LoadData()
        {
            if (bulkMode)
                return;
            Application.Instance.Invoke(() =>
            {
                if (ValueView is TextControl text && !text.IsDisposed)
                    text.Text = prependValue + Convert.ToString(Data);
            });
        }
    }
}
