namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using Prilatix;

    /// <summary>
    /// List model for configuration items. Adds the main group and type filters and the items chosen for a warehouse document.
    /// </summary>
    public class CmdbListing : BaseListing
    {
        public override string[] PrilatixSyncKey { get; protected set; } = new[] { "ci" };
        public override MenuManager.Section SectionId { get { return MenuManager.Section.CmdbCi; } }
        public override DbSetting.Id ColumnsConfigId { get { return DbSetting.Id.CmdbCiSelectedCols; } }
        public override DbSetting.Id? FilterScope { get { return null; } }

        public override List<BaseToolGroup> FilterItems { get; set; }

        public int FilteredMaingroupId { get; set; }
        public int FilteredTypeId { get; set; }

        public SelectGroup Maingroup { get; set; }
        public DbSelectToolItem MaingroupItem { get; set; }
        public SelectGroup Type { get; set; }
        public DbSelectToolItem TypeItem { get; set; }

        /// <summary>
        /// Items chosen for a new warehouse receipt or issue.
        /// </summary>
        public Eto.Forms.FilterCollection<Eto.Forms.IListItem> VeltanorWarehouseItems { get; } = new Eto.Forms.FilterCollection<Eto.Forms.IListItem>();
    }
}
