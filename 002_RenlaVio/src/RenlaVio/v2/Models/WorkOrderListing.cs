namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;

    /// <summary>
    /// List model for work orders. It has no stored filter scope.
    /// </summary>
    public class WorkOrderListing : BaseListing
    {
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "wo" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.WorkOrder; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.WorkOrderSelectedCols; } }
        public override DbSetting.Id? FilterScope { get { return null; } }

        public override List<BaseToolGroup> FilterItems { get; set; }
    }
}
