/*
 * Shows one Approval in a detail view with a general form tab and an approval-step section.
 * InitTabs binds the step section's Approval, the form manager, the loading flag, the title and
 * the subtitle to an ApprovalDetailViewModel. Handlers attached in OnLoad and removed in OnUnLoad
 * route each ProcessStep event from the step section to the view model. The view stays disabled
 * until the view model answers, and any returned message appears in the notification box. A change
 * of SecondaryTabAvailable re-adds the step tab and recomputes whether the secondary tab control
 * is visible.
 */
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.ViewModels.Detail;
using Eto.Forms;
using Eto.Drawing;
using System;
using System.Runtime.CompilerServices;
using Prilatix;
using static Prilatix.DbSetting;
using RenlaVio.v2.ViewModels;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Views.Detail
{
    public class ApprovalDetailView : DetailView
    {
        private ApprovalStepSection approvalStepTab;

        private FormSection primaryTab;

        protected override bool CanHandleFileCopy => false;

        public override Id ColumnsConfigId => Id.ApprovalSelectedCols;

        public override string IconRef => "menu_approvement1";

        public new Approval Object { get => base.Object as Approval; set => base.Object = value; }

        public override string WebRef => $"?env_hsm=1/#!/prilatix/approval/{Object.Key}?direct_link=true";

        public ApprovalDetailView(bool _showListingNavigation = false) : base(_showListingNavigation)
        {
            // Data bindings
            var vm = new ApprovalDetailViewModel(_showListingNavigation);
            this.DataContext = vm;
        }

        protected override void DisposeTabs()
        {
            primaryTab.Dispose();
            // Both tabs are created in InitTabs, which must run before this.
            approvalStepTab.Dispose();
        }

        protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object != null)
            {
                navigationService.OpenObject(CopyObject(Object), true);
            }
        }

        protected override void InitTabs()
        {
            primaryTab = new FormSection()
            {
                Text = Language.Translate("req_request_general"),
                Image = ResourcesManager.GetImage("ico-star"),
            };
            approvalStepTab = new ApprovalStepSection()
            {
                Text = Language.Translate("steps_of_approval"),
                Image = ResourcesManager.GetImage("s16.menu_approvement1"),
            };

            // The step section follows the view model's Object, so it switches approvals whenever
            // the view model does.
            approvalStepTab.BindDataContext(c => c.Approval, (ApprovalDetailViewModel m) => m.Object);
            primaryTabControl.Pages.Add(primaryTab);
            primaryTabControl.Pages.Add(approvalStepTab);
            // Both pages are added, but the general tab is shown first.
            primaryTabControl.SelectedPage = primaryTab;

            primaryTab.BindDataContext(c => c.Manager, (ApprovalDetailViewModel m) => m.PrimaryTabManager);
            primaryTab.BindDataContext(c => c.IsLoading, (ApprovalDetailViewModel m) => m.IsLoading);
            title.BindDataContext(c => c.Text, (ApprovalDetailViewModel m) => m.Title);
            subTitle.BindDataContext(c => c.Text, (ApprovalDetailViewModel m) => m.SubTitle);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // These handlers are removed in OnUnLoad, so repeated load and unload cycles do not
            // stack duplicate handlers.
            approvalStepTab.VisibleChanged += TabVisibleChanged;
            approvalStepTab.ProcessStep += ApprovalStepTab_ProcessStep;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Only SecondaryTabAvailable triggers this; all other property changes go to the base
            // class alone.
            if (propertyName == nameof(SecondaryTabAvailable))
            {
                AddTab(approvalStepTab, true, false);
                // Visible only when the flag is set and at least one page exists; for example,
                // available but with zero pages it stays hidden.
                secondaryTabControl.Visible = SecondaryTabAvailable && secondaryTabControl.Pages.Count > 0;
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            approvalStepTab.VisibleChanged -= TabVisibleChanged;
            approvalStepTab.ProcessStep -= ApprovalStepTab_ProcessStep;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// The string from the step section is passed unchanged to the view model's ProcessStep.
        /// </summary>
        private async void ApprovalStepTab_ProcessStep(object sender, string e)
        {
            if (DataContext is ApprovalDetailViewModel vm)
            {
                // The whole view is disabled for the duration of the await, which blocks further
                // input until the result arrives.
                Enabled = false;
                // Captured before the await so the code can tell afterwards whether another object
                // was opened meanwhile.
                var _key = Object?.Key;
                var result = await vm.ProcessStep(e);
                Enabled = true;

                // Failure with a message uses error colours and success with a message uses
                // success colours; an empty message shows nothing in either case.
                if (!result.success)
                {
                    if (!string.IsNullOrEmpty(result.message))
                    {
                        // Shown only if the same object is still displayed; if key 5 was processed
                        // but key 7 is now open, the message is dropped.
                        if (_key == Object?.Key)
                            await notificationBox.ShowMessage(result.message, PrilatixColors.NotificationBoxError, Colors.White);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(result.message))
                    {
                        if (_key == Object?.Key)
                            await notificationBox.ShowMessage(result.message, PrilatixColors.NotificationBoxSuccess, Colors.White);
                    }
                }
            }
        }

        protected override void BindQuickFields(ObjectBaseManager value)
        {
            // No quick-field bindings are created here, which is why UnbindQuickFields has nothing
            // to undo.
            subTitle.Enabled = false;
        }

        protected override void UnbindQuickFields()
        {
        }
    }
}
