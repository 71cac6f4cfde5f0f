/*
 * Tab page whose tool groups are the listing view model's setting items, or null for any other
 * data context.
 */
using System.Collections.Generic;
using RenlaVio.v2.Controls.Listing;
using RenlaVio.v2.Models;
using RenlaVio.v2.ViewModels.Listing;

namespace RenlaVio.v2.Views.Listing
{
    public class SettingsTabPage : ToolTabPage
    {
        protected override List<BaseToolGroup> Items => (DataContext as ListingViewModel)?.SettingItems;
    }
}
