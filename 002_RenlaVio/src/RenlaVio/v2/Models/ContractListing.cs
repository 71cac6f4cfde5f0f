/*
 * Gives BaseListing the contract list's fixed settings through overrides: its sync key, the
 * Contract menu section and the setting that stores the chosen columns.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;

    /// <summary>
    /// List model for contracts. It has no stored filter scope.
    /// </summary>
    public class ContractListing : BaseListing
    {
        /// <summary>
        /// A one-element array; the protected setter lets only the class hierarchy replace it.
        /// </summary>
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "ctr" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.Contract; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.ContractSelectedCols; } }
        public override DbSetting.Id? FilterScope { get { return null; } }

        public override List<BaseToolGroup> FilterItems { get; set; }
    }
}
