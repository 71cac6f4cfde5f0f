/*
 * Gives BaseListing the offer list's fixed settings through overrides: its sync key, the Offer
 * menu section and the setting that stores the chosen columns.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;

    /// <summary>
    /// List model for offers. It has no stored filter scope.
    /// </summary>
    public class OfferListing : BaseListing
    {
        /// <summary>
        /// A one-element array; the protected setter lets only the class hierarchy replace it.
        /// </summary>
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "offer" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.Offer; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.OfferSelectedCols; } }
        public override DbSetting.Id? FilterScope { get { return null; } }

        public override List<BaseToolGroup> FilterItems { get; set; }
    }
}
