/*
 * Listing model for the announcements section. It fills in the sync key, menu section, column
 * setting and filter-scope setting that BaseListing leaves abstract. It also adds
 * all/active/inactive counters and segment items for a state filter, plus a separate scope segment
 * group.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;
    using RenlaVio.v2.Services;
    using Eto.Drawing;
    using Eto.Forms;

    public class AnnouncementListing : BaseListing
    {
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "anno" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.Announcements; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.AnnoSelectedCols; } }
        /// <summary>
        /// Unlike ApprovalListing, which returns null here, announcements point to a stored
        /// filter-scope setting.
        /// </summary>
        public override DbSetting.Id? FilterScope { get { return DbSetting.Id.AnnoFilterScope; } }

        public int AllCount { get; set; }
        public int ActiveCount { get; set; }
        public int InactiveCount { get; set; }

        public override List<BaseToolGroup> FilterItems { get; set; }

        public SegmentToolItem StateActive { get; set; }
        public SegmentToolItem StateAll { get; set; }
        public SegmentToolItem StateInactive { get; set; }
        public SegmentToolGroup States { get; set; }

        public SegmentToolGroup Scopes { get; set; }
    }
}
