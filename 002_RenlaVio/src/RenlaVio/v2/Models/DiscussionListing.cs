/*
 * Gives BaseListing the discussion list's fixed settings and holds the tool panel items for its
 * filters. The counts are kept as plain numbers beside the segment items that make up each group.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;

    /// <summary>
    /// List model for discussions. Adds the type filter with its sent sub-types and counts, the request state scopes and the tag filter.
    /// </summary>
    public class DiscussionListing : BaseListing
    {
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "disc" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.Discussion; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.DiscussionSelectedCols; } }
        /// <summary>
        /// Unlike most listings here, it names a stored setting, DiscussionFilterReqState, for its
        /// scope.
        /// </summary>
        public override DbSetting.Id? FilterScope { get { return DbSetting.Id.DiscussionFilterReqState; } }

        public override List<BaseToolGroup> FilterItems { get; set; }

        /// <summary>
        /// Auto-properties that raise no change notice of their own, unlike the tool items that
        /// show the counts.
        /// </summary>
        public int FilterAllCount { get; set; }
        public int FilterReceivedCount { get; set; }
        public int FilterSentCount { get; set; }
        /// <summary>
        /// The Sent1 to Sent3 counts pair with FilterSent1 to FilterSent3, the sub-choices under
        /// the sent type.
        /// </summary>
        public int FilterSent1Count { get; set; }
        public int FilterSent2Count { get; set; }
        public int FilterSent3Count { get; set; }
        public int FilterInternalCount { get; set; }

        public SegmentToolGroup FilterType { get; set; }
        public SegmentToolItem FilterAll { get; set; }
        public SegmentToolItem FilterReceived { get; set; }
        public SegmentToolItem FilterSent { get; set; }
        public SegmentToolItem FilterSent1 { get; set; }
        public SegmentToolItem FilterSent2 { get; set; }
        public SegmentToolItem FilterSent3 { get; set; }
        public SegmentToolItem FilterInternal { get; set; }
        /// <summary>
        /// A check item, not a segment, so it can be toggled on or off independently of the
        /// selected type.
        /// </summary>
        public CheckToolItem FilterGroupByRequest { get; set; }

        /// <summary>
        /// The my open, open and all choices of the request state scope.
        /// </summary>
        public SegmentToolGroup Scopes { get; set; }
        public SegmentToolItem ScopeMyOpen { get; set; }
        public SegmentToolItem ScopeOpen { get; set; }
        public SegmentToolItem ScopeAll { get; set; }

        public SegmentToolGroup Tags { get; set; }
    }
}
