/*
 * Holds the shared state of a listing screen: the filterable item collection, the current
 * selection, paging numbers, layout sizes, search text, table and quick filters, and the column
 * configuration. Subclasses must supply the sync key, menu section, column setting id, an optional
 * filter-scope id and their own filter tool groups. The class has no behaviour of its own beyond
 * these plain properties.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections;
    using System.Collections.Generic;
    using Prilatix;
    using Eto.Forms;
    using static Prilatix.KeyValueDb;
    using RenlaVio.v2.Services;
    using RestSharp;

    public abstract class BaseListing : BaseModel, IListingModel
    {
        /// <summary>
        /// Items is get-only and created once, so anything bound to it keeps the same collection
        /// instance for the model's lifetime.
        /// </summary>
        public FilterCollection<IListItem> Items { get; } = new FilterCollection<IListItem>();
        public IListItem SelectedObject { get; set; }
        public ObjectReference SelectedItem { get; set; }
        public int TotalRecords { get; set; }
        public int FromRecords { get; set; }
        public int ToRecords { get; set; }
        public string PaginationString { get; set; }
        public int ToolPanelWidth { get; set; }
        public int HeaderHeight { get; set; }
        public int RowHeight { get; set; }
        public bool ToolPanelExpanded { get; set; }
        public int FrozenColumnCount { get; set; }
        public string SelectedKey { get; set; }
        public bool IsLoading { get; set; }
        public bool IgnoreFilter { get; set; }
        public string SearchText { get; set; }
        public string SearchBoxPlaceholder { get; set; }

        public bool BulkEdit { get; set; }

        public FilterCollection<TableFilter> TableFilters { get; set; }

        public TableFilter TableFilter { get; set; }

        /// <summary>
        /// QuickFilter is a key/value tuple, and QuickFilterEnabled is a separate flag stored
        /// beside it.
        /// </summary>
        public (string key, string value) QuickFilter { get; set; }
        public bool QuickFilterEnabled { get; set; }

        public string SelectedScope { get; set; }
        public int FilterTagId { get; set; }

        public IListingModel.ListtingCommands ViewCmd { get; set; }
        /// <summary>
        /// The setter is protected, so only subclasses can replace the key array.
        /// </summary>
        public abstract string[] PrilatixSyncKey { get; protected set; }
        public ColumnsConfig ColumnsConfig { get; set; }
        public bool ColumnsConfigEditing { get; set; }

        public IList DataSet { get; set; }

        /// <summary>
        /// FilterScope is nullable so that a listing can report that it has no stored scope
        /// setting.
        /// </summary>
        public abstract DbSetting.Id? FilterScope { get; }
        public abstract DbSetting.Id ColumnsConfigId { get; }
        public abstract MenuManager.Section SectionId { get; }
        public KeyValueDb.NewRecordViewType NewRecordType { get; set; }

        public List<BaseToolGroup> SettingItems { get; set; }
        public abstract List<BaseToolGroup> FilterItems { get; set; }
    }
}
