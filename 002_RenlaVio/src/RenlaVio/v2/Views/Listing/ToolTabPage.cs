/*
 * Builds a tab page whose content is a scrollable column of titled filter groups, made from the
 * groups that a subclass returns from Items. Rebuilding happens when the DataContext becomes a
 * ListingViewModel: InitLayout clears the single shared DynamicLayout, and each group passes
 * through both InitFilterItem overloads. Each model item is turned into a control by
 * InitToolItemRow and bound to the model's properties, so control state follows the model. Group
 * boxes and the scrollable get the "FilterTabPage" style only after the layout has been created.
 */
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Models;
using RenlaVio.v2.Views.Listing;
using System;
using System.Collections.Generic;

namespace RenlaVio.v2.Views.Listing
{


    public abstract class ToolTabPage : TabPage
    {

        /// <summary>
        /// A one-pixel-high colored panel that serves as a horizontal separator line between rows.
        /// </summary>
        public class Divider: Panel
        {
            /// <summary>
            /// Inverted view of Visible, so a divider bound to a model's Hidden flag disappears
            /// when that flag is true.
            /// </summary>
            public bool Disabled
            {
                get
                {
                    return !this.Visible;
                }
                set
                {
                    this.Visible = !value;
                }
            }

            public Divider()
            {
                this.Height = 1;
                this.Margin(5, 5, 5, 5);
                this.BackgroundColor = PrilatixColors.ListingBorder;
            }
        }

        /// <summary>
        /// Fixed height applied to both kinds of select box created in InitToolItemRow.
        /// </summary>
        private const int SelectHeight = 35;
        /// <summary>
        /// Reused for every rebuild; both InitFilterItem overloads append into it, so they must run
        /// between BeginScrollable and EndScrollable in InitLayout.
        /// </summary>
        DynamicLayout dynamicLayout = new DynamicLayout();
        Padding PagePadding = new Padding(5);
        Padding LayoutPadding = new Padding(5, 10);
        Size LayoutSpacing = new Size(5, 30);
        Padding RadioFilterPadding = new Padding(5, 10, 5, 5);
        /// <summary>
        /// Left inset of 20 and top of 10 indent sub-item rows under their parent segment.
        /// </summary>
        Padding SubItemsPadding = new Padding(20, 10, 0, 0);

        public ToolTabPage()
        {
            this.Padding = PagePadding;
        }
        /// <summary>
        /// The base handler runs first; the layout is rebuilt only for a ListingViewModel context,
        /// and any other context leaves the current content as it is.
        /// </summary>
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (this.DataContext is ViewModels.Listing.ListingViewModel)
            {
                InitLayout();
            }
        }

        /// <summary>
        /// Returns null for a null group, because InitLayout passes every item through both
        /// overloads with an "as" cast and one of the casts is null. Otherwise the group is opened
        /// inside its own vertical section, gets one row per item, and the section is closed again.
        /// </summary>
        private DynamicGroup InitFilterItem(SegmentToolGroup filterItem)
        {
            if (filterItem == null)
            {
                return null;
            }
            dynamicLayout.BeginVertical(xscale: true, yscale: false);

            var filterGroup = dynamicLayout.BeginGroup(filterItem.Title, RadioFilterPadding, xscale: true, yscale: false);
            foreach (var item in filterItem.Items)
            {
                var toolItem = InitToolItemRow(item);

                filterGroup.Add(toolItem);
                // Sub-items are added only for a segment with a non-empty SubItems list, directly
                // after that segment's row.
                if (item is SegmentToolItem segmentToolItem && segmentToolItem.SubItems != null && segmentToolItem.SubItems.Count > 0)
                {
                    filterGroup.Add(InitSubItems(segmentToolItem));
                }
            }
            dynamicLayout.EndGroup();

            dynamicLayout.EndVertical();

            return filterGroup;
        }
        /// <summary>
        /// Same as the SegmentToolGroup overload, but with no sub-item handling; every item becomes
        /// a single row.
        /// </summary>
        private DynamicGroup InitFilterItem(SelectGroup filterItem)
        {
            if (filterItem == null)
            {
                return null;
            }
            dynamicLayout.BeginVertical(xscale: true, yscale: false);

            var filterGroup = dynamicLayout.BeginGroup(filterItem.Title, RadioFilterPadding, xscale: true, yscale: false);
            foreach (var item in filterItem.Items)
            {
                var toolItem = InitToolItemRow(item);

                filterGroup.Add(toolItem);
            }
            dynamicLayout.EndGroup();

            dynamicLayout.EndVertical();

            return filterGroup;
        }
        /// <summary>
        /// Clears the shared layout, then opens a scrollable with 5/10 padding and 30-pixel
        /// vertical spacing between groups.
        /// </summary>
        private void InitLayout()
        {
            dynamicLayout.Detach();
            dynamicLayout.Clear();

            // Collects the returned groups, nulls included, so their GroupBox can be styled after
            // Create.
            var groupList = new List<DynamicGroup>();
            var dynamicScrollable = dynamicLayout.BeginScrollable(BorderType.None, padding: LayoutPadding, spacing: LayoutSpacing, xscale: true, yscale: true);

            // The DataContext is checked again here; a null Items list yields an empty scrollable.
            if (this.DataContext is ViewModels.Listing.ListingViewModel && Items != null)
            {
                foreach (var item in Items)
                {
                    // At most one of these two calls yields a group; an item of neither type adds
                    // two nulls and no controls.
                    groupList.Add(InitFilterItem(item as SegmentToolGroup));
                    groupList.Add(InitFilterItem(item as SelectGroup));
                }


            }
            // Expanding space after the groups fills the remaining height and keeps the groups at
            // the top.
            dynamicLayout.AddSpace(true, true);
            dynamicLayout.EndScrollable();

            dynamicLayout.Create();

            this.Content = dynamicLayout;
            // Styling waits until after Create, and the null-conditional check skips the null
            // entries from the paired InitFilterItem calls.
            foreach (var group in groupList)
            {
                if (group?.GroupBox != null)
                {
                    group.GroupBox.Style = "FilterTabPage";
                }
            }
            dynamicScrollable.Scrollable.Style = "FilterTabPage";
        }


        /// <summary>
        /// Filter groups supplied by the concrete page; each entry is expected to be a
        /// SegmentToolGroup or a SelectGroup.
        /// </summary>
        protected abstract List<BaseToolGroup> Items { get; }


        /// <summary>
        /// Builds an indented vertical block with one row per sub-item. Its Visible property is
        /// bound to the parent's Selected, so the block shows only while that segment is selected.
        /// </summary>
        Control InitSubItems(SegmentToolItem item)
        {
            var layout = new DynamicLayout();

            layout.BeginVertical(SubItemsPadding);

            foreach (var subItem in item.SubItems)
            {
                var toolItem = InitToolItemRow(subItem);
                layout.Add(toolItem, true, false);
            }

            layout.EndVertical();
            layout.Bind(c => c.Visible, item, i => i.Selected);
            return layout;
        }

        /// <summary>
        /// Maps a model item to its control by type test. The first matching check wins, so a model
        /// matching several types gets the earliest control, and an unrecognized type returns null.
        /// </summary>
        private Control InitToolItemRow(BaseToolItem item)
        {
            if (item is DbSelectToolItem dbSelectItem)
            {
                var item2 = new RenlaVio.v2.Controls.Select.DbSelectBox
                {
                    Height = SelectHeight,
                    DbParams = dbSelectItem.DbParams,
                    BackgroundColor = PrilatixColors.DefaultBorder,
                    IsOpenBackgroudnColor = PrilatixColors.HighlightColor,
                    IsClosedBackgroundColor = PrilatixColors.DefaultBorder,
                    Placeholder = dbSelectItem.Placeholder,
                    Clearable = true            
                };
                // With UseTooltip set, the placeholder text also becomes the hover tooltip.
                if (dbSelectItem.UseTooltip)
                {
                    item2.ToolTip = dbSelectItem.Placeholder;
                }
                // DbParams is set in the initializer and also bound, so later changes on the model
                // reach the box.
                item2.Bind(c => c.DbParams, dbSelectItem, m => m.DbParams);
                // UseStringKey chooses the key binding: SelectedKey to SelectedItemKey for string
                // keys, otherwise SelectedIntKey to SelectedItemId. Only one of the two is bound.
                if (dbSelectItem.UseStringKey)
                {
                    item2.Bind(c => c.SelectedKey, dbSelectItem, m => m.SelectedItemKey);
                }
                else
                {
                    item2.Bind(c => c.SelectedIntKey, dbSelectItem, m => m.SelectedItemId);
                }
                return item2;
            }

            // Mirrors the database select above, but takes its options from the model's Items
            // list.
            if (item is SelectToolItem selectItem)
            {
                var item2 = new RenlaVio.v2.Controls.Select.SelectBox
                {
                    Height = SelectHeight,

                    ItemSource = selectItem.Items,
                    BackgroundColor = PrilatixColors.DefaultBorder,
                    IsOpenBackgroudnColor = PrilatixColors.HighlightColor,
                    IsClosedBackgroundColor = PrilatixColors.DefaultBorder,
                    Placeholder = selectItem.Placeholder,
                    Clearable = true
                };
                if (selectItem.UseTooltip)
                {
                    item2.ToolTip = selectItem.Placeholder;
                }
                item2.Bind(c => c.ItemSource, selectItem, m => m.Items);
                if (selectItem.UseStringKey)
                {
                    item2.Bind(c => c.SelectedKey, selectItem, m => m.SelectedItemKey);
                }
                else
                {
                    item2.Bind(c => c.SelectedIntKey, selectItem, m => m.SelectedItemId);
                }
                return item2;
            }
            if (item is RenlaVio.v2.Models.CheckToolItem checkItem)
            {
                var control = new RenlaVio.v2.Controls.Listing.CheckToolItem();

                control.Bind(c => c.Label.Text, checkItem, m => m.Title);
                control.Bind(c => c.Command, checkItem, m => m.Command);
                // The control's Disabled is bound to the model's Hidden flag; the same pairing is
                // used for the segment and divider rows.
                control.Bind(c => c.Disabled, checkItem, m => m.Hidden);
                control.Bind(c => c.CheckBox.Checked, checkItem, m => m.Selected);
                return control;
            }

            // Binds the same properties as a plain segment, plus icon permission, count-only
            // highlighting, count color and the count itself.
            if (item is SegmentCountToolItem filterSegCountItem)
            {
                var segmentCountToolItem = new RenlaVio.v2.Controls.Listing.SegmentCountToolItem();
                segmentCountToolItem.Bind(c => c.HighlightColor, filterSegCountItem, m => m.HighlightColor);
                segmentCountToolItem.Label.Bind(c => c.Text, filterSegCountItem, m => m.Title);
                segmentCountToolItem.Bind(c => c.ImageRef, filterSegCountItem, m => m.IconResource);
                segmentCountToolItem.Bind(c => c.Command, filterSegCountItem, m => m.Command);
                segmentCountToolItem.Bind(c => c.CommandParamater, filterSegCountItem, m => m.CommandParamater);
                segmentCountToolItem.Bind(c => c.Disabled, filterSegCountItem, m => m.Hidden);
                segmentCountToolItem.Bind(c => c.Selected, filterSegCountItem, m => m.Selected);

                segmentCountToolItem.Bind(c => c.IconAllowed, filterSegCountItem, m => m.IconAllowed);
                segmentCountToolItem.Bind(c => c.HighlightOnly, filterSegCountItem, m => m.HighlightCountOnly);
                segmentCountToolItem.Bind(c => c.CountColor, filterSegCountItem, m => m.CountColor);
                segmentCountToolItem.Bind(c => c.Count, filterSegCountItem, m => m.Count);
                // The model's margin is read once here and is not bound, so later margin changes
                // on the model do not reach the control.
                var margin = filterSegCountItem.Margin;
                segmentCountToolItem.Margin(margin.Left, margin.Top, margin.Right, margin.Bottom);
                return segmentCountToolItem;
            }

            if (item is SegmentToolItem filterSegItem)
            {



                var segmentToolItem = new RenlaVio.v2.Controls.Listing.SegmentToolItem();
                segmentToolItem.Bind(c => c.HighlightColor, filterSegItem, m => m.HighlightColor);
                segmentToolItem.Label.Bind(c => c.Text, filterSegItem, m => m.Title);

                segmentToolItem.Bind(c => c.ImageRef, filterSegItem, m => m.IconResource);
                segmentToolItem.Bind(c => c.Command, filterSegItem, m => m.Command);
                segmentToolItem.Bind(c => c.CommandParamater, filterSegItem, m => m.CommandParamater);
                segmentToolItem.Bind(c => c.Disabled, filterSegItem, m => m.Hidden);
                segmentToolItem.Bind(c => c.Selected, filterSegItem, m => m.Selected);
                var marginS = filterSegItem.Margin;
                segmentToolItem.Margin(marginS.Left, marginS.Top, marginS.Right, marginS.Bottom);
                return segmentToolItem;
            }


            // MinValue, Title, the tooltip and the Count text are copied once when the row is
            // built. Only MaxValue, Value and Command are bound and follow later model changes.
            if (item is SliderToolItem filterSliderItem)
            {
                var segmentToolItem = new RenlaVio.v2.Controls.Listing.SliderToolItem();
                segmentToolItem.Slider.MinValue = filterSliderItem.MinValue;
                segmentToolItem.Slider.Bind(c => c.MaxValue, filterSliderItem, m => m.MaxValue);
                segmentToolItem.Title = filterSliderItem.Title;
                segmentToolItem.Count = filterSliderItem.Value.ToString();
                segmentToolItem.Slider.Bind(c => c.Value, filterSliderItem, m => m.Value);
                segmentToolItem.Bind(c => c.Command, filterSliderItem, m => m.Command);

                segmentToolItem.ToolTip = filterSliderItem.Title;
                // The image is loaded from the named resource; an empty or null resource name
                // leaves the image null.
                segmentToolItem.ImageView.Image = string.IsNullOrEmpty(filterSliderItem.IconResource) ? null : ResourcesManager.GetImage(filterSliderItem.IconResource);


                return segmentToolItem;
            }

            // A model divider becomes the nested Divider panel, hidden while the model's Hidden
            // flag is true.
            if (item is RenlaVio.v2.Models.Divider dividerItem)
            {
                var divider = new Divider();

                divider.Bind(c => c.Disabled, dividerItem, i => i.Hidden);
                return divider;
            }

            return null;
        }
    }
}
