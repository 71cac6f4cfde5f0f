/*
 * Gives BaseListing the request list's fixed settings and holds its tool panel items. These are
 * the state scopes, the preferential shortcuts, the my filter choices and the check box filters.
 * Only this listing and discussions name a stored filter scope setting.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;

    /// <summary>
    /// List model for requests. Adds the scopes, the preferential shortcuts with their counts, the my filter scopes and the other filters.
    /// </summary>
    public class RequestListing : BaseListing
    {
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "req" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.Request; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.RequestSelectedColumns; } }
        /// <summary>
        /// The chosen scope is stored under RequestFilterScope rather than left unset.
        /// </summary>
        public override DbSetting.Id? FilterScope { get { return DbSetting.Id.RequestFilterScope; } }

        public override List<BaseToolGroup> FilterItems { get; set; }

        public SegmentToolGroup Scopes { get; set; }
        public SegmentToolItem FilterMyOpen { get; set; }
        public SegmentToolItem FilterOpen { get; set; }
        public SegmentToolItem FilterCompleted { get; set; }
        public SegmentToolItem FilterAll { get; set; }

        /// <summary>
        /// These items are SegmentCountToolItem, unlike the plain segment items elsewhere, so each
        /// choice carries its own count.
        /// </summary>
        public SegmentToolGroup PreferentialSections { get; set; }
        public SegmentCountToolItem PreferentialAll { get; set; }
        public SegmentCountToolItem PreferentialAwaiting { get; set; }
        public SegmentCountToolItem PreferentialMissedCompletion { get; set; }
        public SegmentCountToolItem PreferentialMy { get; set; }
        public SegmentCountToolItem PreferentialMyAwaiting { get; set; }
        public SegmentCountToolItem PreferentialMyMissedCompletion { get; set; }
        public SegmentCountToolItem PreferentialMyMissedReaction { get; set; }
        public SegmentCountToolItem PreferentialMyTodo { get; set; }
        /// <summary>
        /// A check item beside the shortcuts that toggles independently of the selected shortcut.
        /// </summary>
        public CheckToolItem PreferentialPrioritizeMy { get; set; }

        /// <summary>
        /// These three choices have no group property of their own in this class.
        /// </summary>
        public SegmentToolItem MyFilterAll { get; set; }
        public SegmentToolItem MyFilterSolver { get; set; }
        public SegmentToolItem MyFilterOther { get; set; }

        public SegmentToolGroup OtherFilters { get; set; }
        public CheckToolItem RequestFilterEnteredByMe { get; set; }
        public CheckToolItem RequestFilterNoCompletionDate { get; set; }
        /// <summary>
        /// With tasks and without tasks are separate check items, so both can be ticked at the same
        /// time.
        /// </summary>
        public CheckToolItem RequestFilterWTasks { get; set; }
        public CheckToolItem RequestFilterWOTasks { get; set; }
    }
}
