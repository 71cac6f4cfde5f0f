/*
 * Previews a CMDB item in a tabbed panel: one tab shows its properties and the other shows the
 * requests linked to it, with close, open, save and discard buttons below. InitAsync sets the
 * title, loads the linked requests on a background thread, shows or hides save and discard based
 * on the item's sync status, and then initializes only the tab that is currently selected.
 * Changing tabs initializes the newly selected page. Saving stores the item locally, posts it to
 * the API and, on success, replaces its values with the server's copy. Discarding restores the
 * stored copy. Both save and discard re-run InitAsync and then raise ObjectSaved.
 */
using Eto.Forms;
using RenlaVio.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Threading;
using Prilatix;
using static Prilatix.Enums;

namespace RenlaVio.Preview
{
    public class CmdbPreview : PreviewPanel<CmdbCi>
    {
        public const int RootLayoutSpacing = 5;
        public const int RoundedBtnRadius = 5;
        public const int ToolBarBottomSpacing = 5;
        private RoundedImageButton cancelBtn;
        private StackLayoutItem cancelBtnItem;
        private RoundedImageButton closeBtn;
        private StackLayoutItem closeBtnItem;
        private CmdbPreviewPanel cmdbPreviewPanel;
        private RoundedImageButton openBtn;
        private StackLayoutItem openBtnItem;
        private RequestPreviewBrowser requestPreviewBrowser;
        private List<Request> requests;
        private RoundedImageButton saveBtn;
        private StackLayoutItem saveBtnItem;
        private TabControl tabControl;
        private StackLayout toolbarBottomLayout;
        /// <summary>
        /// Serializer settings for both API posts; nulls are included, so fields that were cleared
        /// are still sent rather than dropped.
        /// </summary>
        private Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings
        {
            Converters =
                {
                    new ApiPortal.PostDateTimeConvertor(),
                },
            NullValueHandling = Newtonsoft.Json.NullValueHandling.Include,
        };

        /// <summary>
        /// Raised after a successful save and after a discard, each time once InitAsync has
        /// refreshed the panel.
        /// </summary>
        public override event EventHandler<CmdbCi> ObjectSaved;

        public override async Task InitAsync(CmdbCi obj, CancellationToken cancelToken)
        {
            try
            {
                // Later steps check the linked token so that an init superseded by a newer one
                // stops before touching buttons or tabs.
                var linkedCts = await HandleToken(cancelToken);

                Object = obj;
                titleLbl1.Text = obj.id.ToString() + ": ";
                titleLbl2.Text = obj.name;

                await Task.Run(() =>
                {
                    try
                    {
                        // The ids of the item's request relations are joined into the IN list;
                        // request_id 4 and 9 give "IN (4,9)". Any exception from the query leaves
                        // an empty list, so the requests tab still initializes.
                        requests = PrilatixRepository.Query<Request>("SELECT * FROM Request WHERE id IN (" + String.Join(",", obj.RequestRelations.Select(arg => arg.request_id)) + ")");
                    }
                    catch
                    {
                        requests = new List<Request>();
                    }
                });

                // Checked after the background query, because cancellation may have been requested
                // while it ran.
                linkedCts.Token.ThrowIfCancellationRequested();

                // Save appears for New and Edited items. Discard appears only for Edited items,
                // since CancelClicked reloads a stored copy by id.
                saveBtn.Visible = obj.mobile_sync == ObjectStatus.Edited || obj.mobile_sync == ObjectStatus.New;
                cancelBtn.Visible = obj.mobile_sync == ObjectStatus.Edited;

                // Each item's Expand flag follows the visibility of its button.
                saveBtnItem.Expand = saveBtn.Visible;
                cancelBtnItem.Expand = cancelBtn.Visible;

                // Only the visible tab is loaded here; the other tab is loaded by the tab-change
                // handler when the user selects it.
                await InitSelectedPage(linkedCts.Token);
            }
            catch (OperationCanceledException)
            { /* ignored */ }
        }

        protected override void InitControls()
        {
            this.Spacing = RootLayoutSpacing;
            closeBtn = new RoundedImageButton(RoundedBtnRadius)
            {
                BackgroundColor = PrilatixColors.ToolbarButtonBackground,
                TextColor = PrilatixColors.Text1,
                Image = ResourcesManager.GetImage("button-ico-close"),
                Text = Language.Translate("cdesk_default_close"),
            };
            
            openBtn = new RoundedImageButton(RoundedBtnRadius)
            {
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Eto.Drawing.Colors.White,
                Text = Language.Translate("cdesk_default_open"),
            };

            saveBtn = new RoundedImageButton(RoundedBtnRadius)
            {
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Eto.Drawing.Colors.White,
                Text = Language.Translate("save"),
            };

            cancelBtn = new RoundedImageButton(RoundedBtnRadius)
            {
                BackgroundColor = PrilatixColors.ToolbarButtonBackground,
                TextColor = PrilatixColors.Text1,
                Image = ResourcesManager.GetImage("button-ico-close"),
                Text = Language.Translate("cdesk_discard_lbl"),
            };

            closeBtnItem = new StackLayoutItem { Control = closeBtn, Expand = true };
            openBtnItem = new StackLayoutItem { Control = openBtn, Expand = true };
            saveBtnItem = new StackLayoutItem { Control = saveBtn, Expand = true };
            cancelBtnItem = new StackLayoutItem { Control = cancelBtn, Expand = true };

            // The four buttons sit side by side in a 30-pixel row and stretch to fill the toolbar.
            toolbarBottom.Content = this.toolbarBottomLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Height = 30,
                Items =
                {
                    closeBtnItem,
                    openBtnItem,
                    saveBtnItem,
                    cancelBtn,
                },
                Spacing = ToolBarBottomSpacing,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };

            this.tabControl = new TabControl() { Style = "preview" };

            requestPreviewBrowser = new RequestPreviewBrowser();
            cmdbPreviewPanel = new CmdbPreviewPanel();

            // Page order matters: InitSelectedPage treats index 0 as the properties panel and
            // index 1 as the requests browser.
            this.tabControl.Pages.Add(new TabPage { Content = cmdbPreviewPanel, Text = Language.Translate("cdesk_default_properties"), Style = "preview" });
            this.tabControl.Pages.Add(new TabPage { Content = requestPreviewBrowser, Text = Language.Translate("cdesk_request_lbl"), Style = "preview" });

            this.previewContent.Content = tabControl;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            this.tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;
            closeBtn.Clicked += CloseBtnClicked;
            saveBtn.Clicked += SaveClicked;
            openBtn.Clicked += OpenClicked;
            cancelBtn.Clicked += CancelClicked;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            this.tabControl.SelectedIndexChanged -= TabControl_SelectedIndexChanged;
            closeBtn.Clicked -= CloseBtnClicked;
            saveBtn.Clicked -= SaveClicked;
            openBtn.Clicked -= OpenClicked;
            cancelBtn.Clicked -= CancelClicked;

            base.OnUnLoad(e);
        }

        private async void CancelClicked(object sender, EventArgs e)
        {
            // Values from the stored copy are written onto the current Object rather than
            // replacing it, so other holders of the same instance see the reverted state.
            var originalObject = PrilatixRepository.GetItem<CmdbCi>(Object.id);
            BulkSaveDialog<CmdbCi, CmdbCi>.CopyValues<CmdbCi>(Object, originalObject);

            // A fresh, never-cancelled token lets this refresh run to completion.
            await InitAsync(Object, new CancellationTokenSource().Token);
            ObjectSaved?.Invoke(this, Object);
        }

        private void CloseBtnClicked(object sender, EventArgs e)
        {
            Close();
        }

        private async Task InitSelectedPage(CancellationToken cancelToken)
        {
            // Any other index, such as -1 when no tab is selected, initializes nothing.
            switch(tabControl.SelectedIndex)
            {
                case 0:
                    await cmdbPreviewPanel.InitAsync(Object, cancelToken);
                    break;
                case 1:
                    await requestPreviewBrowser.InitAsync(requests, cancelToken);
                    break;
            }
        }

        private void OpenClicked(object sender, EventArgs e)
        {
            ExpandContent();
        }

        private async void SaveClicked(object sender, EventArgs e)
        {
            // Taken before any work starts and passed to CmdbCi.PostSave once the server accepts
            // the item.
            var operationStarted = DateTime.UtcNow;
            StartProgress();
            ApiPortal.ApiResponse<CmdbCi> result = null;

            await Task.Run(() =>
            {
                // The local save runs first, so the item stays stored locally even if the post
                // reports an error.
                Object.Save();

                // New items are posted to the category path without an id. Existing items first
                // get their custom properties copied and are then posted to the path ending in
                // their id; id 42 gives "api/cmdb/ci" + category code + "/42".
                if (Object.mobile_sync == ObjectStatus.New)
                {
                    result = ApiPortal.PostObject<CmdbCi>("api/cmdb/ci" + Object.CmdbCategory.GetApiCode(), Object, settings);
                }
                else
                {
                    BulkSaveDialog<CmdbCi, CmdbCi>.CopyCustomProperties(Object, "api/cmdb/mdevice/ci/");
                    result = ApiPortal.PostObject<CmdbCi>("api/cmdb/ci" + Object.CmdbCategory.GetApiCode() + "/" + Object.id.ToString(), Object, settings);
                }
            });

            StopProgress();

            var err = result.Msg.GetErr();
            var msg = result.Msg.GetMsg();
            // On an error message the user is only informed: the local copy is not refreshed and
            // ObjectSaved is not raised.
            if (!string.IsNullOrEmpty(err))
            {
                MessageBox.Show(err, MessageBoxType.Error);
            }
            else
            {
                CmdbCi.PostSave(operationStarted);
                // ci vom Server holen - muss isnert sein.
                var apiItem = ApiPortal.Get<CmdbCi>("api/cmdb/mdevice/ci/" + result.Data.id.ToString());
                // The server values are copied onto the existing Object, so its identity is kept
                // while its content matches the server.
                BulkSaveDialog<CmdbCi, CmdbCi>.CopyValues<CmdbCi>(Object, apiItem);
                PrilatixRepository.SaveItem(apiItem, false);

                await InitAsync(this.Object, new CancellationTokenSource().Token);
                ObjectSaved?.Invoke(this, Object);
            }
        }

        private async void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Every tab switch uses its own uncancelled token, so a page load started here is not
            // stopped by later switches.
            await InitSelectedPage(new CancellationTokenSource().Token);
        }
    }
}
