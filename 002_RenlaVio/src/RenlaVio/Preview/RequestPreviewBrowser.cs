/*
 * Steps through a list of requests one at a time. The selected request is shown in a
 * RequestPreviewPanel under a title row with previous and next arrows, and a toolbar for open,
 * save and discard. InitAsync resets the selection to index 0. SetReqByIndex turns SelectedIndex
 * into SelectedRequest, the title and the visibility of the controls, and InitReq sets the save
 * and discard buttons and fills the inner panel. Save and discard change the selected request in
 * place and call InitReq again, leaving the index as it was.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Preview
{
    public class RequestPreviewBrowser : DynamicLayout
    {
        /// <summary>
        /// Kept as the list passed in. A null or empty list shows the no-request title with the
        /// toolbar, panel and arrows hidden.
        /// </summary>
        public List<Request> Requests { get; private set; }

        public const int ToolBarTopSpacing = 10;

        /// <summary>
        /// Null when the list is null or empty, or the index falls outside it.
        /// </summary>
        private Request SelectedRequest { get; set; }

        private int SelectedIndex { get; set; }

        private Label regTitle;

        private Button prevButton;

        private Button nextButton;

        private StackLayout toolbar;

        private Button saveBtn;

        private Button cancelBtn;

        private Button openBtn;

        private RequestPreviewPanel requestPreviewPanel;

        /// <summary>
        /// Used only to open the selected request in a modal detail panel.
        /// </summary>
        private NavigationService navigationService = new NavigationService();

        public RequestPreviewBrowser()
        {
            InitControls();
        }

        /// <summary>
        /// Every call starts again at the first request.
        /// </summary>
        public async Task InitAsync(List<Request> reqs, CancellationToken cancelToken)
        {
            Requests = reqs;

            SelectedRequest = null;

            SelectedIndex = 0;

            await SetReqByIndex(cancelToken);
        }

        private async Task SetReqByIndex(CancellationToken cancelToken)
        {
            // ElementAtOrDefault returns null for an empty list or an out-of-range index, and ?.
            // gives null for a null list, so neither case throws.
            SelectedRequest = Requests?.ElementAtOrDefault(SelectedIndex);

            if (SelectedRequest != null)
            {
                requestPreviewPanel.Visible = true;
                toolbar.Visible = true;
                regTitle.Text = SelectedRequest.Header + ": " + SelectedRequest.req_title;
                await InitReq(cancelToken);
            }
            else
            {
                regTitle.Text = Language.Translate("case_no_assigned_request_lbl");
                toolbar.Visible = false;
                requestPreviewPanel.Visible = false;
            }

            // With 3 requests, index 0 shows only next, 1 shows both arrows and 2 shows only
            // previous. A single request is index 0 with Count 1, so neither arrow shows.
            if(SelectedRequest == null)
            {
                prevButton.Visible = false;
                nextButton.Visible = false;
            } else if(SelectedIndex == 0)
            {
                prevButton.Visible = false;
                nextButton.Visible = Requests.Count > 1;
            }
            else if(SelectedIndex == (Requests.Count - 1))
            {
                prevButton.Visible = true;
                nextButton.Visible = false;
            }
            else
            {
                prevButton.Visible = true;
                nextButton.Visible = true;
            }
        }

        /// <summary>
        /// Callers reach this only with a selected request. SetReqByIndex calls it from its
        /// non-null branch, and the handlers return early when SelectedRequest is null.
        /// </summary>
        private async Task InitReq(CancellationToken cancelToken)
        {
            saveBtn.Visible = SelectedRequest != null && SelectedRequest.mobile_sync == Prilatix.Enums.ObjectStatus.Edited || SelectedRequest.mobile_sync == Prilatix.Enums.ObjectStatus.New;
            cancelBtn.Visible = SelectedRequest != null && SelectedRequest.mobile_sync == Prilatix.Enums.ObjectStatus.Edited;

            await requestPreviewPanel.InitAsync(SelectedRequest, cancelToken);
        }

        /// <summary>
        /// The inner panel's change event is attached on load and detached in OnUnLoad, so
        /// reloading does not double it.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            requestPreviewPanel.OnChange += RequestPreviewPanel_OnChange;

            base.OnLoad(e);
        }

        protected override void OnUnLoad(EventArgs e)
        {
            requestPreviewPanel.OnChange -= RequestPreviewPanel_OnChange;

            base.OnUnLoad(e);
        }

        private async void PrevClicked(object sender, EventArgs args)
        {
            if(SelectedIndex > 0)
            {
                SelectedIndex--;
                await SetReqByIndex(new CancellationTokenSource().Token);
            }
        }

        private async void NextClicked(object sender, EventArgs args)
        {
            // Requests?.Count - 1 is a nullable int. For a null list the comparison is false, so
            // the index does not move.
            if (SelectedIndex < (Requests?.Count - 1))
            {
                SelectedIndex++;
                await SetReqByIndex(new CancellationTokenSource().Token);
            }
        }

        private async void SaveClicked(object sender, EventArgs args)
        {
            if (SelectedRequest == null)
            {
                return;
            }

            ApiPortal.ApiResponse<int> requestResponse = null;

            // The selection is captured in a local, so the background save, the post and the later
            // copy all use the same instance.
            Request request = SelectedRequest;

            await Task.Run(() =>
            {
                request.Save();

                // A New request posts to the collection endpoint and any other request to its own
                // id. Both return an id in Data.
                if (request.mobile_sync == Prilatix.Enums.ObjectStatus.New)
                {
                    requestResponse = ApiPortal.PostObject<int>("api/request", request, null, null);
                }
                else
                {
                    requestResponse = ApiPortal.PostObject<int>("api/request/" + request.id.ToString(), request, null, null);
                }
            });

            string err = requestResponse.Msg.GetErr();
            string str = requestResponse.Msg.GetMsg();

            // On an error the message is shown and the request keeps its local save. The buttons
            // are not refreshed.
            if (!string.IsNullOrEmpty(err))
            {
                MessageBox.Show(err, MessageBoxType.Error);
            }
            else
            {
                // The server copy is fetched by the id the post returned, stored locally, then
                // copied into the request that was saved. The instance held in Requests is
                // updated in place, not replaced.
                Request obj = ApiPortal.Get<Request>("api/request/mdevice/" + requestResponse.Data.ToString(), "", "", null, true, null);

                PrilatixRepository.SaveItem<Request>(obj, false, true);

                BulkSaveDialog<Request, int>.CopyValues<Request>(request, obj);

                await InitReq(new CancellationTokenSource().Token);
            }
        }

        private async void CancelClicked(object sender, EventArgs args)
        {
            if(SelectedRequest == null)
            {
                return;
            }

            // The repository's stored copy is read by id and copied into the selected instance,
            // which discards its unsaved edits.
            Request originalRequest = PrilatixRepository.GetItem<Request>(SelectedRequest.id);

            BulkSaveDialog<Request, int>.CopyValues<Request>(SelectedRequest, originalRequest);

            await InitReq(new CancellationTokenSource().Token);
        }

        private async void OpenClicked(object sender, EventArgs args)
        {
            // The selected request's id is handed to a RequestDetailPanel, opened as a modal
            // through NavigationService.
            await navigationService.NavigateToObjectModal<Request>(new RequestDetailPanel(SelectedRequest.id, "", "", 0, 0));
        }

        /// <summary>
        /// Only the save and discard buttons and the inner panel are refreshed; the title and
        /// arrows stay as they were.
        /// </summary>
        private async void RequestPreviewPanel_OnChange(object sender, EventArgs e)
        {
            if (SelectedRequest == null)
            {
                return;
            }

            await InitReq(new CancellationTokenSource().Token);
        }

        /// <summary>
        /// Lays out three vertical sections: the title row with its arrows, the toolbar, and the
        /// preview panel. Only the last section is scaled in both directions, so it takes the
        /// remaining space.
        /// </summary>
        private void InitControls()
        {
            // The horizontal gap is 5 and the vertical gap between sections is ToolBarTopSpacing.
            Spacing = new Size(5, ToolBarTopSpacing);

            regTitle = new Label
            {
                Font = FormHelper.VerdanaFont11Bold,
                TextColor = PrilatixColors.Text1,
                TextAlignment = TextAlignment.Center
            };

            prevButton = new Button(PrevClicked)
            {
                Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.arrow-circle-left.png"),
                ImagePosition = ButtonImagePosition.Overlay,
            };

            nextButton = new Button(NextClicked)
            {
                Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.arrow-circle-right.png"),
                ImagePosition = ButtonImagePosition.Overlay
            };

            saveBtn = new Button(SaveClicked)
            {
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
                Text = Language.Translate("save"),
                Height = 30,
                Width = 100,
                Tag = 5,
                Style = "rounded"
            };

            openBtn = new Button(OpenClicked)
            {
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
                Text = Language.Translate("prilatix_default_open"),
                Height = 30,
                Width = 100,
                Tag = 5,
                Style = "rounded"
            };

            cancelBtn = new Button(CancelClicked)
            {
                BackgroundColor = ColorHelper.CellGray,
                TextColor = Colors.White,
                Text = Language.Translate("prilatix_discard_lbl"),
                Height = 30,
                Width = 100,
                Tag = 5,
                Style = "rounded"
            };

            toolbar = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Items = { openBtn, saveBtn, cancelBtn },
                Spacing = ToolBarTopSpacing,
                HorizontalContentAlignment = HorizontalAlignment.Right
            };

            requestPreviewPanel = new RequestPreviewPanel();

            BeginVertical();

            BeginHorizontal();

            Add(prevButton);
            // The title is scaled, so it takes the width left between the two arrow buttons.
            Add(regTitle, true, true);
            Add(nextButton);

            EndHorizontal();

            EndVertical();

            BeginVertical();

            BeginHorizontal();

            Add(toolbar, true);

            EndHorizontal();

            EndVertical();

            BeginVertical(new Padding(), new Size(), true, true);

            BeginHorizontal();

            Add(requestPreviewPanel, true, true);

            EndHorizontal();

            EndVertical();
        }
    }
}
