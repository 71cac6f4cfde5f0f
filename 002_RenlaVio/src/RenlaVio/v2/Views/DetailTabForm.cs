/*
 * Shows several objects of one type as tabs in a single window that shares one detail view:
 * switching tabs hands the selected page's object to that view instead of building a new one. The
 * constructor builds a tab strip above a PixelLayout, which stacks the detail view, a translucent
 * overlay and the attachment browser, while the form waits above the visible screen. Init<T0> must
 * run before OpenPage, because it creates the detail view that OpenPage and tab switching use.
 * Closing only hides the window and empties its tabs, so a later OpenPage shows the same window
 * again. While loaded, the form listens to NotificationManager and updates or removes tabs when
 * objects are saved or deleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.Detail;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views
{
    /// <summary>
    /// Non-generic type that adds nothing to DetailForm, so code can refer to a tab form without
    /// naming its object type.
    /// </summary>
    public class DetailTabForm : DetailForm
    {
        public DetailTabForm()
        {
            
        }
    }

    public class DetailTabForm<T> : DetailTabForm where T : IDatabaseObject, IOfflineObject, IListItem
    {
        private const int ChangeDelay = 200;

        private DynamicLayout rootLayout;
        private TabControl tabControl;

        public Collection<TabPage> Pages => tabControl.Pages;

        public TabControl TabControl => tabControl;

        public DetailTabForm()
        {
            Icon = new Icon(1f, ResourcesManager.GetBitmapFromResource("logo-square.png"));
            Style = "prilatix";
            BackgroundColor = PrilatixColors.DefaultBackground;
            ShowActivated = true;
            ShowInTaskbar = true;
            // The window starts twice the screen height above the top edge, out of sight, until
            // Init<T0> moves it with SetLocation.
            Location = new Point(0, (int)(Screen.Bounds.Height * -2));
            InitLayout();
        }

        public void Init<T0>() where T0 : IDatabaseObject, IOfflineObject, IListItem, new()
        {
            SetLocation();

            // A new, empty object is used only so the navigation service can create the matching
            // detail view; the pages' own objects are assigned later on tab changes.
            var obj = new T0();
            obj.rights = 85;

            detailView = Services.NavigationService.CreateContent(obj);
            this.Bind(c => c.Title, detailView, m => m.WindowTitle, DualBindingMode.OneWay);
            // Discussion views get a different icon and window style.
            if (detailView is DiscussionDetailView)
            {
                //Give Refresh - Icon
                Icon = new Icon(1f, (Bitmap)ResourcesManager.GetImage("prilatix_notification_orange"));
                base.Style = "refreshIcon";
            }

            detailView.SetFormStyle();
            detailView.CloseClicked += DetailView_CloseClicked;
            detailView.DeleteClicked += DetailView_DeleteClicked;
            pixelLayout.Add(detailView, 0, 0);
            pixelLayout.Add(opacityBorder, 0, 0);
            pixelLayout.Add(imageBrowserView, 0, 0);
            SizeContent();
        }

        public async Task OpenPage(T obj)
        {
            tabControl.Enabled = false;
            detailView.Visible = false;
            if(detailView.DataContext is DetailViewModel dvm)
                dvm.IsLoading = true;
            HideImageBrowser(this, EventArgs.Empty);
            // Pages are matched through GetObjectId, so a second request for the same object, or
            // for a discussion with the same id_req, reuses the existing tab.
            var page = Pages.FirstOrDefault(arg => arg is DetailTabPage<T> dtp && GetObjectId(dtp.Object) == GetObjectId(obj));
            var alreadySelected = page != null && tabControl.SelectedPage == page;
            if (page == null)
            {
                page = new DetailTabPage<T>(obj);
                Pages.Add(page);
            }
            else
            {
                if (page is DetailTabPage<T> detailTabPage)
                    detailTabPage.Object = obj;
            }
            tabControl.SelectedPage = page;
            // Selecting the page that is already selected raises no change event, so the handler
            // is called directly to reload the view.
            if (alreadySelected)
                TabControl_SelectedIndexChanged(tabControl, EventArgs.Empty);
            // After OnClosing has hidden the window and detached the view, the view has to be put
            // back into the layout.
            if (!Visible)
            {
                Visible = true;
                if (detailView.Parent == null)
                {
                    pixelLayout.Add(detailView, 0, 0);
                }
            }
            BringToFront();
            // Waits as long as the tab-change handler does, so the view is shown again only after
            // it has taken the new object.
            await Task.Delay(ChangeDelay);
            tabControl.Enabled = true;
            detailView.Visible = true;
        }

        /// <summary>
        /// Removes the tab whose object key equals the deleted object's id; the window closes when
        /// that was the last tab.
        /// </summary>
        protected void ObjectDeletedLocal(object sender, IDatabaseObject arg)
        {
            // Iterates over a copy, because the matching page is removed from the collection.
            var arr = Pages.ToArray();
            for (int i = 0; i < arr.Length; i++)
            {
                TabPage item = arr[i];
                if (arg is T detailObj)
                {
                    if (item is DetailTabPage<T> detailPage && arg.id.ToString() == detailPage.Object.Key)
                    {
                        // Removal and reselection run through Application.Instance.Invoke on the
                        // UI thread.
                        Application.Instance.Invoke(() =>
                        {
                            tabControl.Remove(item);
                            detailPage.OnRemove();
                            if (tabControl.Pages.Count > 0)
                            {
                                tabControl.SelectedIndex = 0;
                            }
                            else
                                Close();
                        });
                        // Only the first matching tab is removed.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Pages are matched by OriginalId, the id the object had before saving, so a tab still
        /// finds its object after the save has assigned a new id.
        /// </summary>
        protected void ObjectSaved(object sender, ObjectSavedEventArgs arg)
        {
            TabPage selected = null;
            // The selected page is read through Invoke on the UI thread.
            Application.Instance.Invoke(() =>
            {
                selected = tabControl.SelectedPage;
            });
            foreach (var item in Pages)
            {
                if (arg.Object is T detailObj)
                {
                    if (item is DetailTabPage<T> detailPage && arg.OriginalId == detailPage.Object.id)
                    {
                        // For a page that is not selected and whose id changed, the cached
                        // managers are moved to the new id.
                        if (item != selected && arg.OriginalId != arg.Object.id)
                        {
                            ReplaceManagerCache(arg.OriginalId, arg.Object.id);
                        }

                        detailPage.Object = detailObj;
                    }
                }
            }
        }

        /// <summary>
        /// Matching compares the id as a string with the page object's Key, as in
        /// ObjectDeletedLocal.
        /// </summary>
        protected void ObjectSavedLocal(object sender, IDatabaseObject arg)
        {
            foreach (var item in Pages)
            {
                if (arg is T detailObj)
                {
                    if (item is DetailTabPage<T> detailPage && arg.id.ToString() == detailPage.Object.Key)
                    {
                        detailPage.Object = detailObj;
                    }
                }
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling turns closing into hiding: pages are told they are removed, the tab list
            // is emptied and the view is detached. OpenPage can then show the same window again.
            e.Cancel = true;
            foreach (var item in Pages)
            {
                if (item is DetailTabPage<T> page)
                {
                    page.OnRemove();
                }
            }
            tabControl?.Pages.Clear();
            detailView?.Detach();
            Visible = false;
            base.OnClosing(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            imageBrowserView.CloseClicked += HideImageBrowser;
            imageBrowserView.SizeClicked += ImageBrowserView_SizeChanged;
            tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;
            pixelLayout.SizeChanged += PixelLayout_SizeChanged;
            // Unsubscribing first keeps a handler from being attached twice, because Init<T0> has
            // already subscribed them and OnLoad may run again.
            if (detailView != null)
            {
                detailView.CloseClicked -= DetailView_CloseClicked;
                detailView.DeleteClicked -= DetailView_DeleteClicked;
                detailView.CloseClicked += DetailView_CloseClicked;
                detailView.DeleteClicked += DetailView_DeleteClicked;
            }

            // Static notifications, detached again in OnUnLoad.
            NotificationManager.ObjectSaved += ObjectSaved;
            NotificationManager.ObjectSavedLocal += ObjectSavedLocal;
            NotificationManager.ObjectDeletedLocal += ObjectDeletedLocal;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            if (detailView != null)
            {
                detailView.CloseClicked -= DetailView_CloseClicked;
                detailView.DeleteClicked -= DetailView_DeleteClicked;
            }
            imageBrowserView.CloseClicked -= HideImageBrowser;
            imageBrowserView.SizeClicked -= ImageBrowserView_SizeChanged;
            tabControl.SelectedIndexChanged -= TabControl_SelectedIndexChanged;
            pixelLayout.SizeChanged -= PixelLayout_SizeChanged;
            NotificationManager.ObjectSaved -= ObjectSaved;
            NotificationManager.ObjectSavedLocal -= ObjectSavedLocal;
            NotificationManager.ObjectDeletedLocal -= ObjectDeletedLocal;
            base.OnUnLoad(e);
        }

        protected override void PositionImageBrowser()
        {
            // Same inset logic as DetailForm<T>, but measured against the pixel layout below the
            // tab strip rather than the whole content.
            var offset = imageBrowserView.Fullscreen ? 0 : ChangeDelay;
            imageBrowserView.Width = Math.Max(0, pixelLayout.Width - offset);
            imageBrowserView.Height = Math.Max(0, pixelLayout.Height - offset);
            pixelLayout.Move(imageBrowserView, offset / 2, offset / 2);
        }

        /// <summary>
        /// Moves the manager cache entries keyed by the old id to the new id, for example "7" and
        /// "advanced_7" to "12" and "advanced_12". This uses the form's own DataContext, so nothing
        /// happens if that is not a DetailViewModel. TryAdd leaves an entry that already exists
        /// under the new key unchanged.
        /// </summary>
        protected void ReplaceManagerCache(int oldId, int newId)
        {
            var dataContext = DataContext as DetailViewModel;
            if (dataContext != null)
            {
                if (dataContext.ManagerCache.TryGetValue(oldId.ToString(), out var manager))
                {
                    dataContext.ManagerCache.Remove(oldId.ToString());
                    dataContext.ManagerCache.TryAdd(newId.ToString(), manager);
                }

                if (dataContext.ManagerCache.TryGetValue("advanced_" + oldId, out var advManager))
                {
                    dataContext.ManagerCache.Remove("advanced_" + oldId);
                    dataContext.ManagerCache.TryAdd("advanced_" + newId, advManager);
                }
            }
        }



        public void DetailView_CloseClicked(object sender, EventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Removes a tab whose own closing was requested. With more than one tab, the last
        /// remaining tab is selected; otherwise the window closes, which hides it.
        /// </summary>
        public void TabVirtualFormClosed(DetailTabPage<T> tab)
        {
            tab.OnRemove();
            if (tabControl.Pages.Count > 1)
            {
                TabControl.Pages.Remove(tab);
                TabControl.SelectedIndex = TabControl.Pages.Count - 1;
            }
            else
                Close();
        }

        private async void DetailView_DeleteClicked(object sender, EventArgs e)
        {
            // Deletes the shown object through the view's model, then closes the window if no tabs
            // are left.
            if (detailView?.DataContext is DetailViewModel viewModel && detailView?.Object != null)
                await viewModel.DeleteItem(detailView?.Object);
            if (tabControl?.Pages?.Count == null || tabControl?.Pages?.Count == 0)
                Close();
        }

        private void ImageBrowserView_SizeChanged(object sender, EventArgs e)
        {
            PositionImageBrowser();
        }

        /// <summary>
        /// Sets the Layout.
        /// </summary>
        private void InitLayout()
        {
            pixelLayout = new PixelLayout
            {
                BackgroundColor = PrilatixColors.DefaultBackground
            };

            imageBrowserView = new ImageBrowserView
            {
                Visible = false
            };

            opacityBorder = new Panel
            {
                Visible = false,
                BackgroundColor = PrilatixColors.DefaultBorder
            };
            opacityBorder.SetOpacity(0.8);

            // The tab strip takes the top row and the pixel layout fills the rest; the detail
            // view, overlay and browser live only inside the pixel layout.
            rootLayout = new DynamicLayout();

            tabControl = new TabControl
            {
                Style = "prilatix"
            };

            rootLayout.BackgroundColor = PrilatixColors.AccentColor;
            rootLayout.BeginVertical();
            rootLayout.Add(tabControl, true, true);
            rootLayout.EndVertical();
            rootLayout.BeginVertical(null, null, true, true);
            rootLayout.Add(pixelLayout, true, true);
            rootLayout.EndVertical();

            Content = rootLayout;
        }

        private void PixelLayout_SizeChanged(object sender, EventArgs e)
        {
            SizeContent();
        }

        private void SetLocation()
        {
            Location = new Point(0, 0);
            PrilatixForm2.SetModalOnScreen(this);
        }

        private void SizeContent()
        {
            // Skipped while the view is detached from the pixel layout, for example after the
            // window has been closed.
            if (detailView != null && detailView.Parent == pixelLayout)
            {
                detailView.Size = pixelLayout.Size;
                opacityBorder.Size = pixelLayout.Size;
                PositionImageBrowser();
            }
        }

        /// <summary>
        /// Marks the view as loading, waits 200 ms, then gives the shared view the selected page's
        /// object. The tab strip is shown only when more than one page exists.
        /// </summary>
        private async void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (detailView.DataContext is DetailViewModel viewModel)
                viewModel.IsLoading = true;
            await Task.Delay(ChangeDelay);

            var page = (tabControl.SelectedPage as DetailTabPage<T>);
            if(page != null)
                detailView.Object = page.Object;
            tabControl.Visible = tabControl.Pages.Count > 1;
        }

        /// <summary>
        /// Discussions are identified by id_req, all other objects by id.
        /// </summary>
        internal static int GetObjectId(T obj)
        {
            if (obj is Discussion discussion)
                return discussion.id_req;
            return obj.id;
        }
    }
}
