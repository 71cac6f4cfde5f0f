/*
 * Toolbar control with a settings icon and an update-check icon. The settings icon toggles a
 * drop-down popup listing three update channels. LoadData reads the current channel id from
 * UpdaterHelper and disables and marks the buttons to match; it runs when the layout is built and
 * each time the popup opens. Choosing beta or alpha asks for confirmation, writes the new channel
 * id, closes the popup and starts an update check. Handlers are attached in OnLoad and removed in
 * OnUnLoad, so the icons and buttons react only while the control is loaded.
 */
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio.v2.Views
{
    public class UpdateChannelView : DropDownBase
    {
        RoundedImageButton alphaChannelBtn;
        RoundedImageButton betaChannelBtn;
        Panel border;
        DynamicLayout dynamicLayout;
        GridPanel gridPanel;
        ImageView settingsIcon;
        ImageView cloudIcon;
        RoundedImageButton releaseChannelBtn;
        Label titleLbl;

        protected override Control PlacementTarget => this;

        protected override Control PopupContent => gridPanel;

        /// <summary>
        /// Each of these text properties calls Translate. If the result equals the key itself, the
        /// key counts as untranslated and the built-in fallback text is used; otherwise Translate
        /// is called a second time for the returned value.
        /// </summary>
        string alpha_testing => Prilatix.Language.Translate("alpha_testing") == "alpha_testing" ? "Alfa testovanie" : Prilatix.Language.Translate("alpha_testing");

        string beta_testing => Prilatix.Language.Translate("beta_testing") == "beta_testing" ? "Beta testovanie" : Prilatix.Language.Translate("beta_testing");

        string production_version => Prilatix.Language.Translate("production_version") == "production_version" ? "Produkčná verzia" : Prilatix.Language.Translate("production_version");

        string rollback_info => Prilatix.Language.Translate("rollback_info") == "rollback_info" ? "Návrat na verziu je možný len cez odinštalovanie a novú inštaláciu aplikácie" : Prilatix.Language.Translate("rollback_info");

        string rollback_warning => Prilatix.Language.Translate("rollback_warning") == "rollback_warning" ? "Pozor prepnutím do testovacej verzie môže prísť k nestabilite aplikácie a návrat na produkčnú verziu je možný len cez odinštalovanie a novú inštaláciu aplikácie" : Prilatix.Language.Translate("rollback_warning");

        string TitleLbl => Prilatix.Language.Translate("switch_to_test_version") == "switch_to_test_version" ? "Prepnutie do testovacej verzie" : Prilatix.Language.Translate("switch_to_test_version");

        protected override void InitDropDownLayout()
        {
            base.InitDropDownLayout();
            // The popup has a fixed 250x230 size. The 250 here must match the width used in
            // HorizontalOffset.
            dropDown.Width = 250;
            dropDown.Height = 230;
            dropDown.VerticalOffset = -1;
            // Shifts the popup left by 250 minus this control's width, so its right edge lines up
            // with the control's right edge. For example, a control 60 wide gives an offset of
            // -190.
            dropDown.HorizontalOffset = -250 + Width;
        }
        protected override void InitLayout()
        {
            base.InitLayout();
            BackgroundColor = Colors.Transparent;

            settingsIcon = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-settings"),
                ToolTip = TitleLbl,
                Cursor = Cursors.Pointer,
            };

            cloudIcon = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-cloud-download"),
                ToolTip = Prilatix.Language.Translate("cm_updates_check"),
                Cursor = Cursors.Pointer
            };
            // The visible control is just the two icons side by side. The channel buttons live in
            // the popup content built below.
            this.Content = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Spacing = 5,
                Items = { settingsIcon, cloudIcon }
            };

            dynamicLayout = new DynamicLayout();
            dynamicLayout.BackgroundColor = PrilatixColors.DefaultBackground;
            dynamicLayout.Padding = new Padding(20);
            titleLbl = new Label
            {
                Font = FormHelper.PoppinsRegular11,
                TextColor = PrilatixColors.DefaultForeground,
                Text = TitleLbl,
            };
            releaseChannelBtn = new RoundedImageButton(4, false)
            {
                BackgroundColor = PrilatixColors.HighlightColor,
                TextColor = PrilatixColors.DefaultForeground,
                Text = production_version,
                Height = 35,
            };
            betaChannelBtn = new RoundedImageButton(4, false)
            {
                BackgroundColor = PrilatixColors.HighlightColor,
                TextColor = PrilatixColors.DefaultForeground,
                Text = beta_testing,
                Height = 35,
            };

            alphaChannelBtn = new RoundedImageButton(4, false)
            {
                BackgroundColor = PrilatixColors.HighlightColor,
                TextColor = PrilatixColors.DefaultForeground,
                Text = alpha_testing,
                Height = 35,
            };
            // Label tooltips are cleared so that only the tooltip LoadData sets on each button is
            // shown.
            releaseChannelBtn.Label.ToolTip = null;
            betaChannelBtn.Label.ToolTip = null;
            alphaChannelBtn.Label.ToolTip = null;
            releaseChannelBtn.ImageBorder.Padding = new Padding(10, 5);
            betaChannelBtn.ImageBorder.Padding = new Padding(10, 5);
            alphaChannelBtn.ImageBorder.Padding = new Padding(10, 5);
            // The first group holds the title with 20 px of space below it. The second group
            // stacks the three buttons 5 px apart, and the trailing AddSpace absorbs leftover
            // height so the buttons stay at the top.
            dynamicLayout.BeginVertical(new Padding(0, 0, 0, 20));
            dynamicLayout.Add(titleLbl, true, false);
            dynamicLayout.EndVertical();
            dynamicLayout.BeginVertical(null, new Size(0, 5));
            dynamicLayout.Add(releaseChannelBtn, true, false);
            dynamicLayout.Add(betaChannelBtn, true, false);
            dynamicLayout.Add(alphaChannelBtn, true, false);

            dynamicLayout.AddSpace(true, true);
            dynamicLayout.EndVertical();
            dynamicLayout.Create();

            gridPanel = new GridPanel();
            border = new Panel { Style = "DropDownPanel", BackgroundColor = PrilatixColors.DefaultBackground };
            border.Margin(2, 1, 2, 2);
            dynamicLayout.Margin(3, 1, 3, 4);

            // This GridPanel is what PopupContent returns: the styled border goes in Panel1 and
            // the button layout in Panel2.
            gridPanel.Panel1 = border;
            gridPanel.Panel2 = dynamicLayout;
            // Runs once here so the buttons reflect the stored channel before the popup is first
            // opened.
            LoadData();
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            releaseChannelBtn.Clicked += ReleaseChannelBtn_Clicked;
            betaChannelBtn.Clicked += BetaChannelBtn_Clicked;
            alphaChannelBtn.Clicked += AlphaChannelBtn_Clicked;
            settingsIcon.MouseUp += SettingsIcon_MouseUp;
            cloudIcon.MouseUp += CloudIcon_MouseUp;
        }
        private void CloudIcon_MouseUp(object sender, MouseEventArgs e)
        {
            // Starts an update check at once, without opening the popup.
            PrilatixApplication.PrilatixInstance.CheckForUpdates();
        }
        private void SettingsIcon_MouseUp(object sender, MouseEventArgs e)
        {
            // Marked handled so the click is not processed further after the popup toggles.
            e.Handled = true;
            // Opens only when the base class allows it and the popup is closed, refreshing the
            // buttons on every open. In any other case the popup is closed.
            if (CanOpenDropDown && !IsDropDownOpen)
            {
                IsDropDownOpen = true;
                LoadData();
            }
            else
            {
                IsDropDownOpen = false;
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            releaseChannelBtn.Clicked -= ReleaseChannelBtn_Clicked;
            betaChannelBtn.Clicked -= BetaChannelBtn_Clicked;
            alphaChannelBtn.Clicked -= AlphaChannelBtn_Clicked;
            settingsIcon.MouseUp -= SettingsIcon_MouseUp;
            cloudIcon.MouseUp -= CloudIcon_MouseUp;
            base.OnUnLoad(e);
        }

        private void AlphaChannelBtn_Clicked(object sender, EventArgs e)
        {
            // Any result other than OK leaves the channel as it was, and Cancel is the preselected
            // choice.
            if (MessageBox.Show(rollback_warning, alpha_testing, MessageBoxButtons.OKCancel, MessageBoxType.Warning, MessageBoxDefaultButton.Cancel) == DialogResult.Ok)
            {
                // Id 2 is the value LoadData treats as alpha. The popup closes before the update
                // check begins.
                UpdaterHelper.SetChannel(2);
                IsDropDownOpen = false;
                PrilatixApplication.PrilatixInstance.CheckForUpdates();
            }
        }

        private void BetaChannelBtn_Clicked(object sender, EventArgs e)
        {
            if (MessageBox.Show(rollback_warning, beta_testing, MessageBoxButtons.OKCancel, MessageBoxType.Warning, MessageBoxDefaultButton.Cancel) == DialogResult.Ok)
            {
                // Id 1 matches the beta case in LoadData.
                UpdaterHelper.SetChannel(1);
                IsDropDownOpen = false;
                PrilatixApplication.PrilatixInstance.CheckForUpdates();
            }
        }

        private void LoadData()
        {
            // The ids are 0 for release, 1 for beta and 2 for alpha, the same values the beta and
            // alpha handlers write.
            int channelId = UpdaterHelper.GetChannelId();
            // Only tooltips and check images are reset up front. Enabled and background colors
            // keep their earlier values unless the matched case sets them, and an id outside 0 to
            // 2 changes nothing else.
            releaseChannelBtn.ToolTip = null;
            betaChannelBtn.ToolTip = null;
            alphaChannelBtn.ToolTip = null;
            releaseChannelBtn.Image = null;
            betaChannelBtn.Image = null;
            alphaChannelBtn.Image = null;
            switch (channelId)
            {
                // On release, only the release button is locked and checked. Beta and alpha stay
                // clickable and carry the warning tooltip.
                case 0:
                    releaseChannelBtn.Enabled = false;
                    releaseChannelBtn.Image = ResourcesManager.GetImage("button-ico-done");
                    releaseChannelBtn.BackgroundColor = PrilatixColors.FieldBackground;
                    betaChannelBtn.Enabled = true;
                    alphaChannelBtn.Enabled = true;
                    betaChannelBtn.ToolTip = rollback_warning;
                    alphaChannelBtn.ToolTip = rollback_warning;
                    break;
                // On beta, release is locked as well, with a tooltip saying that going back needs
                // a reinstall. Only alpha stays clickable.
                case 1:
                    betaChannelBtn.Enabled = false;
                    betaChannelBtn.Image = ResourcesManager.GetImage("button-ico-done");
                    betaChannelBtn.BackgroundColor = PrilatixColors.FieldBackground;
                    releaseChannelBtn.ToolTip = rollback_info;
                    releaseChannelBtn.BackgroundColor = PrilatixColors.FieldBackground;
                    releaseChannelBtn.Enabled = false;
                    alphaChannelBtn.Enabled = true;
                    alphaChannelBtn.ToolTip = rollback_warning;
                    break;
                // On alpha, all three buttons are disabled: alpha is checked, and release and beta
                // carry the reinstall note.
                case 2:
                    alphaChannelBtn.Enabled = false;
                    alphaChannelBtn.Image = ResourcesManager.GetImage("button-ico-done");
                    alphaChannelBtn.BackgroundColor = PrilatixColors.FieldBackground;
                    betaChannelBtn.ToolTip = rollback_info;
                    betaChannelBtn.BackgroundColor = PrilatixColors.FieldBackground;
                    betaChannelBtn.Enabled = false;
                    releaseChannelBtn.ToolTip = rollback_info;
                    releaseChannelBtn.BackgroundColor = PrilatixColors.FieldBackground;
                    releaseChannelBtn.Enabled = false;
                    break;
            }
        }

        private void ReleaseChannelBtn_Clicked(object sender, EventArgs e)
        {
        }
    }
}
