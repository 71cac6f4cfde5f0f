/*
 * Shows the Veltanor warehouse item list from the CmdbListingViewModel held in DataContext, with
 * buttons to open or remove the selected item, add everything, remove everything, and start an
 * incoming or outgoing warehouse form. InitLayout builds every control once, in the constructor,
 * and binds the list and this page's VeltanorSelectedItem to the same view model property. OnLoad
 * attaches the click handlers and OnUnLoad detaches them. The nested VeltanorButtons strip raises
 * InClicked or OutClicked when one of its icon panels gets a mouse up. The page then reloads the
 * listed CmdbCi rows from the repository, checks them, and opens VeltanorWarehouseFormIn or
 * VeltanorWarehouseFormOut.
 */
using System;
using System.Linq;
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Listing;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.IStyle;
namespace RenlaVio.v2.Views.Listing
{
    public class VeltanorWarehouseSidePage : TabPage
    {
        /// <summary>
        /// Height in pixels given to each of the four RoundedImageButtons on the page.
        /// </summary>
        private const int defaultBtnHeight = 30;
        /// <summary>
        /// Backing field for VeltanorSelectedItem. It is written through the property by the data
        /// binding, not only by code on this page.
        /// </summary>
        private IListItem _veltanorSelectedItem;
        private RoundedImageButton addAllBtn;
        private VeltanorButtons veltanorButtons;
        private Size actionBtnSize = new Size(32, 32);
        private RoundedImageButton deleteAllBtn;
        private RoundedImageButton deleteBtn;
        private DynamicLayout dynamicLayout;
        
        private ListBox listBox;
        /// <summary>
        /// Assigned in the constructor after InitLayout and used only by OpenBtn_Clicked.
        /// </summary>
        private Services.INavigationService navigationService;
        private Label noItems;
        private RoundedImageButton openBtn;
        private Padding PagePadding = new Padding(5, 5, 5, 10);
        /// <summary>
        /// The untitled group around the open and delete buttons. It takes the selected item's text
        /// as its title and is hidden when nothing is selected.
        /// </summary>
        private GroupBox selectedCiGroup;

        /// <summary>
        /// InitLayout runs first, so every control exists before OnLoad wires its handlers.
        /// </summary>
        public VeltanorWarehouseSidePage()
        {
            InitLayout();

            navigationService = new Services.NavigationService();
        }

        public IListItem VeltanorSelectedItem
        {
            get => _veltanorSelectedItem;
            // Every assignment refreshes the group box, including one that repeats the current
            // value.
            set
            {
                _veltanorSelectedItem = value;

                SelectedItemChanged();
            }
        }

        /// <summary>
        /// Handlers are attached on load and removed in OnUnLoad, so a load/unload pair leaves no
        /// subscription behind and repeated loads don't stack them.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            veltanorButtons.InClicked += InPanel_MouseUp;
            veltanorButtons.OutClicked += OutPanel_MouseUp;
            openBtn.Clicked += OpenBtn_Clicked;
            deleteBtn.Clicked += DeleteBtn_Clicked;
            addAllBtn.Clicked += AddAllBtn_Clicked;
            deleteAllBtn.Clicked += DeleteAllBtn_Clicked;
            base.OnLoad(e);
        }

        protected override void OnUnLoad(EventArgs e)
        {
            veltanorButtons.InClicked -= InPanel_MouseUp;
            veltanorButtons.OutClicked -= OutPanel_MouseUp;
            openBtn.Clicked -= OpenBtn_Clicked;
            deleteBtn.Clicked -= DeleteBtn_Clicked;
            addAllBtn.Clicked -= AddAllBtn_Clicked;
            deleteAllBtn.Clicked -= DeleteAllBtn_Clicked;
            base.OnUnLoad(e);
        }

        private void AddAllBtn_Clicked(object sender, EventArgs e)
        {
            // Nothing happens when DataContext is not a CmdbListingViewModel; the same holds for
            // every handler below.
            if (DataContext is CmdbListingViewModel model) model.VeltanorAddAll();
        }

        private void DeleteAllBtn_Clicked(object sender, EventArgs e)
        {
            if (DataContext is CmdbListingViewModel model) model.VeltanorRemoveAll();
        }


        /// <summary>
        /// Removes the currently selected item. If nothing is selected, VeltanorSelectedItem is
        /// null and that null is what gets passed.
        /// </summary>
        private void DeleteBtn_Clicked(object sender, EventArgs e)
        {
            if (DataContext is CmdbListingViewModel model)
                model.UnsetItemInVeltanorSelection(VeltanorSelectedItem);
        }

        /// <summary>
        /// Rows are added top to bottom: the VeltanorButtons strip, a group with the empty-list
        /// label above the list, a group with open and delete side by side, then add-all and
        /// remove-all stacked. dynamicLayout.Create() must run before any GroupBox is styled or
        /// stored.
        /// </summary>
        private void InitLayout()
        {
            Padding = PagePadding;
            dynamicLayout = new DynamicLayout
                {Spacing = new Size(0, 10)};
            listBox = new ListBox
            {
                Style = "DropDownPanel"
            };
            // The list shows the view model's collection. Its selection and this page's
            // VeltanorSelectedItem are both bound to the same view model property, so they stay in
            // step.
            this.listBox.BindDataContext(c => c.DataStore, (CmdbListingViewModel m) => m.VeltanorWarehouseItems);

            // The selection travels through the view model. Picking a row sets
            // m.VeltanorSelectedItem, and the binding on the next line copies it into this page.
            listBox.BindDataContext(c => c.SelectedValue, (CmdbListingViewModel m) => m.VeltanorSelectedItem);

            this.BindDataContext(c => c.VeltanorSelectedItem, (CmdbListingViewModel m) => m.VeltanorSelectedItem);

            noItems = new Label
            {
                Font = FormHelper.PoppinsItalic,
                TextColor = PrilatixColors.DefaultForeground,
                Text = Language.Translate("prilatix_no_changes"),
                TextAlignment = TextAlignment.Center
            };

            // The label is placed above the list and shown only while the view model reports an
            // empty list.
            noItems.BindDataContext(c => c.Visible, (CmdbListingViewModel m) => m.VeltanorListEmpty);

            veltanorButtons = new VeltanorButtons();

            dynamicLayout.BeginVertical();
            dynamicLayout.Add(veltanorButtons, true, true);
            dynamicLayout.EndVertical();

            // The returned group is kept so its GroupBox can be styled once dynamicLayout.Create()
            // has run.
            var selectedItems =
                dynamicLayout.BeginGroup("Zvolené záznamy", new Padding(0, 10), null, true, true);

            dynamicLayout.BeginVertical(null, null, true, true);
            dynamicLayout.Add(noItems, true, false);
            dynamicLayout.Add(listBox, true, true);
            dynamicLayout.EndVertical();

            dynamicLayout.EndGroup();

            openBtn = new RoundedImageButton(5, false)
            {
                Text = Language.Translate("prilatix_default_open"),
                Image = ResourcesManager.GetImage("link-more"),
                Height = defaultBtnHeight,
                BackgroundColor = PrilatixColors.AccentColor,
                Padding = new Padding(1, 5),
                TextColor = Colors.White
                ,Cursor = Cursors.Pointer
                
            };
            openBtn.ImageBorder.Padding = new Padding(8, 2);
            openBtn.Rounded(4);

            deleteBtn = new RoundedImageButton(5, false)
            {
                Text = Language.Translate("prilatix_default_cancel_lbl"),
                Image = ResourcesManager.GetImage("ico-button-close"),
                Height = defaultBtnHeight,
                BackgroundColor = PrilatixColors.ButtonBackground1,
                Padding = new Padding(1, 5)
                ,Cursor = Cursors.Pointer
            };
            deleteBtn.ImageBorder.Padding = new Padding(8, 3);
            deleteBtn.Rounded(4);

            // This group's GroupBox becomes selectedCiGroup. Its empty title is replaced by the
            // selected item's text in SelectedItemChanged.
            var topButtons = dynamicLayout.BeginGroup("", new Padding(0, 10));
            // A spacing of 10 horizontally and 0 vertically separates the open and delete buttons
            // in the row below.
            dynamicLayout.BeginVertical(null, new Size(10, 0));
            dynamicLayout.BeginHorizontal();
            dynamicLayout.Add(openBtn, true, true);
            dynamicLayout.Add(deleteBtn, true, true);
            dynamicLayout.EndHorizontal();
            dynamicLayout.EndVertical();
            dynamicLayout.EndGroup();

            addAllBtn = new RoundedImageButton(5, false)
            {
                Text = "Pridať všetko z tabuľky",
                Image = ResourcesManager.GetImage("ico-arrow-left2"),
                Height = defaultBtnHeight,
                BackgroundColor = PrilatixColors.ListingBackground,
                Padding = new Padding(1, 5)
                ,Cursor = Cursors.Pointer
            };
            addAllBtn.ImageBorder.Padding = new Padding(10, 0);

            deleteAllBtn = new RoundedImageButton(5, false)
            {
                Text = "Odobrať všetko",
                Image = ResourcesManager.GetImage("ico-arrow-right2"),
                Height = defaultBtnHeight,
                BackgroundColor = PrilatixColors.ListingBackground,
                Padding = new Padding(1, 5)
                ,Cursor = Cursors.Pointer
            };
            deleteAllBtn.ImageBorder.Padding = new Padding(10, 0);

            // Padding of 10 above and below, plus 10 vertical spacing between the add-all and
            // remove-all buttons.
            dynamicLayout.BeginVertical(new Padding(0, 10), new Size(0, 10));
            dynamicLayout.Add(addAllBtn, true, true);
            dynamicLayout.Add(deleteAllBtn, true, true);
            dynamicLayout.EndVertical();

            // Create builds the actual controls. The GroupBox properties read on the following
            // lines are only used after this call.
            dynamicLayout.Create();

            selectedItems.GroupBox.Style = "FilterTabPage";
            // selectedCiGroup gets its value only here, so any selection change raised earlier by
            // the bindings is ignored by the null check in SelectedItemChanged.
            selectedCiGroup = topButtons.GroupBox;
            selectedCiGroup.Style = "FilterTabPage";


            Content = dynamicLayout;
        }

        /// <summary>
        /// Stops at the first failed check and reports it through model.ErrorNotification. The
        /// checks are: no CmdbCi in the list, any reloaded row with a nonzero mobile_sync, or more
        /// than 50 reloaded rows. Only when all checks pass does it open the incoming form.
        /// </summary>
        private void InPanel_MouseUp(object sender, EventArgs e)
        {
            if (DataContext is CmdbListingViewModel model)
            {
                // OfType drops list items that are not CmdbCi, so a list holding only other
                // IListItem types counts as empty.
                var ci = model.VeltanorWarehouseItems.OfType<CmdbCi>().ToList();
                if (ci == null || ci.Count == 0)
                {
                    model.ErrorNotification = "Nemáte zvolené žiadne záznamy";
                    return;
                }

                // The ids are joined with commas. For ids 3 and 7 the query reads "... WHERE id IN
                // (3,7)". The checks below use these stored rows, not the in-memory list items,
                // and the count is of rows found.
                ci = PrilatixRepository.Query<CmdbCi>("SELECT * FROM CmdbCi WHERE id IN (" +
                                                   string.Join(",", ci.Select(arg => arg.id)) + ")");

                if (ci.Any(arg => arg.mobile_sync != 0))
                {
                    model.ErrorNotification = "Niektoré záznamy je potrebné uložiť";
                    return;
                }

                // The limit is inclusive: 50 rows pass and 51 rows fail.
                if (ci.Count > 50)
                {
                    model.ErrorNotification = "Maximálny počet záznamov na výdajku/príjemnku je 50";
                    return;
                }

                var view = new VeltanorWarehouseFormIn(ci);
                view.Show();
            }
        }

        private void OpenBtn_Clicked(object sender, EventArgs e)
        {
            // Works only when the selection implements IOfflineObject; a null or other selection
            // does nothing.
            if (VeltanorSelectedItem is IOfflineObject offlineObject) navigationService.OpenObject(offlineObject, true);
        }

        /// <summary>
        /// Runs the same three checks as InPanel_MouseUp, in the same order, but opens the outgoing
        /// form when they pass.
        /// </summary>
        private void OutPanel_MouseUp(object sender, EventArgs e)
        {
            if (DataContext is CmdbListingViewModel model)
            {
                var ci = model.VeltanorWarehouseItems.OfType<CmdbCi>().ToList();
                if (ci == null || ci.Count == 0)
                {
                    model.ErrorNotification = "Nemáte zvolené žiadne záznamy";
                    return;
                }

                ci = PrilatixRepository.Query<CmdbCi>("SELECT * FROM CmdbCi WHERE id IN (" +
                                                   string.Join(",", ci.Select(arg => arg.id)) + ")");

                if (ci.Any(arg => arg.mobile_sync != 0))
                {
                    model.ErrorNotification = "Niektoré záznamy je potrebné uložiť";
                    return;
                }

                if (ci.Count > 50)
                {
                    model.ErrorNotification = "Maximálny počet záznamov na výdajku/príjemnku je 50";
                    return;
                }

                var view = new VeltanorWarehouseFormOut(ci);
                view.Show();
            }
        }

        private void SelectedItemChanged()
        {
            // Returns early until InitLayout has stored the group box.
            if (selectedCiGroup == null) return;
            if (VeltanorSelectedItem != null)
            {
                // The title is copied at the moment of selection and is not refreshed if the
                // item's Text changes later.
                selectedCiGroup.Text = VeltanorSelectedItem.Text;

                selectedCiGroup.Visible = true;
            }
            else
            {
                selectedCiGroup.Visible = false;
            }
        }

        /// <summary>
        /// A fixed-height pixel layout with a background image and two icon-and-label stacks. The
        /// stacks' positions are computed on every size change. Mouse up on either icon panel is
        /// passed on through InClicked or OutClicked.
        /// </summary>
        public class VeltanorButtons : PixelLayout
        {
            private Size actionBtnSize = new Size(32, 32);
            /// <summary>
            /// Height shared by the layout itself and the background image.
            /// </summary>
            private const int height = 130;
            private ImageView background;
            private ImageView inIcon;
            private Label inLbl;
            private Panel inPanel;
            private StackLayout inStack;
            private ImageView outIcon;
            private Label outLbl;
            private Panel outPanel;
            private StackLayout outStack;

            public VeltanorButtons()
            {
                InitLayout();
            }

            public event EventHandler InClicked;

            public event EventHandler OutClicked;

            /// <summary>
            /// Panel handlers are attached after base.OnLoad and detached in OnUnLoad before
            /// base.OnUnLoad.
            /// </summary>
            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                inPanel.MouseUp += InPanel_MouseUp1;
                outPanel.MouseUp += OutPanel_MouseUp1;
            }


            /// <summary>
            /// Splits the width into two halves and offsets each stack by half of inStack's width,
            /// at a fixed y of 55. For a Width of 300, itemSize is 150. An inStack 60 wide is then
            /// placed at x 45, and outStack at x 195.
            /// </summary>
            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);


                // The background stretches to the current width; its height stays fixed at 130.
                background.Width = Width;

                var itemSize = Width / 2;
                Move(inStack, itemSize / 2 - inStack.Width / 2, 55);
                Move(outStack, itemSize + itemSize / 2 - inStack.Width / 2, 55);
            }


            protected override void OnUnLoad(EventArgs e)
            {
                inPanel.MouseUp -= InPanel_MouseUp1;
                outPanel.MouseUp -= OutPanel_MouseUp1;
                base.OnUnLoad(e);
            }

            /// <summary>
            /// Each icon sits in a 32 by 32 coloured panel with 2 pixels of padding. The panel is
            /// stacked over its label with 5 pixels of spacing.
            /// </summary>
            private void InitLayout()
            {
                inIcon = new ImageView
                {
                    Image = ResourcesManager.GetImage("icon-veltanor-in")
                };
                outIcon = new ImageView
                {
                    Image = ResourcesManager.GetImage("icon-veltanor-out")
                };

                inPanel = new Panel
                {
                    Content = inIcon,
                    BackgroundColor = PrilatixColors.VeltanorIn,
                    Size = actionBtnSize
                    ,Cursor = Cursors.Pointer
                    ,Padding = 2
                };
                outPanel = new Panel
                {
                    Content = outIcon,
                    BackgroundColor = PrilatixColors.VeltanorOut,
                    Size = actionBtnSize
                    ,Cursor = Cursors.Pointer
                    ,Padding = 2
                };
                inLbl = new Label
                {
                    Font = FormHelper.PoppinsRegular8,
                    TextColor = PrilatixColors.DefaultForeground,
                    Text = "Nová príjemka"
                };
                outLbl = new Label
                {
                    Font = FormHelper.PoppinsRegular8,
                    TextColor = PrilatixColors.DefaultForeground,
                    Text = "Nová výdajka"
                };

                inStack = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Spacing = 5,
                    Items = {inPanel, inLbl}
                    
                };

                outStack = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Spacing = 5,
                    Items = {outPanel, outLbl}
                };

                background = new ImageView
                {
                    Image = ResourcesManager.GetImage("bck-veltanor-warehouse"),
                    Height = height
                };


                Height = height;

                inPanel.Rounded(4);
                outPanel.Rounded(4);

                // All three children start at 0,0. OnSizeChanged moves the two stacks to their
                // final places.
                Add(background, 0, 0);
                Add(inStack, 0, 0);
                Add(outStack, 0, 0);
            }

            private void InPanel_MouseUp1(object sender, MouseEventArgs e)
            {
                // Passes the clicked panel as sender and the MouseEventArgs on unchanged. With no
                // subscribers nothing is raised.
                InClicked?.Invoke(sender, e);
            }

            private void OutPanel_MouseUp1(object sender, MouseEventArgs e)
            {
                OutClicked?.Invoke(sender, e);
            }
        }
    }
}
