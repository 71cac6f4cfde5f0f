/*
 * Gives BaseListing the company list's fixed settings through overrides: its sync key, the
 * Customer menu section and the setting that stores the chosen columns.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;

    /// <summary>
    /// List model for companies. It has no stored filter scope.
    /// </summary>
    public class CompanyListing : BaseListing
    {
        /// <summary>
        /// A one-element array; the protected setter lets only the class hierarchy replace it.
        /// </summary>
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "cus" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.Customer; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.CompanySelectedCols; } }
        public override DbSetting.Id? FilterScope { get { return null; } }

        public override List<BaseToolGroup> FilterItems { get; set; }
    }
}
