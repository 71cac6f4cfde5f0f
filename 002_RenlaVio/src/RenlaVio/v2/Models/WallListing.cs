/*
 * Configures the wall list on top of the shared listing base: sync key "wall", the Noticeboard
 * menu section, the stored setting ids for its columns and filter scope, and plain properties for
 * the received, sent and unassigned counts, their segment items and the folder segments.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;

    /// <summary>
    /// List model for the wall. Adds the received, sent and unassigned scopes with their counts, and the folder filter.
    /// </summary>
    public class WallListing : BaseListing
    {
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "wall" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.Noticeboard; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.WallSelectedCols; } }
        public override DbSetting.Id? FilterScope { get { return DbSetting.Id.WallFilterScope; } }

        public override List<BaseToolGroup> FilterItems { get; set; }

        /// <summary>
        /// Plain counters; nothing in this class ties them to the segment items below.
        /// </summary>
        public int ReceivedCount { get; set; }
        public int SentCount { get; set; }
        public int UnassignedCount { get; set; }

        public SegmentToolGroup Scopes { get; set; }
        public SegmentToolItem FilterReceived { get; set; }
        public SegmentToolItem FilterSent { get; set; }
        public SegmentToolItem FilterUnassigned { get; set; }
        public SegmentToolGroup Folders { get; set; }
    }
}
