/*
 * Listing model for the approvals section, supplying its sync key, menu section and column setting
 * to BaseListing.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;
    using Eto.Drawing;
    using Eto.Forms;

    public class ApprovalListing : BaseListing
    {
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "approvals" };

        public override MenuManager.Section SectionId { get { return MenuManager.Section.Approvals; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.ApprovalSelectedCols; } }
        /// <summary>
        /// Null tells users of the model that this listing has no stored filter-scope setting.
        /// </summary>
        public override DbSetting.Id? FilterScope { get { return null; } }

        public override List<BaseToolGroup> FilterItems { get; set; }
    }
}
