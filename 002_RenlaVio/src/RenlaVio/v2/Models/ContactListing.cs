/*
 * Gives BaseListing the contact list's fixed settings through overrides: its sync key, the Contact
 * menu section and the setting that stores the chosen columns.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;

    /// <summary>
    /// List model for contacts. It has no stored filter scope.
    /// </summary>
    public class ContactListing : BaseListing
    {
        /// <summary>
        /// A one-element array; the protected setter lets only the class hierarchy replace it.
        /// </summary>
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "cnt" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.Contact; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.ContactSelectedCols; } }
        public override DbSetting.Id? FilterScope { get { return null; } }

        public override List<BaseToolGroup> FilterItems { get; set; }
    }
}
