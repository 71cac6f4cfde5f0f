/*
 * A popup that names and colours a table filter. Show must come first: it stores the filter and
 * fills the name box and colour picker, and saving writes them back into that same object, so the
 * caller's filter is changed in place. With a ListingViewModel in DataContext the filter becomes
 * the only selected one and is added to its collection if missing; otherwise it is only saved. The
 * popup closes only after a successful save.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.ViewModels.Listing;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    /// Drop-down that saves the current columns and quick filters of a listing as a named,
    /// coloured table filter and applies it.
    /// </summary>
    public class EditFilterDropDownButton : Popup
    {
        private readonly ColorPicker colorPicker;
        private readonly Eto.Forms.TextBox nameBox;
        private readonly RoundedImageButton saveButton;
        /// <summary>
        /// Null until Show is called.
        /// </summary>
        private TableFilter filter;

        public EditFilterDropDownButton()
        {
            nameBox = new Eto.Forms.TextBox
            {
                Font = FormHelper.PoppinsRegular,
                PlaceholderText = Language.Translate("prilatix_filter_title")
            };
            colorPicker = new ColorPicker { Style = "EditFilterDropDownButton" };
            saveButton = new RoundedImageButton(4, false)
            {
                Text = Language.Translate("save_to_filter"),
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
                Cursor = Cursors.Pointer
            };

            var layout = new DynamicLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(5, 10),
                BackgroundColor = PrilatixColors.DefaultBackground
            };
            layout.BeginVertical();
            layout.BeginHorizontal();
            layout.Add(nameBox, true, false);
            layout.Add(colorPicker, false, false);
            layout.EndHorizontal();
            layout.EndVertical();
            layout.BeginVertical();
            layout.BeginHorizontal();
            layout.AddSpace(true, false);
            layout.Add(saveButton, false, false);
            layout.EndHorizontal();
            layout.EndVertical();

            Width = 300;
            Content = layout;
        }

        /// <summary>
        /// Opens below the given control to name and colour the filter.
        /// </summary>
        public void Show(Control relativeTo, TableFilter tableFilter)
        {
            filter = tableFilter;
            nameBox.Text = tableFilter.name;
            // When the stored colour cannot be parsed, the accent colour is preset.
            colorPicker.Value = Color.TryParse(tableFilter.color, out var color) ? color : PrilatixColors.AccentColor;
            PlacementTarget = relativeTo;
            IsOpen = true;
            nameBox.Focus();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            saveButton.Clicked += SaveButton_Clicked;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            saveButton.Clicked -= SaveButton_Clicked;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// A filter needs a name. The saved filter becomes the only applied one.
        /// </summary>
        private void SaveButton_Clicked(object sender, EventArgs e)
        {
            // An empty or whitespace-only name, or no filter from Show, keeps the popup open and
            // moves the focus back to the name box.
            if (filter == null || string.IsNullOrWhiteSpace(nameBox.Text))
            {
                nameBox.Focus();
                return;
            }

            // The name is stored trimmed, for example "  Open  " becomes "Open".
            filter.name = nameBox.Text.Trim();
            filter.color = colorPicker.Value.ToString();

            if (DataContext is ListingViewModel viewModel)
            {
                if (viewModel.TableFilters == null)
                {
                    viewModel.TableFilters = new FilterCollection<TableFilter>();
                }
                // The selected filters are copied into a list first, then each is deselected and
                // saved; if the edited filter was among them, it is saved again as selected just
                // below.
                foreach (var item in viewModel.TableFilters.Where(arg => arg.Selected).ToList())
                {
                    item.Selected = false;
                    item.Save();
                }
                filter.Selected = true;
                filter.Save();
                // An edited filter that is already in the collection is not added a second time.
                if (!viewModel.TableFilters.Contains(filter))
                {
                    viewModel.TableFilters.Add(filter);
                }
                viewModel.SetSelecltedFilter();
            }
            else
            {
                filter.Save();
            }

            IsOpen = false;
        }
    }
}
