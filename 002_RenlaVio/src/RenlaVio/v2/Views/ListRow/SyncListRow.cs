/*
 * Supplies grid cells that list objects waiting for sync, each with buttons to open, save,
 * discard, delete or resolve a conflict. SyncListRow reuses a cached SyncListRowView and wires its
 * actions to the grid's SyncInfoViewModel only when the view is created. On every reuse it drops
 * the previous binding and binds the view's Value one way to the cell's ObjectReference. Setting
 * Value reloads the view on the UI thread, and LoadData fills and shows it only for offline
 * objects. Button handlers set IsLoading, which shows a spinner and disables the view, before
 * invoking the action with the current Value.
 */
using Prilatix;

using RenlaVio.Cells.Grid;

using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Models;
using RenlaVio.v2.ViewModels;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;



namespace RenlaVio.v2.Views.ListRow
{
    public class SyncListRow : CdeskCacheCell
    {
        protected override Control OnCreateCell(CellEventArgs args)
        {
            // A view cached earlier for this cell is reused; the actions are created and the view
            // cached only when none exists yet.
            SyncListRowView row = GetCachedControl(args) as SyncListRowView;

            if (row == null)
            {
                row = new SyncListRowView();
                // Each action reads the view model from the grid's DataContext when it runs, not
                // when the view is built, so a DataContext set later is still used. Items that
                // aren't an IOfflineObject, or a missing view model, do nothing.
                row.Open = new Action<IListItem>((obj) =>
                {
                    if (obj is IOfflineObject offlineObject)
                    {
                        SyncInfoViewModel model = args?.Grid?.DataContext as SyncInfoViewModel;
                        if (model != null)
                        {
                            model.OpenObject(offlineObject);
                        }

                    }
                });

                // An async lambda passed as Action is async void, so Invoke returns at the first
                // await and any exception is not passed back to the button handler.
                row.Sync = new Action<IListItem>(async (obj) =>
                {
                    if (obj is IOfflineObject offlineObject)
                    {
                        SyncInfoViewModel model = args?.Grid?.DataContext as SyncInfoViewModel;
                        if (model != null)
                        {
                            await model.SyncItem(offlineObject);
                        }

                    }
                });

                row.Save = new Action<IListItem>(async (obj) =>
                {
                    if (obj is IOfflineObject offlineObject)
                    {
                        SyncInfoViewModel model = args?.Grid?.DataContext as SyncInfoViewModel;
                        if (model != null)
                        {
                            await model.SaveItem(offlineObject, false);
                        }

                    }
                });

                row.Delete = new Action<IListItem>(async (obj) =>
                {
                    if (obj is IOfflineObject offlineObject)
                    {
                        SyncInfoViewModel model = args?.Grid?.DataContext as SyncInfoViewModel;
                        if (model != null)
                        {
                            await model.DeleteLocalItem(offlineObject);
                        }

                    }
                });

                CacheControl(args, row);
            }
            else
            {
                // A reused view still holds the binding to the item it showed before. That binding
                // must be removed before the new one is added, or both sources would keep writing
                // Value.
                row.UnbindTempBindings();
            }

            // The one-way binding copies ObjectReference.Value into the view's Value, which
            // reloads the row. The binding is kept in TempBindings so the next reuse can remove
            // it.
            row.TempBindings.Add(row.Bind(c => c.Value, args.Item as ObjectReference, m => m.Value, DualBindingMode.OneWay));

            return row;
        }

        protected override string OnGetIdentifier(CellEventArgs args)
        {
            // The row index, as text, is the cell's identifier.
            return args.Row.ToString();
        }
    }



    /// <summary>
    /// Row view made of a background panel and a horizontal layout of icons, text and action
    /// buttons. Its owner sets the Open, Save, Sync and Delete actions, and the buttons invoke them
    /// with the current Value.
    /// </summary>
    public class SyncListRowView : GridPanel
    {
        /// <summary>
        /// Static, so each icon is loaded once and shared by every row view.
        /// </summary>
        private static Image deleteIcon = ResourcesManager.GetImage("ico-button-close");
        private static Image openIcon = ResourcesManager.GetImage("link-more");
        private static Image revertIcon = ResourcesManager.GetImage("ico-revert-red");
        private static Image saveIcon = ResourcesManager.GetImage("ico-save-gray");
        private static Image resolveIcon = ResourcesManager.GetImage("ico-resolve-conflict");
        /// <summary>
        /// Also used as the right margin of the whole view in InitLayout.
        /// </summary>
        private const int BtnSize = 20;
        private const int IconSize = 16;
        private bool _isLoading;
        private IListItem _value;
        /// <summary>
        /// Holds only the bindings added by the cell for the current item; UnbindTempBindings
        /// empties it.
        /// </summary>
        private BindingCollection _tempBindings = new BindingCollection();

        private Panel border;
        private ImageView deleteBtn;
        private Panel deleteBtnBorder;
        private Label detailLbl;
        private DynamicLayout layout;
        /// <summary>
        /// Slot holding either the discard button or the bordered delete button, chosen in LoadData
        /// from the sync status.
        /// </summary>
        private Panel negativeBtn;
        private ImageView openBtn;
        private RefreshButton refreshButton;
        private ImageView saveBtn;
        private ImageView resolveBtn;
        private ImageView sectionIcon;
        private StackLayout stackLayout;
        private ImageView syncBtn;
        private ImageView syncIcon;
        private Label titleLbl;

        public SyncListRowView()
        {
            InitLayout();
        }

        public Action<IListItem> Delete { get; set; }



        /// <summary>
        /// Setting it to true shows the spinner and disables the whole view, so a second click
        /// can't start another action. LoadData sets it back to false when a new value arrives.
        /// </summary>
        public bool IsLoading
        {
            set
            {
                _isLoading = value;
                refreshButton.IsLoading = value;
                refreshButton.Visible = value;
                Enabled = !value;
            }

            get
            {
                return _isLoading;
            }
        }

        public Action<IListItem> Open { get; set; }
        public Action<IListItem> Save { get; set; }

        public Action<IListItem> Sync { get; set; }

        public BindingCollection TempBindings
        {
            get
            {
                return _tempBindings;
            }
        }

        public IListItem Value
        {
            get
            {
                return _value;
            }

            set
            {
                _value = value;
                // Application.Instance.Invoke runs LoadData on the UI thread and waits for it, so
                // Value can be set from any thread.
                Application.Instance.Invoke(() =>
                {
                    LoadData(value);
                });
            }
        }

        public void LoadData(object obj)
        {
            // The view is hidden first, so a value that isn't an IOfflineObject, including null,
            // leaves it hidden rather than showing the previous item's data.
            Visible = false;
            IsLoading = false;
            if (obj is IOfflineObject offlineObject)
            {
                sectionIcon.Image = offlineObject.GetIcon("s16.");
                string title = offlineObject.GetObjectTitle() + " " + offlineObject.GetObjectSubTitle();
                // Titles over 100 characters are cut. A 150-character title shows its first 99
                // characters plus "..", and the full text moves to the tooltip; shorter titles
                // clear the tooltip.
                if (title.Length > 100)
                {
                    titleLbl.Text = title.Substring(0, 99) + "..";
                    titleLbl.ToolTip = title;
                }
                else
                {
                    titleLbl.Text = title;
                    titleLbl.ToolTip = null;
                }

                // The detail line holds the status or error text, then the local update time, then
                // the company name on a second line.
                detailLbl.Text = GetDetailString(offlineObject) + ", " + DateTimeHelper.DateWithTime(offlineObject.updated_at_local) + "\n" + offlineObject.GetObjectCompanyName();

                syncIcon.Image = GetSyncIcon(offlineObject);
                // Objects that aren't new get the discard button, which invokes Sync. New local
                // objects get the delete button instead.
                if (offlineObject.mobile_sync != Enums.ObjectStatus.New)
                {
                    negativeBtn.Content = syncBtn;
                }
                else
                {
                    negativeBtn.Content = deleteBtnBorder;
                }

                // The save button is hidden for Discussion objects.
                saveBtn.Visible = obj as Discussion == null;
                // The resolve button shows only for a CmdbCi whose auto sync failed and which
                // isn't new.
                resolveBtn.Visible = obj is CmdbCi && (obj as CmdbCi).auto_sync_failed && (obj as CmdbCi).mobile_sync != Enums.ObjectStatus.New;

                Visible = true;
            }
        }

        /// <summary>
        /// Each temporary binding is unbound and also removed from the control's Bindings, so the
        /// old source stops writing Value. Errors are swallowed, and TempBindings is cleared either
        /// way.
        /// </summary>
        public void UnbindTempBindings()
        {
            try
            {
                List<IBinding> tempBindings = TempBindings.ToList();
                foreach (var binding in tempBindings)
                {
                    binding.Unbind();
                    Bindings.Remove(binding);
                }
                tempBindings.Clear();
                tempBindings = null;
            }
            catch
            {
            }

            TempBindings.Clear();
        }

        /// <summary>
        /// The handlers are attached on load and detached on unload, so a view that is loaded again
        /// gets exactly one handler per button.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            saveBtn.MouseUp += SaveBtn_MouseUp;
            syncBtn.MouseUp += SyncBtn_MouseUp;
            deleteBtn.MouseUp += DeleteBtn_MouseUp;
            openBtn.MouseUp += OpenBtn_MouseUp;
            resolveBtn.MouseUp += ResolveBtn_MouseUp;
        }

        private void ResolveBtn_MouseUp(object sender, MouseEventArgs e)
        {
            if (Value is CmdbCi ci)
            {
                // The conflict dialog is placed against the main info panel, at its bottom and
                // 1050 pixels left of its right edge.
                new Dialogs.ConflictDialog(ci, 1000).ShowRelativeTo(PrilatixApplication.PrilatixInstance.Main.InfoPanel, new Point(PrilatixApplication.PrilatixInstance.Main.InfoPanel.Width - 1050, PrilatixApplication.PrilatixInstance.Main.InfoPanel.Height));
            }
          
        }

        protected override void OnUnLoad(EventArgs e)
        {
            saveBtn.MouseUp -= SaveBtn_MouseUp;
            syncBtn.MouseUp -= SyncBtn_MouseUp;
            deleteBtn.MouseUp -= DeleteBtn_MouseUp;
            openBtn.MouseUp -= OpenBtn_MouseUp;
            resolveBtn.MouseUp -= ResolveBtn_MouseUp;

            base.OnUnLoad(e);
        }

        private void DeleteBtn_MouseUp(object sender, MouseEventArgs e)
        {
            // The spinner stays until the next LoadData resets IsLoading, for instance when the
            // bound value changes.
            IsLoading = true;
            Delete?.Invoke(Value);
        }

        /// <summary>
        /// A failed auto sync shows its post error first, then New and Edited get translated
        /// labels. Any other status gives an empty string, so the detail line then starts with ",
        /// ".
        /// </summary>
        private string GetDetailString(IOfflineObject offlineObject)
        {
            if (offlineObject.auto_sync_failed)
            {
                return offlineObject.post_error;
            }

            if (offlineObject.mobile_sync == Enums.ObjectStatus.New)
            {
                return Language.Translate("new_record");
            }
            if (offlineObject.mobile_sync == Enums.ObjectStatus.Edited)
            {
                return Language.Translate("edited_record");
            }

            return "";
        }

        /// <summary>
        /// This follows the same order as GetDetailString. New and Edited share the yellow icon,
        /// and any other status returns null, which leaves no sync icon.
        /// </summary>
        private Image GetSyncIcon(IOfflineObject offlineObject)
        {
            if (offlineObject.auto_sync_failed)
            {
                return ResourcesManager.GetImage("isychro-ico-color-red");
            }

            if (offlineObject.mobile_sync == Enums.ObjectStatus.New)
            {
                return ResourcesManager.GetImage("isychro-ico-color-yellow");
            }
            if (offlineObject.mobile_sync == Enums.ObjectStatus.Edited)
            {
                return ResourcesManager.GetImage("isychro-ico-color-yellow");
            }

            return null;
        }

        /// <summary>
        /// Builds every control once. The row reads left to right as section and sync icons, the
        /// title and detail text, the resolve button, then a column of action buttons.
        /// </summary>
        private void InitLayout()
        {
            border = new Panel { BackgroundColor = PrilatixColors.DefaultBackground, Style = "BaseListRow" };
            border.Margin(2, 2, 2, 2);

            border.Rounded(8);

            stackLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Padding = new Padding(5, 5, 10, 5),
            };
            stackLayout.Margin(2, 2, 2, 2);

            stackLayout.Rounded(8);

            // The right margin of BtnSize keeps space beside the row.
            this.Margin(0, 0, BtnSize, 0);

            layout = new DynamicLayout
            {
                Padding = new Padding(0, 5),
                Spacing = new Size(5, 3)
            };

            sectionIcon = new ImageView
            {
                Size = new Size(IconSize, IconSize)
            };

            syncIcon = new ImageView
            {
                Size = new Size(IconSize, IconSize)
            };

            titleLbl = new Label()
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = PrilatixColors.DefaultForeground,
                Style = "SyncListRowTitle"
            };

            detailLbl = new Label()
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.Text2,
                Style = "ItemListRow1Detail"
            };

            layout.BeginVertical();
            layout.Add(titleLbl, true, true);
            layout.EndVertical();

            layout.BeginVertical();
            layout.Add(detailLbl, true, true);
            layout.EndVertical();

            // The spacer takes the remaining height, so the title and detail stay at the top.
            layout.BeginVertical(xscale: true, yscale: true);

            layout.AddSpace(true, true);
            layout.EndVertical();
            layout.Create();

            //Sidepane

            saveBtn = new ImageView
            {
                Size = new Size(BtnSize, BtnSize),
                Image = saveIcon,
                Cursor = Cursors.Pointer,
                ToolTip = Language.Translate("save")
            };

            // This button is labelled as discard and shows the revert icon, but its click invokes
            // the Sync action.
            syncBtn = new ImageView
            {
                Size = new Size(BtnSize, BtnSize),
                Image = revertIcon,
                Cursor = Cursors.Pointer,
                ToolTip = Language.Translate("cdesk_discard_lbl")
            };

            // It has no size of its own; deleteBtnBorder sizes it to BtnSize with 2 pixels of
            // padding.
            deleteBtn = new ImageView
            {
                Image = deleteIcon,
                Cursor = Cursors.Pointer,
                ToolTip = Language.Translate("server_conflict_deleteBtn_lbl")
            };

            openBtn = new ImageView
            {
                Size = new Size(BtnSize, BtnSize),
                Image = openIcon,
                Cursor = Cursors.Pointer,
                ToolTip = Language.Translate("open_modal")
            };

            deleteBtnBorder = new Panel
            {
                Content = deleteBtn,
                Size = new Size(BtnSize, BtnSize),
                Padding = 2
            };

            refreshButton = new RefreshButton()
            {
                Size = new Size(BtnSize, BtnSize)
            };

            resolveBtn = new ImageView
            {
                Size = new Size(BtnSize, BtnSize),
                Image = resolveIcon,
                Cursor = Cursors.Pointer,
                ToolTip = Language.Translate("resolve_conflict")
            };

            // Its content is set per item in LoadData.
            negativeBtn = new Panel();

            stackLayout.Items.Add(new StackLayout
            {
                Orientation = Orientation.Vertical,
                VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Padding(0, 5),
                Spacing = 5,
                Items =
                {
                    sectionIcon,
                    syncIcon
                }
            });
            stackLayout.Items.Add(new StackLayoutItem(layout, true));
            stackLayout.Items.Add(new StackLayoutItem
            {
                Control = new Panel { Content = resolveBtn, Padding = new Padding(0, 5) },
                Expand = false,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // The button column order is open, save, then discard or delete, then the spinner.
            stackLayout.Items.Add(new StackLayout
            {
                Orientation = Orientation.Vertical,
                VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Padding(0, 5),
                Spacing = 2,
                Items =
                {
                    openBtn,
                    saveBtn,
                    negativeBtn,
                    refreshButton
                }
            });
        
            Panel1 = border;
            Panel2 = stackLayout;
        }

        private void OpenBtn_MouseUp(object sender, MouseEventArgs e)
        {
            Open?.Invoke(Value);
        }

        private void SaveBtn_MouseUp(object sender, MouseEventArgs e)
        {
            IsLoading = true;
            Save?.Invoke(Value);
        }

        private void SyncBtn_MouseUp(object sender, MouseEventArgs e)
        {
            IsLoading = true;
            Sync?.Invoke(Value);
        }
    }
}
