/*
 * A side tab page that lists requests with discussions behind a search box and, for the chosen
 * request, shows its CIs and a preview of its discussion. Its controls are tied by data bindings
 * to a VeltanorDiscussionViewModel, which owns the request list, the CI list, the search text and
 * the selected request. When the view model's selection reaches SelectedRequest, OnPropertyChanged
 * refreshes the selected-request group on the UI thread. Mouse handlers and view-model handlers
 * are attached in OnLoad and detached in OnUnLoad, and double-clicks open the full request or CI
 * through the navigation service.
 */
using Prilatix;

using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Listing;
using Eto.Forms;
using System;
using System.ComponentModel;
using System.Linq;
using RenlaVio.Preview;
using RenlaVio.Cells.Grid.Views;

namespace RenlaVio.v2.Views.Listing
{
    public class VeltanorDiscussionSidePage : TabPage, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private Prilatix.Request _selectedRequest;
        /// <summary>
        /// The setter raises the notification on every assignment, even when the value is
        /// unchanged, so each set refreshes the selected-request group again.
        /// </summary>
        public Prilatix.Request SelectedRequest
        {
            get => _selectedRequest;
            set
            {
                _selectedRequest = value;
                OnPropertyChanged(nameof(SelectedRequest));
            }
        }

        #region Controls & Layout 
        private const int defaultBtnHeight = 30;
        private ListBox ciList;
        private ICmdbService cmdbService;
        private DisucssionPreviewRow disucssionPreviewRow;
        private DynamicLayout dynamicLayout;
        private Services.INavigationService navigationService;
        private Eto.Drawing.Padding PagePadding;
        private ListBox requestList;
        private GroupBox selectedRequestGroup;
        private ImageView closeIcon;
        private ImageView infoIcon;
        private Controls.SearchBox searchBar;

        private VeltanorDiscussionViewModel ViewModel { get; set; }
        #endregion
        /// <summary>
        /// InitLayout creates its bindings before DataContext exists, and they take their values
        /// once the view model is assigned on the last line.
        /// </summary>
        public VeltanorDiscussionSidePage()
        {
            this.PagePadding = new Eto.Drawing.Padding(5, 5, 5, 10);
            InitLayout();

            this.navigationService = new Services.NavigationService();
            this.cmdbService = new CmdbService();
            DataContext = ViewModel = new VeltanorDiscussionViewModel();
        }

        /// <summary>
        /// Subscriptions made here are undone one for one in OnUnLoad, so a load and unload pair
        /// leaves no duplicate handlers.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ViewModel.RegisterHandlers();

            requestList.MouseDoubleClick += RequestList_MouseDoubleClick;
            requestList.MouseUp += RequestList_MouseUp;
            ciList.MouseDoubleClick += CiList_MouseDoubleClick;
            closeIcon.MouseUp += CloseIcon_MouseUp;
        }

        /// <summary>
        /// A right-click on a request row opens a popup at the mouse position. The mark-as-read
        /// action is offered only when the row has unanswered chats, so with chat_unanswered_count
        /// 0 the popup shows just the title.
        /// </summary>
        private void RequestList_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Buttons == MouseButtons.Alternate)
            {
                var val = requestList.SelectedValue;
                if (val is VeltanorReqDiscussion req)
                {
                    var cellPopup = new Cells.Grid.Views.CellPopup();
                    if (req.chat_unanswered_count > 0)
                    {
                        cellPopup.MarkDiscusssionVisible = true;
                        cellPopup.MarkDiscussionAction = () =>
                         {
                             // The list row is a VeltanorReqDiscussion, so the full Request is
                             // fetched by id when the action runs.
                             var r = PrilatixRepository.GetItem<Prilatix.Request>(req.id);
                             DiscussionManager.MarkDiscussionAsRead(r);
                         };
                    }
                    cellPopup.SetPlacementMouse();
                    cellPopup.Show(requestList.Width,req.req_title);
                }

            }
        }

        /// <summary>
        /// Clearing SelectedRequest hides the selected-request group through OnPropertyChanged, and
        /// clearing the list selection drops the highlighted row as well.
        /// </summary>
        private void CloseIcon_MouseUp(object sender, MouseEventArgs e)
        {
            SelectedRequest = null;
            requestList.SelectedValue = null;
        }

        /// <summary>
        /// Subscribers are notified first. For SelectedRequest the group's visibility, title and
        /// preview are then updated inside Application.Instance.InvokeAsync, because they are UI
        /// controls.
        /// </summary>
        protected virtual async void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (propertyName == nameof(SelectedRequest))
            {
                await Application.Instance.InvokeAsync(async () =>
                {
                    selectedRequestGroup.Visible = SelectedRequest != null;

                    // The title joins header and request title, so a header "R12" and title
                    // "Printer" give "R12: Printer".
                    selectedRequestGroup.Text = SelectedRequest != null? SelectedRequest.Header + ": " + SelectedRequest.req_title: "";

                    if (SelectedRequest != null)
                    {
                        // Any discussion whose type is not "I" is taken for the preview. When none
                        // exists, FirstOrDefault yields null, and that null is passed to
                        // InitAsync.
                        var disc = DiscussionManager.Get(SelectedRequest.id).FirstOrDefault(x => x.type != "I");
                        disucssionPreviewRow.Visible = true;

                        await disucssionPreviewRow.InitAsync(SelectedRequest, disc, default(System.Threading.CancellationToken));
                    }
                    else
                    {
                        disucssionPreviewRow.Visible = false;
                    }
                });
            }
        }

        /// <summary>
        /// Mirrors OnLoad, removing the view-model handlers and each mouse handler before the base
        /// unload runs.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            ViewModel.RemoveHandlers();
            requestList.MouseDoubleClick -= RequestList_MouseDoubleClick;
            requestList.MouseUp -= RequestList_MouseUp;
            ciList.MouseDoubleClick -= CiList_MouseDoubleClick;
            closeIcon.MouseUp -= CloseIcon_MouseUp;

            base.OnUnLoad(e);
        }

        /// <summary>
        /// The CI row carries only an id. The CI is looked up in the repository, reloaded from the
        /// local database and then opened. An id with no repository match does nothing.
        /// </summary>
        private async void CiList_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (ciList.SelectedValue is VeltanorDiscussionPanel.DiscussionCiEventArg ciArg)
            {
                var sCi = PrilatixRepository.GetItem<CmdbCi>(ciArg.CiId);
                if (sCi != null)
                {
                    sCi = await cmdbService.ReloadFromLocalDB(sCi);
                    await navigationService.OpenObject(sCi, true);
                }
            }
        }

        /// <summary>
        /// Builds the layout top to bottom: the search bar, then the request group with its info
        /// icon and list, then the selected-request group with a close icon, the CI list and the
        /// discussion preview.
        /// </summary>
        private void InitLayout()
        {
            // Binds the page's SelectedRequest to the view model's, so a selection made in the
            // view model reaches the setter and triggers the refresh.
            this.BindDataContext(c => c.SelectedRequest, (VeltanorDiscussionViewModel vm) => vm.SelectedRequest);

            this.Padding = PagePadding;

            dynamicLayout = new (){Spacing = new Eto.Drawing.Size(0, 10)};

            disucssionPreviewRow = new()
            {
                PopupLocation = DisucssionPreviewRow.ShowPopupLocation.Right,
                Height = 250,
                Visible = false
            };

            searchBar = new Controls.SearchBox();
            searchBar.TextBox.BindDataContext(c => c.Text, (VeltanorDiscussionViewModel vm) => vm.SearchText);
            dynamicLayout.BeginVertical(null, null, true, false);
            dynamicLayout.Add(searchBar, true, false);
            dynamicLayout.EndVertical();

            infoIcon = new ()
            {
                Image = ResourcesManager.GetImage("ico-line-text-info"),
                ToolTip = "Zoznam nových príspevkov od zákazníkov.\nV zozname sa nezobrazujú nové príspevky od ostatných riešiteľov.",
                Size = new Eto.Drawing.Size(28,28)
            };

            requestList = new ListBox(){Style = "DropDownPanel" };

            requestList.BindDataContext(c => c.DataStore, (VeltanorDiscussionViewModel m) => m.Requests);
            // The list selection is tracked by key through the view model's SelectedRequestKey,
            // not by the row object.
            requestList.BindDataContext(c => c.SelectedKey, (VeltanorDiscussionViewModel vm) => vm.SelectedRequestKey);
            DynamicGroup groupRequest = dynamicLayout.BeginGroup(Prilatix.Language.Translate("cdesk_request_lbl"), new Eto.Drawing.Padding(0, 0, 0, 10), null, true, true);
            dynamicLayout.BeginVertical(null, null, true, true);
            dynamicLayout.BeginHorizontal();
            dynamicLayout.AddSpace(true, false);
            dynamicLayout.Add(this.infoIcon, false, false);
            dynamicLayout.EndHorizontal();
            dynamicLayout.Add(requestList, true, true);
            dynamicLayout.EndVertical();
            dynamicLayout.EndGroup();

            ciList = new ListBox(){Style = "veltanorDiscussionCiList" };

            ciList.BindDataContext(c => c.DataStore, (VeltanorDiscussionViewModel m) => m.Cis);
            closeIcon = new ImageView{ Image = ResourcesManager.GetImage("ico-button-close"),Size = new Eto.Drawing.Size(16,16),Cursor = Cursors.Pointer};
            // The group title starts empty; OnPropertyChanged later sets it from the selected
            // request.
            DynamicGroup groupSelected = dynamicLayout.BeginGroup("", new Eto.Drawing.Padding(0, 0, 0, 10));
            dynamicLayout.BeginVertical(null, new Eto.Drawing.Size(10,0));
            dynamicLayout.BeginHorizontal();
            dynamicLayout.AddSpace(true, false);
            dynamicLayout.Add(this.closeIcon, false, false);
            dynamicLayout.EndHorizontal();
            dynamicLayout.Add(ciList, true, false);
            dynamicLayout.Add(disucssionPreviewRow, true, false);
            dynamicLayout.EndVertical();
            dynamicLayout.EndGroup();

            // Create builds the actual controls, so the groups' GroupBox instances are read only
            // after this call.
            dynamicLayout.Create();

            groupRequest.GroupBox.Style = "FilterTabPage";
            // The box is kept in a field so that OnPropertyChanged can switch its visibility and
            // title.
            selectedRequestGroup = groupSelected.GroupBox;
            selectedRequestGroup.Style = "FilterTabPage";
            this.Content = dynamicLayout;
        }

        /// <summary>
        /// A double-click on a request row opens the full request, looked up by the row's id.
        /// Nothing happens if the repository has no match.
        /// </summary>
        private void RequestList_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (requestList.SelectedValue is VeltanorReqDiscussion req)
            {
                var request = PrilatixRepository.GetItem<Prilatix.Request>(req.id);
                if (request != null)
                {
                    navigationService.OpenObject(request, true);
                }
            }
        }
    }
}
