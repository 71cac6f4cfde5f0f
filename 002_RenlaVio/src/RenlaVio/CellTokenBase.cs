using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaVio
{
    /// <summary>
    /// Form cell that picks one or more records in an API select beside its title. Data holds the
    /// id of the picked record, or the list of ids when several tokens are allowed.
    /// </summary>
    public abstract class CellTokenBase : Cell
    {
        protected ApiSelectBase _value;

        protected CellTokenBase(Panel context, StackLayout parent, bool allowMultipleTokens = true) : base(context, parent, allowMultipleTokens)
        {
        }

        protected CellTokenBase(bool allowMultipleTokens = true) : base(allowMultipleTokens)
        {
        }

        public override EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        /// <summary>
        /// Listeners get the picked records themselves instead of their ids.
        /// </summary>
        public bool ReturnFullObject { get; set; }

        public bool RemoveTokenDisabled
        {
            get => ValueView.RemoveTokenDisabled;
            set => ValueView.RemoveTokenDisabled = value;
        }

        public abstract ApiSelectBase ValueView { get; }

        /// <summary>
        /// Columns of the list the select offers its records in.
        /// </summary>
        public Prilatix.ColumnsConfig ColumnsConfig
        {
            get => ValueView.CdeskListBox.ColumnsConfig;
            set => ValueView.CdeskListBox.ColumnsConfig = value;
        }

        public CellStyle CellStyle
        {
            get => ValueView.CellStyle;
            set => ValueView.CellStyle = value;
        }

        public override string ViewTitle
        {
            set
            {
                Application.Instance.Invoke(() => TitleView.Text = value);
            }
        }

        public override bool Enabled
        {
            get => ValueView.Enabled;
            set => Application.Instance.Invoke(() => ValueView.Enabled = value);
        }

        /// <summary>
        /// Gives the select the records it offers.
        /// </summary>
        protected abstract void LoadApiSelect();

        /// <summary>
        /// Shows the records that Data names as picked.
        /// </summary>
        protected abstract void LoadValues();

        /// <summary>
        /// The picked records: their ids when ids is set, else their texts; a list when several
        /// tokens are allowed, else the first one or null.
        /// </summary>
        protected object GetValues(bool ids)
        {
            List<InovaObject> items = ValueView.SelectedItems ?? new List<InovaObject>();
            if (AllowMultipleTokens)
            {
                if (ids)
                    return items.Select(arg => Convert.ToInt32(arg.id)).ToList();
                return items.Select(arg => arg.value).ToList();
            }
            InovaObject first = items.FirstOrDefault();
            if (first == null)
                return null;
            return ids ? Convert.ToInt32(first.id) : (object)first.value;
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
                LoadApiSelect();
                LoadValues();
            });
        }
    }
}
