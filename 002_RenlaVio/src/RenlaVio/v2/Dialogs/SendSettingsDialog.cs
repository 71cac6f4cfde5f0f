/*
 * Small dialog for sending settings to another user. The select box lists users from the USER
 * table, limited to solvers other than the current user. OK calls the settings service and closes
 * only when a positive user id is selected; Cancel just closes. The layout sits in a GridPanel
 * beside a styled background panel, and the dialog closes when it loses activation.
 */
using System;
using System.Linq;
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using Label = Eto.Forms.Label;

namespace RenlaVio.v2.Dialogs
{
    class SendSettingsDialog : TransparentDialog
    {
        private GridPanel gridPanel;
        private DynamicLayout layout;

        private Label userLabel;

        private DbSelectBox userSelectBox;
        private ISettingsService settingsService;

        public SendSettingsDialog()
        {
            settingsService = new SettingsService();
            this.CloseOnDeactivated = true;
            Size = new Size(350, 150);
            ClientSize = new Size(350, 150);
            InitLayout();
        }

        private void InitLayout()
        {
            layout = new DynamicLayout();

            // contents
            userLabel = new Label { Text = Language.Translate("prilatix_default_user"), Width = 100, Height = 35, Font = FormHelper.PoppinsSemiBold, TextColor = PrilatixColors.DefaultForeground };
            var userIds = User.GetUsers(User.Roles.Solver).Select(arg => arg.id).ToList();
            var sqlCond = "";
            // With no solvers, sqlCond stays empty, so the box is unfiltered and the current user
            // is not excluded either.
            if (userIds.Count() > 0)
            {
                // For example, solvers 3 and 8 with current user 3 give "id IN (3,8) AND id != 3
                // AND ".
                sqlCond = "id IN (" + String.Join(",", userIds) + ") AND id != " + PrilatixApp.Config.User.id + " AND ";
            }
            // sqlCond prefixes both the third and fourth entries, so the same user filter comes
            // before the plain id condition and before the name MATCH condition.
            var param = new string[] { "USER", "DISTINCT id, name as value ", sqlCond + "id", sqlCond + "(name MATCH '%#searchfor#%')", "ORDER BY id ASC", "id" };
            userSelectBox = new DbSelectBox { TextColor = PrilatixColors.DefaultForeground, Width = 200, Height = 35, Font = FormHelper.PoppinsRegular, DbParams = param, BackgroundColor = PrilatixColors.FieldBackground, IsClosedBackgroundColor = PrilatixColors.FieldBackground, IsOpenBackgroudnColor = PrilatixColors.HighlightColor };

            // buttons
            Button okBtn = new Button(async (s, e) =>
            {
                // With no selection or a key of 0 or below nothing happens, and the dialog stays
                // open.
                if (userSelectBox.SelectedIntKey != null && userSelectBox.SelectedIntKey > 0)
                {
                    settingsService.SendSettingsToOtherUser(userSelectBox.SelectedIntKey.Value);
                    Close();
                }
            })
            { Style = "MaterialDesignRaisedDarkButton", Text = Language.Translate("send") };
            okBtn.BackgroundColor = PrilatixColors.AccentColor;
            okBtn.TextColor = Colors.White;
            Button cancelBtn = new Button((s, e) =>
            {
                Close();
            })
            { Style = "MaterialDesignRaisedDarkButton", Text = Language.Translate("prilatix_default_cancel_lbl") };
            cancelBtn.BackgroundColor = PrilatixColors.ButtonBackground1;
            cancelBtn.TextColor = PrilatixColors.DefaultForeground;


            // Caps the select box at the same 35 px height as the label row.
            userSelectBox.SetMaxHeight(35);
            layout.BeginVertical(new Padding(10), new Size(5, 5));
            layout.BeginHorizontal();
            layout.Add(userLabel, false, true);
            layout.Add(userSelectBox, false, false);
            layout.EndHorizontal();
            layout.EndVertical();

            layout.BeginVertical(new Padding(10), new Size(5, 5));
            layout.BeginHorizontal();
            // The flexible space takes the spare width, pushing the OK and Cancel buttons to the
            // right.
            layout.AddSpace(true, false);

            layout.Add(okBtn, false, false);
            layout.Add(cancelBtn, false, false);

            layout.EndHorizontal();
            layout.EndVertical();



            // main panel
            gridPanel = new GridPanel();
            var panel = new Panel() { BackgroundColor = PrilatixColors.DefaultBackground, Style = "DropDownPanel" };
            panel.Margin(2, 1, 2, 2);
            layout.Margin(2, 1, 2, 2);
            // Panel1 holds the styled background and Panel2 the layout, both with the same 2,1,2,2
            // margins as in the notification dialog.
            gridPanel.Panel1 = panel;
            gridPanel.Panel2 = layout;

            Content = gridPanel;
        }
    }
}
