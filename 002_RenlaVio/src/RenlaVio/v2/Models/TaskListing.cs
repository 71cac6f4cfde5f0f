/*
 * Gives BaseListing the task list's fixed settings and holds a segment group of three filters (my
 * open, my and all) with a count for each.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;

    /// <summary>
    /// List model for tasks. Adds the my open, open and all filter items and their counts.
    /// </summary>
    public class TaskListing : BaseListing
    {
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "task" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.Task; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.TaskSelectedCols; } }
        public override DbSetting.Id? FilterScope { get { return null; } }

        public override List<BaseToolGroup> FilterItems { get; set; }

        /// <summary>
        /// Plain auto-properties that raise no change notice of their own.
        /// </summary>
        public int AllCount { get; set; }
        public int MyCount { get; set; }
        public int MyOpenCount { get; set; }

        /// <summary>
        /// The group holding FilterMyOpen, FilterMy and FilterAll.
        /// </summary>
        public SegmentToolGroup Filter { get; set; }
        public SegmentToolItem FilterMyOpen { get; set; }
        public SegmentToolItem FilterMy { get; set; }
        public SegmentToolItem FilterAll { get; set; }
    }
}
