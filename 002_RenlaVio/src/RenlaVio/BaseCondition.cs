using Eto.Forms;
using Prilatix;
using System;

namespace RenlaVio
{
    /// <summary>
    /// One node of an advanced filter: a single condition or a group of them. OperatorField picks
    /// how the node joins the next one (AND or OR).
    /// </summary>
    public abstract class BaseCondition : StackLayout
    {
        protected readonly MainListPanel listPanel;
        protected readonly FilterPanel panel;
        private DropDown _operatorField;

        protected BaseCondition(MainListPanel listPanel, FilterPanel panel)
        {
            this.listPanel = listPanel;
            this.panel = panel;
        }

        public string LogOperator { get; set; }

        /// <summary>
        /// Tells the nodes of a filter apart, so a node can be found and removed in its tree.
        /// </summary>
        public string UUID { get; } = Guid.NewGuid().ToString();

        public DropDown OperatorField
        {
            get
            {
                if (_operatorField == null)
                {
                    _operatorField = new DropDown
                    {
                        Style = "unified",
                        Items =
                        {
                            new OperatorItem(Operator.AND, "AND"),
                            new OperatorItem(Operator.OR, "OR")
                        }
                    };
                    _operatorField.SelectedKeyChanged += (sender, e) =>
                    {
                        if (_operatorField.SelectedKey == null || _operatorField.SelectedKey == LogOperator)
                            return;
                        LogOperator = _operatorField.SelectedKey;
                        panel.SetTempFilter();
                    };
                }
                return _operatorField;
            }
        }

        public abstract void InitNew();

        public abstract void Refresh();
    }
}
