using System.Collections;
using System.Collections.Generic;
using Prilatix;
using Eto.Forms;
using E = Prilatix;

namespace RenlaVio.v2.Models
{
        /// <summary>
        /// State and commands shared by one list screen. The view reads these members to draw the
        /// grid, the search box, the filters and the tool panel.
        /// </summary>
        public interface IListingModel
        {
                /// <summary>
                /// Defines the BulkEdit
                /// </summary>
                public bool BulkEdit { get; set; }

                /// <summary>
                /// Gets or sets a value indicating QuickFilterEnabled
                /// </summary>
                public bool QuickFilterEnabled { get; set; }

                /// <summary>
                /// Gets the items
                /// </summary>
                FilterCollection<IListItem> Items { get; }

                /// <summary>
                /// Gets or sets the value indicating which commands to enable
                /// </summary>
                public  ListtingCommands ViewCmd { get; set; }

                /// <summary>
                /// Gets or sets the Search Text
                /// </summary>
                public string SearchText { get; set; }

                /// <summary>
                /// Gets the section id
                /// </summary>
                public E.MenuManager.Section SectionId { get; }

                /// <summary>
                /// Keys used to match sync notifications to this list. It is an array, so one list
                /// can follow several keys.
                /// </summary>
                public string[] PrilatixSyncKey { get; }

                /// <summary>
                /// Defines the  ColumnsConfigDatastore 
                /// </summary>
                public E.DbSetting.Id ColumnsConfigId { get; }

                /// <summary>
                /// Gets or sets the ColumnsConfig.
                /// </summary>
                public E.ColumnsConfig ColumnsConfig { get; set; }

                /// <summary>
                /// Gets or sets a value indicating the ColumnsConfigEditing
                /// </summary>
                public bool ColumnsConfigEditing { get; set; }

                /// <summary>
                /// Gets or sets the RowHeight
                /// </summary>
                public int RowHeight { get; set; }

                /// <summary>
                /// Gets or sets the header height
                /// </summary>
                public int HeaderHeight { get; set; }

                /// <summary>
                /// Gets or sets the frozen column count
                /// </summary>
                public int FrozenColumnCount { get; set; }

                /// <summary>
                /// Gets or sets the table filters
                /// </summary>
                public FilterCollection<TableFilter> TableFilters { get; set; }

                /// <summary>
                /// Gets or sets the DataSet
                /// </summary>
                public IList DataSet { get; set; }
                /// <summary>
                /// The filter currently applied. TableFilters holds the full set to choose from.
                /// </summary>
                public TableFilter TableFilter { get; set; }


                /// <summary>
                /// Gets or sets the pagination string to display to the user
                /// </summary>
                public string PaginationString { get; set; }

                /// <summary>
                /// Gets or sets the FromRecords
                /// </summary>
                public int FromRecords { get; set; }

                /// <summary>
                /// Gets or sets the ToRecords
                /// </summary>
                public int ToRecords { get; set; }
                /// <summary>
                /// Total count behind FromRecords and ToRecords. For example, 1, 50 and 230
                /// describe the first page of 230 records.
                /// </summary>
                public int TotalRecords { get; set; }

                /// <summary>
                /// Gets or sets the tagId
                /// </summary>
                public int FilterTagId { get; set; }

                /// <summary>
                /// Gets or sets the SearchboxPlaceholer
                /// </summary>
                public string SearchBoxPlaceholder { get; set; }

                /// <summary>
                /// Gets or sets if filters are ignored
                /// </summary>
                public bool IgnoreFilter { get; set; }

                /// <summary>
                /// Gets or sets if request loading is enabled
                /// </summary>
                public bool IsLoading { get; set; }

                /// <summary>
                /// Gets or sets the quick filter
                /// </summary>
                public  (string key, string value) QuickFilter { get; set; }

                /// <summary>
                /// Gets or sets the tool panel width
                /// </summary>
                public int ToolPanelWidth { get; set; }

                /// <summary>
                /// Gets or sets the tool panel expanded
                /// </summary>
                public bool ToolPanelExpanded { get; set; }

                //Filters setting variables
                public List<BaseToolGroup> SettingItems { get; set; }
                /// <summary>
                /// Filter groups shown in the tool panel, kept separate from SettingItems.
                /// </summary>
                public List<BaseToolGroup> FilterItems { get; set; }
                /// <summary>
                /// The selection as a list item. SelectedItem below holds it as an object
                /// reference.
                /// </summary>
                public IListItem SelectedObject { get; set; }
                public string SelectedKey { get; set; }
                public string SelectedScope { get; set; }
                /// <summary>
                /// Null when the list has no filter scope. It is nullable so that case is told
                /// apart from every Id value.
                /// </summary>
                public DbSetting.Id? FilterScope { get; }
                public KeyValueDb.NewRecordViewType NewRecordType { get; set; }
                public ObjectReference SelectedItem { get; set; }

                /// <summary>
                /// The action the view should take next, passed through ViewCmd.
                /// </summary>
                public enum ListtingCommands
                {
                        /// <summary>
                        /// No pending command. RefreshTable and ReloadTable are separate values, so
                        /// the view can handle them differently.
                        /// </summary>
                        None,
                        RefreshTable,
                        ReloadTable,
                        RebuilColumns,
                        RefreshHeaderGrid
                }
        }
}
