/*
 * On mouse release, takes the chosen items of the CMDB listing in the main window's selected tab,
 * checks them and hands them to the subclass's CreateForm, whose form is shown without waiting.
 * Errors go to the listing view model's ErrorNotification rather than a dialog. The handler is
 * attached on load and removed on unload, so the tile reacts only while loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Controls.Listing;
using RenlaVio.v2.ViewModels.Listing;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Main toolbar entry that opens a new warehouse document for the configuration items chosen
    /// in the CMDB list in front. The items are read again from the database, and a document is
    /// refused when none are chosen, when any of them is not saved, or when there are more than
    /// 50.
    /// </summary>
    public abstract class VeltanorButton : StackLayout
    {
        private const int MaxItems = 50;
        private readonly Panel iconPanel;

        protected VeltanorButton(string icon, Color color, string text)
        {
            Orientation = Orientation.Vertical;
            HorizontalContentAlignment = HorizontalAlignment.Center;
            VerticalContentAlignment = VerticalAlignment.Center;
            Spacing = 5;
            Padding = new Padding(10, 0);
            Cursor = Cursors.Pointer;

            iconPanel = new Panel
            {
                Content = new ImageView { Image = ResourcesManager.GetImage(icon) },
                BackgroundColor = color,
                Size = new Size(32, 32),
                Padding = 2,
                Cursor = Cursors.Pointer
            };
            Items.Add(iconPanel);
            Items.Add(new Label
            {
                Font = FormHelper.PoppinsRegular8,
                TextColor = PrilatixColors.DefaultForeground,
                Text = text,
                Cursor = Cursors.Pointer
            });
        }

        protected abstract Form CreateForm(List<CmdbCi> cis);

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            MouseUp += VeltanorButton_MouseUp;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            MouseUp -= VeltanorButton_MouseUp;
            base.OnUnLoad(e);
        }

        private void VeltanorButton_MouseUp(object sender, MouseEventArgs e)
        {
            // Main may be null, or the tab may be another page or hold another data context; any
            // of these ends the click with no message.
            var page = PrilatixApplication.PrilatixInstance.Main?.TabControl.SelectedPage as MainListPage;
            if (page?.Content?.DataContext is not CmdbListingViewModel model)
                return;

            var cis = model.VeltanorWarehouseItems.OfType<CmdbCi>().ToList();
            if (cis.Count == 0)
            {
                model.ErrorNotification = "Nemáte zvolené žiadne záznamy";
                return;
            }

            // One "?" placeholder per item, with the ids passed as parameters: three items give
            // "IN (?,?,?)". The fetched rows replace the chosen ones, so the checks below see the
            // stored rows.
            cis = PrilatixRepository.Query<CmdbCi>("SELECT * FROM CmdbCi WHERE id IN (" + string.Join(",", cis.Select(arg => "?")) + ")",
                cis.Select(arg => (object)arg.id).ToArray());
            // Any row whose mobile_sync is not zero stops the click. This test runs before the
            // count test, so when both fail only its message is shown.
            if (cis.Any(arg => arg.mobile_sync != 0))
            {
                model.ErrorNotification = "Niektoré záznamy je potrebné uložiť";
                return;
            }
            if (cis.Count > MaxItems)
            {
                model.ErrorNotification = "Maximálny počet záznamov na výdajku/príjemnku je 50";
                return;
            }

            CreateForm(cis).Show();
        }
    }
}
