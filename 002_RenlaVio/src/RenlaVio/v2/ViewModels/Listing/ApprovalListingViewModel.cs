/*
 * An approval listing view model that is read-only from the listing side. Creating is disabled,
 * Save and SaveLocal report success without doing anything, and CreateReturnItem returns null. The
 * filter and count hooks are empty. The only settings are two sliders, for header height and row
 * height, each ranging from 30 to 200. Both slider values are stored in KeyValueDb under
 * ColumnsConfigId.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Prilatix;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Eto.Forms;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class ApprovalListingViewModel : ListingViewModel<Approval>
    {
        private MainApprovalManager approvalManager;

        public ApprovalListingViewModel(MainApprovalManager manager) : base(manager)
        {
            approvalManager = manager;
            service = new ApprovalService();
            CanCreateRecord = false;
        }

        public new ApprovalListing Model => _model as ApprovalListing;

        protected new IApprovalService service
        {
            get => base.service as IApprovalService;
            set => base.service = value;
        }

        /// <summary>
        /// Returns success with an empty message and touches neither the item nor storage.
        /// </summary>
        public override async Task<(bool success, string message)> Save(IListItem item, bool silent = false)
        {
            return (true, "");
        }

        public override async Task<(bool success, string message)> SaveLocal(IListItem item, bool notify = true,
            bool resetTimestamps = false)
        {
            return (true, "");
        }

        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            return await Task.Run(() => ApprovalColumns.Create());
        }

        protected override async Task<Approval> CreateReturnItem(bool notify = true)
        {
            return null;
        }

        protected override void InitFilter()
        {
        }

        protected override void InitSettings()
        {
            Model.SettingItems = new List<BaseToolGroup>();
            {
                // Passes false to both the auto-save and the auto-sync calls for this column
                // config id before the sliders read and write their values there.
                KeyValueDb.AutoSaveToDb((int)ColumnsConfigId, false);
                KeyValueDb.AutoSyncToServer((int)ColumnsConfigId, false);

                SegmentToolGroup columnsGroup = new SegmentToolGroup
                {
                    Items = new List<BaseToolItem>(),
                    TableAction = BaseToolGroup.TableClickAction.None,
                    Title = Language.Translate("preferential_listing_other_api")
                };

                SliderToolItem rowHeightTool = new SliderToolItem
                {
                    MinValue = 30,
                    MaxValue = 200,
                    Title = Language.Translate("row_height"),
                    IconResource = "ico-line-text",
                    Command = new Command
                    {
                        ExecuteCmd = obj =>
                        {
                            // Only int arguments are applied; the value updates the view property
                            // and is written to the store for this config id.
                            if (obj is int intVal)
                            {
                                RowHeight = intVal;
                                KeyValueDb.RowHeight((int)ColumnsConfigId, intVal);
                            }
                        }
                    },
                    Value = KeyValueDb.RowHeight((int)ColumnsConfigId)
                };
                // Copies the stored value at once, since the command runs only when the slider
                // changes.
                RowHeight = rowHeightTool.Value;

                SliderToolItem headerHeightTool = new SliderToolItem
                {
                    MinValue = 30,
                    MaxValue = 200,
                    Title = Language.Translate("header_height"),
                    IconResource = "ico-line-text",
                    Command = new Command
                    {
                        ExecuteCmd = obj =>
                        {
                            if (obj is int intVal)
                            {
                                HeaderHeight = intVal;
                                KeyValueDb.HeaderHeight((int)ColumnsConfigId, intVal);
                            }
                        }
                    },
                    Value = KeyValueDb.HeaderHeight((int)ColumnsConfigId)
                };
                HeaderHeight = headerHeightTool.Value;

                // Adding the header slider first puts it ahead of the row slider in the group's
                // list.
                columnsGroup.Items.Add(headerHeightTool);
                columnsGroup.Items.Add(rowHeightTool);

                Model.SettingItems.Add(columnsGroup);
            }
        }

        protected override void RefreshFilter()
        {
        }

        protected override void SetCounts()
        {
        }
    }
}
