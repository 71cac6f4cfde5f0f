/*
 * Shows offers in the shared generic listing, but leaves most editing hooks of that listing empty.
 * Creating an offer opens a web page, and Save and SaveLocal return (true, "") without writing
 * anything. The constructor stores the manager, sets an offer service, turns off the detail view
 * and takes the create right from Acl. InitSettings builds one settings group with row-height and
 * header-height sliders, each stored in KeyValueDb under ColumnsConfigId.
 */
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using RenlaVio.v2.Views.Listing;
using Prilatix;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;


namespace RenlaVio.v2.ViewModels.Listing
{
    public class OfferListingViewModel : ListingViewModel<Offer>
    {
        Prilatix.MainOfferManager offerManager;
        /// <summary>
        /// Hides the base Model and casts _model with "as", so it returns null when the model is
        /// not an OfferListing.
        /// </summary>
        public new OfferListing Model { get => _model as OfferListing; }
        /// <summary>
        /// The setter writes to base.service, so the base class and this class use the same field,
        /// seen here as IOfferService.
        /// </summary>
        protected new IOfferService service { get => base.service as IOfferService; set => base.service = value; }

        public OfferListingViewModel(MainOfferManager manager) : base(manager)
        {
            offerManager = manager;
            service = new OfferService();
            DetailSupported = false;

            CanCreateRecord = Acl.Access(Acl.Modules.offer_record, Acl.Action.Create, false);
        }
       
        public override async Task CreateItem()
        {
            // Opens the offer page with the translated "new_offer" title instead of adding a row
            // locally.
            navigationService.OpenWebPage("?env_hsm=1/#!/prilatix/offer/?direct_link=true", Language.Translate("new_offer"));
        }

        public override void CacheFormView()
        {
        }

        public async override Task<(bool, string)> Save(IListItem item, bool silent = false)
        {
            return (true, "");
        }

        public async override Task<(bool, string)> SaveLocal(IListItem item, bool notify = true, bool resetTimestamps = false)
        {
            return (true, "");
        }


        protected async override Task<ColumnsConfig> CreateColumnsConfig()
        {
            // Builds the column layout on a thread-pool thread through Task.Run.
            return await Task.Run(() => OfferColumns.Create());
        }


        protected async override Task<Offer> CreateReturnItem(bool notify = true)
        {
            return null;
        }

        protected override void InitFilter()
        {
        }


        protected override void InitSettings()
        {
            // Replaces the list on each call, so calling InitSettings again does not add a second
            // group.
            Model.SettingItems = new List<BaseToolGroup>();

            KeyValueDb.AutoSaveToDb((int)ColumnsConfigId, false);
            KeyValueDb.AutoSyncToServer((int)ColumnsConfigId, false);

            var otherApiGroup = new SegmentToolGroup
            {
                Items = new List<BaseToolItem>(),
                TableAction = BaseToolGroup.TableClickAction.None,
                Title = Language.Translate("preferential_listing_other_api")
            };

            // The slider limits heights to the range 30 to 200.
            var rowHeightItem = new SliderToolItem()
            {
                MinValue = 30,
                MaxValue = 200,
                Title = Language.Translate("row_height"),
                IconResource = "ico-line-text",
                Command = new Command()
                {
                    ExecuteCmd = new Action<object>((obj) =>
                    {
                        // Drops slider values that are not boxed ints, so nothing changes for
                        // them.
                        if (obj is int)
                        {
                            var value = (int)obj;
                            RowHeight = value;
                            // Saves the new height under ColumnsConfigId; the one-argument
                            // overload below reads it back as the slider's start value.
                            KeyValueDb.RowHeight((int)ColumnsConfigId, value);
                        }
                    })
                },
                Value = KeyValueDb.RowHeight((int)ColumnsConfigId),
            };
            // Copies the stored height into RowHeight now, so the grid matches the slider before
            // any drag, for example 45 on both sides.
            RowHeight = rowHeightItem.Value;

            var headerHeightItem = new SliderToolItem()
            {
                MinValue = 30,
                MaxValue = 200,
                Title = Language.Translate("header_height"),
                IconResource = "ico-line-text",
                Command = new Command()
                {
                    ExecuteCmd = new Action<object>((obj) =>
                    {
                        if (obj is int)
                        {
                            var value = (int)obj;
                            HeaderHeight = value;
                            KeyValueDb.HeaderHeight((int)ColumnsConfigId, value);
                        }
                    })
                },
                Value = KeyValueDb.HeaderHeight((int)ColumnsConfigId),
            };
            HeaderHeight = headerHeightItem.Value;

            // Header height is added first, so it comes before row height in the group.
            otherApiGroup.Items.Add(headerHeightItem);
            otherApiGroup.Items.Add(rowHeightItem);
            Model.SettingItems.Add(otherApiGroup);
        }

        protected override void RefreshFilter()
        {
        }

        protected override void SetCounts()
        {
        }
    }
}
