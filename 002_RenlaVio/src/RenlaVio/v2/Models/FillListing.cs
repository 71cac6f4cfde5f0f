/*
 * Gives BaseListing the fulfillment list's fixed settings and holds its tool panel items: a
 * segment group for invoice or internal type, a select group for the solver, and a segment group
 * of date ranges.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;

    /// <summary>
    /// List model for fulfillments. Adds the type, solver and date filters and the counts of both types.
    /// </summary>
    public class FillListing : BaseListing
    {
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "fill" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.Fulfillment; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.FillSelectedCols; } }
        public override DbSetting.Id? FilterScope { get { return null; } }

        public override List<BaseToolGroup> FilterItems { get; set; }

        /// <summary>
        /// Plain auto-properties that raise no change notice, one for each type item.
        /// </summary>
        public int InternalFillsCount { get; set; }
        public int InvoiceFillsCount { get; set; }

        public SegmentToolGroup Types { get; set; }
        public SegmentToolItem TypeInvoice { get; set; }
        public SegmentToolItem TypeInternal { get; set; }

        /// <summary>
        /// The solver box is a SelectToolItem, so it offers a fixed list of items.
        /// </summary>
        public SelectGroup Solver { get; set; }
        public SelectToolItem SolverItem { get; set; }

        /// <summary>
        /// Preset ranges from today back to the previous month; DateAll applies no range choice.
        /// </summary>
        public SegmentToolGroup Dates { get; set; }
        public SegmentToolItem DateAll { get; set; }
        public SegmentToolItem DateToday { get; set; }
        public SegmentToolItem DateYesterday { get; set; }
        public SegmentToolItem DateActualWeek { get; set; }
        public SegmentToolItem DatePrevWeek { get; set; }
        public SegmentToolItem DateActualMonth { get; set; }
        public SegmentToolItem DatePrevMonth { get; set; }
    }
}
