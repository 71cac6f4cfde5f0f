/*
 * Builds a narrow vertical toolbar for a detail view, with close, expand, collapse, fullscreen,
 * sync/refresh, save and delete icon buttons. Each click is forwarded to the enclosing DetailView
 * or ListingDetailContainer, found by walking up the parent controls. When the DataContext becomes
 * a DetailViewModel, the panel binds its Object, Item and busy state to it and switches between
 * listing mode (navigation buttons shown) and standalone mode (second close button shown). Setting
 * Object shows or hides the whole button stack and refreshes the sync icon. Mouse and
 * NotificationManager handlers are attached in OnLoad and detached in OnUnLoad.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Prilatix;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.Detail {
    /// <summary>
    /// Exposes Item and Object as bindable properties through INotifyPropertyChanged, so
    /// DetailViewModel bindings can push values in and observers can follow them.
    /// </summary>
    public class MinimizedPanel : RenlaVio.v2.Controls.GridPanel, INotifyPropertyChanged {
        protected ObjectReference _item;
        protected IListItem _object;
        protected Panel border;
        protected Panel cancelButton;
        protected Panel cancelButton2;
        protected ImageView collapseButton;
        protected DisabledPanel deleteButton;
        protected DynamicLayout dynamicLayout;

        protected ImageView expandButton;
        protected ImageView fullscreenButton;
        protected StackLayout layout;
        protected StackLayout listSectionToolbar;
        protected StackLayout navigationPanel;
        protected Services.INavigationService navigationService;
        protected Controls.ObjectSyncButton refreshButton;
        protected StackLayout rootlayout;
        protected DisabledPanel saveButton;
        /// <summary>
        /// Inverse of Enabled, so it can be bound straight to the view model's IsBusy: a busy model
        /// disables the whole panel.
        /// </summary>
        public bool Disabled {
            get {
                return !this.Enabled;
            }
            set {
                this.Enabled = !value;
            }
        }

        public ObjectReference Item {
            get { return _item; }
            set {
                // PropertyChanged fires only when != reports a different reference; assigning the
                // same reference again raises nothing.
                if (_item != value) {
                    _item = value;
                    OnPropertyChanged();
                }
            }
        }

        public IListItem Object {
            get { return _object; }
            set {
                // A change here also drives OnPropertyChanged, which shows or hides rootlayout and
                // updates the sync icon.
                if (_object != value) {
                    _object = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Looked up on every access. The DetailView of an enclosing ListingDetailContainer wins;
        /// otherwise the nearest DetailView ancestor is used. Either can be null while the panel is
        /// not in a tree.
        /// </summary>
        protected DetailView DetailView {
            get {
                var a = this.FindParent<ListingDetailContainer>();
                if (a != null) {
                    return a.DetailView;
                }
                return this.FindParent<DetailView>();
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// InitLayout must run before SetLayout, because SetLayout assigns the border and
        /// rootlayout that InitLayout creates.
        /// </summary>
        public MinimizedPanel() {
           
            this.navigationService = new Services.NavigationService();
            this.InitLayout();
            this.SetLayout();
        }

        /// <summary>
        /// Meant to be called after construction. It restyles the border and hides the collapse
        /// button, which OnDataContextChanged may also hide later.
        /// </summary>
        public void SetTableStyle() {
            border.SetBorder(PrilatixColors.DefaultBorder, 1, 0);
            border.Rounded(8, 0, 0, 0);
            collapseButton.Visible = false;
           
        }
        /// <summary>
        /// Overrides must still create every field that SetLayout, OnLoad and OnUnLoad use, or
        /// those calls will hit nulls. listSectionToolbar is not created here, so it stays null
        /// unless a subclass sets it.
        /// </summary>
        protected virtual void InitLayout() {
            this.border = new Panel {

                BackgroundColor = PrilatixColors.DefaultBackground,
            };

            this.dynamicLayout = new DynamicLayout();
            this.expandButton = new ImageView {
                Image = ResourcesManager.GetImage("ic-double-left"),
                Size = new Size(30, 30),
                Cursor = Cursors.Pointer
            };
            this.collapseButton = new ImageView
            {
                Image = ResourcesManager.GetImage("ic-double-right"),
                Size = new Size(30, 30),
                Cursor = Cursors.Pointer
            };
            this.fullscreenButton = new ImageView {
                Image = ResourcesManager.GetImage("ico-open-modal"),
                Size = new Size(30, 30),
                Cursor = Cursors.Pointer
            };
            // DisabledPanel rather than Panel, so that Disabled can be bound to IsBusy further
            // down.
            this.saveButton = new DisabledPanel {
                Content = new ImageView {
                    Image = ResourcesManager.GetImage("ico-save-white")
                },
                ToolTip = Prilatix.Language.Translate("save"),
                BackgroundColor = PrilatixColors.AccentColor,
                Size = new Size(30, 30),
                Cursor = Cursors.Pointer
            };
            saveButton.Rounded(5);
            this.deleteButton = new DisabledPanel {
                Content = new ImageView {
                    Image = ResourcesManager.GetImage("ico-delete-white")
                },
                ToolTip = Prilatix.Language.Translate("server_conflict_deleteBtn_lbl"),
                BackgroundColor = PrilatixColors.NotificationBoxError,
                Size = new Size(30, 30),
                Cursor = Cursors.Pointer
            };
            deleteButton.Rounded(5);
            // Two close buttons exist: this one sits in the listing navigation stack, and
            // cancelButton2 sits in the action stack for standalone use. Both go to the same
            // handler.
            this.cancelButton = new Panel {
                Content = new ImageView {
                    Image = ResourcesManager.GetImage("ico-close-sm")
                },
                ToolTip = Prilatix.Language.Translate("prilatix_default_close"),
                BackgroundColor = PrilatixColors.FieldBackground,
                Size = new Size(30, 30),
                Cursor = Cursors.Pointer
            };
            cancelButton.Rounded(5);
            this.cancelButton2 = new Panel {
                Content = new ImageView {
                    Image = ResourcesManager.GetImage("ico-close-sm")
                },
                ToolTip = Prilatix.Language.Translate("prilatix_default_close"),
                BackgroundColor = PrilatixColors.DefaultBorder,
                Size = new Size(30, 30),
                Cursor = Cursors.Pointer
            };
            cancelButton2.Rounded(5);
            refreshButton = new Controls.ObjectSyncButton() {
                Size = new Size(30, 30)
            };
            var line1 = new Panel {
                Height = 1,
                BackgroundColor = PrilatixColors.DefaultBorder
            };
            // Holds the controls that only make sense inside a listing: close, expand, collapse
            // and fullscreen. The whole stack is hidden when the view model is not a listing
            // panel.
            this.navigationPanel = new StackLayout {
                Orientation = Orientation.Vertical,

                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Spacing = 8,
                Padding = new Padding(0, 5, 0, 5),
                Items = {
                    cancelButton,
                    new Panel {
                        Content = expandButton,
                        Size = expandButton.Size
                    },
                      new Panel {
                        Content = collapseButton,
                        Size = collapseButton.Size
                    },
                    new Panel {
                        Content = fullscreenButton,
                        Size = fullscreenButton.Size
                    },
                    new StackLayoutItem {
                        Control = line1,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    }
                }
            };
            var line2 = new Panel {
                Height = 1,
                BackgroundColor = PrilatixColors.DefaultBorder
            };
            // Holds the actions that work on the record itself: refresh/sync, save, the standalone
            // close button and delete.
            this.layout = new StackLayout {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Spacing = 8,
                Padding = new Padding(0, 5, 0, 5),
                Items = {
                    refreshButton,
                    saveButton,
                    cancelButton2,
                    deleteButton,
                    new StackLayoutItem {
                        Control = line2,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    }
                }
            };
            dynamicLayout.BeginVertical();
            dynamicLayout.Add(layout, true, false);
            dynamicLayout.EndVertical();
            // Navigation stack above action stack. Its Visible flag follows whether Object is
            // null.
            this.rootlayout = new StackLayout {
                Orientation = Orientation.Vertical,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = {
                    navigationPanel,
                    dynamicLayout
                }
            };
        
        }

        protected override void OnDataContextChanged(EventArgs e) {
            base.OnDataContextChanged(e);
            // Bindings are set up only for a DetailViewModel; any other DataContext leaves them
            // untouched.
            if (DataContext is RenlaVio.v2.ViewModels.Detail.DetailViewModel d) {
                this.BindDataContext(c => c.Object, (RenlaVio.v2.ViewModels.Detail.DetailViewModel vm) => vm.Object);
                this.BindDataContext(c => c.Item, (RenlaVio.v2.ViewModels.Detail.DetailViewModel vm) => vm.Item);
                this.BindDataContext(c => c.Disabled, (RenlaVio.v2.ViewModels.Detail.DetailViewModel vm) => vm.IsBusy);
                this.dynamicLayout.DataContext = d;
                // While the model is busy, the refresh button shows its loading state, and save
                // and delete are disabled.
                refreshButton.BindDataContext(c => c.IsLoading, (RenlaVio.v2.ViewModels.Detail.DetailViewModel m) => m.IsBusy);
                this.saveButton.BindDataContext(c => c.Disabled, (RenlaVio.v2.ViewModels.Detail.DetailViewModel m) => m.IsBusy);
                // Visible is one-way, so SaveEnabled and DeleteEnabled decide whether the buttons
                // appear, and hiding them never writes back to the model.
                this.saveButton.BindDataContext(c => c.Visible, (RenlaVio.v2.ViewModels.Detail.DetailViewModel m) => m.SaveEnabled,DualBindingMode.OneWay);
                this.deleteButton.BindDataContext(c => c.Disabled, (RenlaVio.v2.ViewModels.Detail.DetailViewModel m) => m.IsBusy);
                this.deleteButton.BindDataContext(c => c.Visible, (RenlaVio.v2.ViewModels.Detail.DetailViewModel m) => m.DeleteEnabled, DualBindingMode.OneWay);
                // Outside a listing the navigation stack is hidden and only cancelButton2 can
                // close. Inside a listing, cancelButton2 is hidden to avoid a duplicate of
                // cancelButton.
                if (!d.IsListingPanel) {
                    navigationPanel.Visible = false;
                    collapseButton.Visible = false;
                    expandButton.Visible = false;
                    fullscreenButton.Visible = false;
                }
                else {
                    cancelButton2.Visible = false;
                }


            }
        }

        /// <summary>
        /// Subscriptions are made on load and matched one for one in OnUnLoad. Loading twice
        /// without unloading in between would attach each handler twice.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            this.expandButton.MouseUp += this.ExpandButton_MouseUp;
            this.collapseButton.MouseUp += this.CollapseButton_MouseUp;
            this.fullscreenButton.MouseUp += this.FullscreenButton_MouseUp;
            this.cancelButton.MouseUp += this.CancelButton_Clicked;
            this.cancelButton2.MouseUp += this.CancelButton_Clicked;
            this.saveButton.MouseUp += this.SaveButton_Clicked;
            this.deleteButton.MouseUp += this.DeleteButton_Clicked;
            this.refreshButton.MouseUp += this.RefreshButton_MouseUp;
            // Save and delete notifications keep the sync icon current and close the panel when
            // its record is deleted locally.
            NotificationManager.ObjectSaved += this.ObjectSaved;
            NotificationManager.ObjectSavedLocal += this.ObjectSavedLocal;
            NotificationManager.ObjectDeletedLocal += this.ObjectDeletedLocal;

        }

        /// <summary>
        /// PropertyChanged is raised before the visibility work, so bound listeners see the new
        /// value first.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (propertyName == nameof(Object)) {
                if (this.Object != null) {
                    // Invoke marshals the visibility change to the UI thread, so Object can be set
                    // from a background thread.
                    Application.Instance.Invoke(() => {
                        rootlayout.Visible = true;
                    });
                    SetSyncIcon();
                    if(this.Object is IOfflineObject o) {
                        if(this.listSectionToolbar != null) {
                            // For offline records, the list section toolbar is hidden while the
                            // record is New, for example never synced, and shown for any other
                            // sync status.
                            listSectionToolbar.Visible = (o.mobile_sync != Prilatix.Enums.ObjectStatus.New);
                        }
                    }
                }
                else {
                    Application.Instance.Invoke(() => {
                        rootlayout.Visible = false;
                    });
                }
            }
        }

        /// <summary>
        /// Detaches exactly what OnLoad attached, so NotificationManager stops calling into the
        /// panel once it is unloaded.
        /// </summary>
        protected override void OnUnLoad(EventArgs e) {

            this.expandButton.MouseUp -= this.ExpandButton_MouseUp;
            this.collapseButton.MouseUp -= this.CollapseButton_MouseUp;
            this.fullscreenButton.MouseUp -= this.FullscreenButton_MouseUp;
            this.cancelButton.MouseUp -= this.CancelButton_Clicked;
            this.cancelButton2.MouseUp -= this.CancelButton_Clicked;
            this.saveButton.MouseUp -= this.SaveButton_Clicked;
            this.deleteButton.MouseUp -= this.DeleteButton_Clicked;
            this.refreshButton.MouseUp -= this.RefreshButton_MouseUp;

            NotificationManager.ObjectSaved -= this.ObjectSaved;
            NotificationManager.ObjectSavedLocal -= this.ObjectSavedLocal;
            NotificationManager.ObjectDeletedLocal -= this.ObjectDeletedLocal;
            base.OnUnLoad(e);
           
        }
        private void CancelButton_Clicked(object sender, EventArgs e) {
            this.DetailView?.CancelButton_Clicked(sender, e);
        }

        private void CollapseButton_MouseUp(object sender, MouseEventArgs e) {
            // Does nothing when the panel is not inside a ListingDetailContainer.
            var a = this.FindParent<ListingDetailContainer>();
            if (a != null) {
                a.CollapseClicked();
            }
        }

        private void DeleteButton_Clicked(object sender, EventArgs e) {
            this.DetailView.DeleteItem();
        }
        private void ExpandButton_MouseUp(object sender, MouseEventArgs e) {
            var a = this.FindParent<ListingDetailContainer>();
            if (a != null) {
                a.ExpandClicked();
            }
        }

        private void FullscreenButton_MouseUp(object sender, MouseEventArgs e) {
            this.DetailView?.OpenInModal();
        }

        /// <summary>
        /// Acts only inside a ListingDetailContainer, and only for a deleted object of exactly the
        /// same runtime type whose id, as a string, equals Object.Key. For example, id 42 matches
        /// Key "42". The close then runs on the UI thread.
        /// </summary>
        private void ObjectDeletedLocal(object sender, IDatabaseObject e) {
            var l = this.FindParent<ListingDetailContainer>();
            if (l != null) {
                if (this.Object != null) {
                    if (e.GetType() == this.Object.GetType()) {
                        if (e.id.ToString() == this.Object?.Key) {
                            Application.Instance.Invoke(() => {
                                this.CancelButton_Clicked(this, EventArgs.Empty);
                            });

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Matches on OriginalId, so the notified save is tied to the shown record through the id
        /// it had before saving.
        /// </summary>
        private void ObjectSaved(object sender, ObjectSavedEventArgs e) {

            if (e.OriginalId.ToString() == this.Object?.Key) {
                this.SetSyncIcon();
            }

        }
        private void ObjectSavedLocal(object sender, IDatabaseObject e) {
            // Local saves carry the object itself, so its current id is compared with Key.
            if (e.id.ToString() == this.Object?.Key) {
                this.SetSyncIcon();
            }
        }
        /// <summary>
        /// Only records in sync (Unmodified) are refreshed. Anything else, including a null Object or one
        /// that is not an IOfflineObject, goes to the detail view's Hamburger handler instead.
        /// </summary>
        private void RefreshButton_MouseUp(object sender, MouseEventArgs e) {
            // A record that is not Unmodified goes to the Hamburger handler rather than to a
            // refresh.
            if (this.Object is IOfflineObject o && o.mobile_sync == Prilatix.Enums.ObjectStatus.Unmodified) {

                DetailView?.RefreshButton_MouseUp(sender, e);
            }
            else {
                this.DetailView?.Hamburger_MouseUp(sender, e);
            }

        }

        private async void SaveButton_Clicked(object sender, EventArgs e) {
           // Passing true to SaveToServer is the only option this panel uses.
           await this.DetailView?.SaveToServer(true);
        }

        /// <summary>
        /// The bordered panel goes into Panel1 and the button stacks into Panel2 of the base
        /// GridPanel.
        /// </summary>
        private void SetLayout() {
            this.Panel1 = border;
            this.Panel2 = rootlayout;
        }
        public void SetSyncIcon() {

            // Queued with AsyncInvoke, so Object is read when the queued action runs, not at the
            // time of the call. Discussion objects keep whatever icon they already show.
            Application.Instance.AsyncInvoke(() => {
                if (this.Object is IOfflineObject o && !(this.Object is Discussion)) {
                    refreshButton.SetIcon(o);

                }

            });


        }//SetSyncIcon()


        /// <summary>
        /// Disabled is the inverse of Enabled, and its setter goes through
        /// Application.Instance.Invoke so that bindings fed from background threads can safely
        /// toggle it.
        /// </summary>
        public class DisabledPanel : Panel {
            public bool Disabled {
                get {
                    return !this.Enabled;
                }
                set {
                    Application.Instance.Invoke(() => this.Enabled = !value);
                }
            }
        }
    }
}
