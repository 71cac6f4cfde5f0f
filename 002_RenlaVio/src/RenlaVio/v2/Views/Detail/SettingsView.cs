using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PanelExtenstions = RenlaVio.v2.IStyle.PanelExtenstions;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// View for displaying settings
    /// Settings items will be drawn from Cdesk.SettingsManager.Cells {Dictionary<Section, List<FormCell>>} within a FormSection
	/// This will be captured and wrapped within a TabControl
    /// </summary>
    class SettingsView : DynamicLayout
    {
        private ImageView closeIcon;
        private RoundedImageButton cancelButton;
        private SettingsManager settingsManager;
        FormSection settingsSection;

        /// <summary>
        /// Close event
        /// </summary>
        public event EventHandler CancelClicked;

        public SettingsView()
        {
            InitLayout();
        }

        /// <summary>
        /// Method to (re)init settings for this view
        /// </summary>
        public async System.Threading.Tasks.Task InitSettings()
        {
            // Manager bulk init and section init run off the UI thread, and the section init waits
            // for the bulk init, so the cells exist before the section reads them.
            await System.Threading.Tasks.Task.Run(async () => {
                settingsManager.BulkInit();

                await settingsSection.Init();
            });

            // API return will not permit editing if false, so erroneously if no access, we set to true to bring out editing
            if (settingsManager.Cells != null)
            {
                // Every cell in every section is forced to ViewEnabled after init, overriding
                // whatever editing state the load returned.
                foreach (var cell in settingsManager.Cells)
                {
                    foreach (var c in cell.Value)
                    {
                        c.ViewEnabled = true;
                    }
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Both close controls share one handler, so CancelClicked fires the same way from the
            // icon and from the button.
            cancelButton.Clicked += CancelButton_Clicked;
            closeIcon.MouseUp += CancelButton_Clicked;
        }

        protected override async void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);

            // Settings load only after the layout has finished loading, so reopening the view
            // reloads them each time.
            await InitSettings();
        }

        protected override void OnUnLoad(EventArgs e)
        {
            // Handlers are detached on unload to mirror OnLoad, so a reload does not attach them
            // twice.
            cancelButton.Clicked -= CancelButton_Clicked;
            closeIcon.MouseUp -= CancelButton_Clicked;

            base.OnUnLoad(e);
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            CancelClicked?.Invoke(sender, e);
        }

        private void InitLayout()
        {
            Padding = new Padding(20, 10, 20, 0);

            TabControl settingsTab = new TabControl() { Style = "cdesk", BackgroundColor = PrilatixColors.DefaultBackground }; // Us this instead of having it embedded for multiple settings types
            // The section starts hidden and is the only page in the tab control.
            settingsTab.Pages.Add(settingsSection = new FormSection() { Visible = false }); // We'll use a FormSection, similar to Task Detail View to display our Settings
            // The manager must exist before the section is bound to it and before InitSettings
            // runs, which uses both.
            settingsManager = new SettingsManager();
            settingsSection.Manager = settingsManager; // Bind the Section, which drives our settings

            closeIcon = new ImageView()
            {
                Image = ResourcesManager.GetImage("ico-button-close"),
                Cursor = Cursors.Pointer,
                Size = new Size(12, 12)
            };
            cancelButton = new RoundedImageButton(4, false)
            {
                Image = ResourcesManager.GetImage("ico-button-close"),
                Text = Language.Translate("cdesk_default_close"),
                BackgroundColor = PrilatixColors.ButtonBackground1,
                TextColor = PrilatixColors.DefaultForeground,
                Height = 25,
                Padding = new Padding(4, 2, 8, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer
            };
            cancelButton.ImageBorder.Padding = new Padding(4);

            BeginVertical(padding: new Padding(0, 0, 0, 10));
            {
                BeginHorizontal();
                {
                    AddSpace();
                    Add(closeIcon);
                }
                EndHorizontal();
            }
            EndVertical();

            // Only this middle row scales, so the tab takes all spare height while the close rows
            // keep their size.
            BeginVertical(padding: new Padding(0, 0, 0, 2), xscale: true, yscale: true);
            {
                Add(settingsTab, true, true);
            }
            EndVertical();

            BeginVertical(padding: new Padding(0, 0, 0, 15), spacing: new Size(10, 0));
            {
                BeginHorizontal();
                {
                    AddSpace();
                    Add(cancelButton, false, false);
                }
                EndHorizontal();
            }
            EndVertical();
        }
    }

    /// <summary>
    /// Without the panel, the view will be overlaying the GridView within Main.cs and FilterPanel will fall straight through
    /// </summary>
    class SettingsViewPanel : GridPanel
    {
        Panel dropDownPanel;

        SettingsView settingsView;
        public SettingsView SettingsView { get { return settingsView; } }

        public SettingsViewPanel()
        {
            InitLayout();
        }

        void InitLayout()
        {
            // Only the drop-down panel and the settings view paint a background; the grid itself
            // stays see-through.
            BackgroundColor = Colors.Transparent; // Becomes transparent
            settingsView = new SettingsView() { BackgroundColor = PrilatixColors.DefaultBackground };
            settingsView.Margin(4, 0, 4, 4);
            settingsView.Rounded(4);
            dropDownPanel = new Panel() { Style = "DropDownPanel", BackgroundColor = PrilatixColors.DefaultBackground };
            dropDownPanel.Margin(5, 5, 5, 5);

            // The drop-down panel is the first pane and the settings view the second.
            Panel1 = dropDownPanel;
            Panel2 = settingsView;
        }
    }
}
