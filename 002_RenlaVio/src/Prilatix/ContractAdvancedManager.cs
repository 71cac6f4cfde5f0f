/*
 * Builds an advanced contract form that holds only custom property cells. InitViews starts from an
 * empty Cells map and fills it from the contract's properties when the user may read deal custom
 * properties. The contract is the detail panel's Object when a panel is given, and the stored one
 * otherwise.
 */
using System;
using System.Collections.Generic;
using ValroRo;

namespace Prilatix
{
    public class ContractAdvancedManager : ObjectBaseManager
    {
        private RenlaVio.ContractDetailPanel controller;
        private Eto.Forms.StackLayout layout;

        private Contract _contract;

        /// <summary>
        /// Read again on each access, so callbacks follow the panel's current object.
        /// </summary>
        public Contract contract
        {
            get
            {
                if (controller == null)
                {
                    return this._contract;
                }
                else
                {
                    return controller.Object;
                }
            }
        }

        #region Properties
        public override Eto.Forms.IListItem RefItem
        {
            get { return contract; }
            protected set { this._contract = value as Contract; }
        }
        #endregion

        #region ContructorsDestructors
        public ContractAdvancedManager(RenlaVio.ContractDetailPanel controller, Eto.Forms.StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }
        public ContractAdvancedManager(Contract _contract) : base()
        {
            this._contract = _contract;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Left empty because this form has no fixed select cells.
        /// </summary>
        protected override void InitDataSets()
        {
        }

        public override void InitViews()
        {
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();
            // Without read access, Cells stays empty.
            if (Acl.Access(Acl.Modules.deal_customproperties, Acl.Action.Read, false))
            {
                CustomCells.ResetCache();
                CustomCells.GenerateCustomerPropertyUI(Cells, contract.Properties, () => RefreshContent());
            }

        }
        public override void RefreshContent()
        {
            if (controller != null)
            {
                controller.RefreshContent();
            }
            else
            {
                base.RefreshContent();
            }
        }
        #endregion
    }
}
