/*
 * Shows an offline record's sync state inside one grid cell as an icon and, on click, opens a
 * context menu of sync actions for that record. Assigning Value runs SetIcon, which chooses the
 * icon, the tooltip and then the background on the UI thread. IsLoading and IsVeltanorLoading swap
 * the cell's content between a spinner, a circular progress bar and the icon. The owning grid
 * pushes its selected coordinates in through GridSelectedColumn and GridSelectedRow, and
 * OnPropertyChanged derives Selected and RowSelected from them and draws the border. Save,
 * refresh, delete and multi-save are delegates supplied by the owner; the cell only invokes them
 * with Value.
 */
using Prilatix;
using static Prilatix.Enums;
using RenlaVio.v2.Dialogs;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;
using RenlaVio.v2.Views.Listing;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Cells.Grid.Views
{
    public class CellSyncView : Panel, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every cell shares these two images, loaded once when the class is first used.
        /// </summary>
        private static Image redIcon = ResourcesManager.GetImage("ico-sync-red-refresh");
        private static Image yellowIcon = ResourcesManager.GetImage("ico-sync-yellow-refresh");
        private PrilatixColumn _prilatixColumn;
        private int _gridSelectedColumn;
        private int _gridSelectedRow;
        private bool _isLoading;
        /// <summary>
        /// Takes precedence over IsLoading in OnLoadingChanged, so the progress bar shows even
        /// while IsLoading is also true.
        /// </summary>
        private bool _isVeltanorLoading;
        private bool _rowSelected;
        private bool _selected;
        /// <summary>
        /// Holds bindings the owner adds for this cell; UnbindTempBindings detaches them from the
        /// panel and empties this collection.
        /// </summary>
        private BindingCollection _tempBindings = new BindingCollection();
        private IListItem _value;
        private ImageView imageView;
        private ContextMenu menu;
        private Spinner spinner;
        private ProgressBar progressBar;
        private Panel progressBarPanel;
        /// <summary>
        /// Set when the menu opens and cleared 200 ms after it starts closing; while true,
        /// OnMouseUp ignores clicks.
        /// </summary>
        private bool Disabled { get; set; }

        /// <summary>
        /// Awaited on every click that gets past the early returns in OnMouseUp, so it must be
        /// assigned before the cell can be clicked.
        /// </summary>
        public Func<Task<bool>> CanMultiSave { get; set; }

        /// <summary>
        /// Assigns only on change and raises no PropertyChanged, unlike the selection properties.
        /// </summary>
        public PrilatixColumn PrilatixColumn
        {
            get => _prilatixColumn;
            set
            {
                if (_prilatixColumn != value)
                {
                    _prilatixColumn = value;
                }
            }
        }

        public PrilatixGrid PrilatixGrid { get; set; }

        public int Column { get; set; }

        public Action<IListItem> Delete { get; set; }

        /// <summary>
        /// A change flows into OnPropertyChanged, which recomputes Selected and RowSelected from
        /// this and GridSelectedRow.
        /// </summary>
        public int GridSelectedColumn
        {
            get => _gridSelectedColumn;
            set
            {
                if (_gridSelectedColumn != value)
                {
                    _gridSelectedColumn = value;
                    OnPropertyChanged();
                }
            }
        }

        public int GridSelectedRow
        {
            get => _gridSelectedRow;
            set
            {
                if (_gridSelectedRow != value)
                {
                    _gridSelectedRow = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    // Invoke runs OnLoadingChanged on the UI thread and waits for it, so the
                    // content swap is done before the setter returns, even when the setter is
                    // called from a background task.
                    Eto.Forms.Application.Instance.Invoke(() => OnLoadingChanged());
                }
            }
        }

        public bool IsVeltanorLoading
        {
            get => _isVeltanorLoading;
            set
            {
                if (_isVeltanorLoading != value)
                {
                    _isVeltanorLoading = value;
                    Eto.Forms.Application.Instance.Invoke(() => OnLoadingChanged());
                }
            }
        }

        public Action MultiSave { get; set; }

        public Action<IListItem> Refresh { get; set; }

        public int Row { get; set; }

        public bool RowSelected
        {
            get => _rowSelected;
            set
            {
                if (_rowSelected != value)
                {
                    _rowSelected = value;
                    OnPropertyChanged();
                }
            }
        }

        public Action<IListItem> Save { get; set; }

        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged();
                }
            }
        }

        public BindingCollection TempBindings
        {
            get
            {
                return _tempBindings;
            }
        }

        public IListItem Value
        {
            get => _value;
            set
            {
                // No equality check here: every assignment, even of the same object, queues an
                // icon refresh.
                _value = value;
                SetIcon();
            }
        }

        public CellSyncView()
        {
            InitLayout();
        }

        private void InitLayout()
        {
            // The pointer cursor marks the cell as clickable; imageView is the content whenever
            // nothing is loading.
            Padding = 4;
            Cursor = Cursors.Pointer;
            imageView = new ImageView();
            imageView.Style = "top";
            Content = imageView;
        }

        /// <summary>
        /// Attached to Closing, not Closed; the 200 ms delay keeps Disabled true for a short time,
        /// so clicks arriving in that window do nothing.
        /// </summary>
        private async void Menu_Closed(object sender, EventArgs e)
        {
            await Task.Delay(200);
            Disabled = false;
        }

        /// <summary>
        /// Precedence: Veltanor progress, then spinner, then icon. The spinner and the progress
        /// panel are each created once and reused; returning to the icon calls SetIcon again to
        /// refresh its image.
        /// </summary>
        private void OnLoadingChanged()
        {
            if (spinner == null)
                spinner = new Spinner() { Size = new Size(16, 16), Enabled = true };

            if (IsVeltanorLoading)
            {
                if (progressBar == null)
                {
                    progressBar = new ProgressBar
                    {
                        Indeterminate = true,
                        Style = "MaterialCircularProgressBar",
                        Value = 0,
                    };

                    progressBarPanel = new Panel() { Size = new Size(16, 16), Content = progressBar };
                }

                Content = progressBarPanel;
            }
            else if (IsLoading)
            {
                Content = spinner;
            }
            else
            {
                Content = imageView;
                SetIcon();
            }
        }

        /// <summary>
        /// Requests marked hidden_for_customer or not_for_customer get the internal colour; any
        /// other value resets to transparent. The guard assigns only when the colour differs.
        /// </summary>
        private void SetBackgroundColor()
        {
            if (Value is Request request)
            {
                if (request.hidden_for_customer == 1 || request.not_for_customer == 1)
                {
                    BackgroundColor = PrilatixColors.RequestInternal;
                    return;
                }
            }

            if (BackgroundColor != Colors.Transparent)
                BackgroundColor = Colors.Transparent;
        }

        /// <summary>
        /// AsyncInvoke queues the work, so the icon changes after the Value setter returns. Order:
        /// a failed auto-sync wins (red, tooltip is post_error), then New, then Edited (both
        /// yellow), else the icon is cleared. Values that are not IOfflineObject are cleared too.
        /// The background is recalculated every time.
        /// </summary>
        private void SetIcon()
        {
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                if (_value is IOfflineObject offlineObject)
                {
                    if (offlineObject.auto_sync_failed)
                    {
                        imageView.ToolTip = offlineObject.post_error;
                        imageView.Image = redIcon;
                    }
                    else if (offlineObject.mobile_sync == ObjectStatus.New)
                    {
                        imageView.ToolTip = Language.Translate("new_record") + "\n" + Language.Translate("prilatix_msg_not_synced_lbl");
                        imageView.Image = yellowIcon;
                    }
                    else if (offlineObject.mobile_sync == ObjectStatus.Edited)
                    {
                        imageView.ToolTip = Language.Translate("edited_record") + "\n" + Language.Translate("prilatix_msg_not_synced_lbl");
                        imageView.Image = yellowIcon;
                    }
                    else
                    {
                        imageView.Image = null;
                        imageView.ToolTip = null;
                    }
                }
                else
                {
                    imageView.ToolTip = null;
                    imageView.Image = null;
                }

                SetBackgroundColor();
            });
        }

        protected override async void OnMouseUp(MouseEventArgs e)
        {
            // Marked handled first, so the click does not reach parent controls. Loading, an open
            // menu, and Discussion or Approval values all exit before any menu is built.
            e.Handled = true;
            base.OnMouseUp(e);

            if (IsLoading || Disabled) return;

            if (Value is Discussion || Value is Approval)
                return;

            Disabled = true;

            // The menu and its Closing handler are created once; later clicks only clear and
            // rebuild its items.
            if (menu == null)
            {
                menu = new ContextMenu();
                menu.Closing += Menu_Closed;
            }
            else
                menu.Items.Clear();

            var name = Value?.Text;
            // Null when Value is not an offline object; every later check of offlineObject tests
            // for null or uses ?. first.
            var offlineObject = Value as IOfflineObject;
            if (offlineObject != null && offlineObject.mobile_sync == ObjectStatus.New)
                name = Language.Translate("prilatix_new_lbl");


            // A disabled header item naming the record; its image falls back to the object's own
            // 16px icon when the cell shows no sync icon.
            var n = new Command
            {
                Enabled = false,
                MenuText = name,
                Image = imageView.Image != null ? imageView.Image : offlineObject?.GetIcon("s16."),
            };

            var save = new Command((s, w) =>
            {
                Save?.Invoke(Value);
            })
            {
                MenuText = Language.Translate("save"),
                Image = ResourcesManager.GetImage("ico-save-gray"),
            };

            var refresh = new Command((s, w) =>
            {
                Refresh?.Invoke(Value);
            })
            {
                MenuText = Language.Translate("prilatix_browser_refresh"),
                Image = ResourcesManager.GetImage("ico-refresh"),
            };

            // Discard runs the same Refresh callback as the refresh item; only its text and image
            // differ.
            var revert = new Command((s, w) =>
            {
                Refresh?.Invoke(Value);
            })
            {
                MenuText = Language.Translate("prilatix_discard_lbl"),
                Image = ResourcesManager.GetImage("ico-revert"),
            };

            var delete = new Command((s, w) =>
            {
                Delete?.Invoke(Value);
            })
            {
                MenuText = Language.Translate("server_conflict_deleteBtn_lbl"),
                Image = ResourcesManager.GetImage("ico-button-close"),
            };

            menu.Items.Add(n, 0);

            // Conflict resolution is offered only for a CmdbCi that already exists (not New) and
            // failed auto-sync. Dialog width is min(1000, grid width − cell width − 10): a
            // 1200-wide grid with a 24-wide cell gives 1000, and an 800-wide grid gives 766.
            if (Value is CmdbCi ci && ci.mobile_sync != ObjectStatus.New && ci.auto_sync_failed)
            {
                var resolve = new Command((s, w) =>
                {
                    new ConflictDialog(ci, Math.Min(1000, PrilatixGrid.Width - Width - 10)).ShowRelativeTo(PrilatixGrid, new Point(Width, 10));
                })
                {
                    MenuText = Language.Translate("resolve_conflict"),
                    Image = ResourcesManager.GetImage("ico-resolve-conflict"),
                };
                menu.Items.Add(resolve, 0);
            }

            // Warehouse commands appear only when the config flag is on and the CI has no local
            // changes.
            if (Value is CmdbCi veltanorCi && PrilatixApp.Config.VeltanorWarehouse && veltanorCi.mobile_sync == ObjectStatus.Unmodified)
            {
                Command recalcShipment = new Command(async (s, w) =>
                {
                    try
                    {
                        // Sets the flag that swaps in the progress bar; the finally block always
                        // clears it, even when an exception ends the call, and then the icon
                        // returns.
                        IsVeltanorLoading = true;
                        var response = await new VeltanorService().RecalcShipment(veltanorCi.id);
                        // Results go to the nearest MainGridView ancestor; with no such parent,
                        // nothing is shown.
                        var parent = PrilatixGrid.FindParent<MainGridView>();

                        if (parent != null)
                        {
                            if (response.success)
                            {
                                parent.SuccessNotification = response.message;
                            }
                            else
                            {
                                parent.ErrorNotification = response.message;
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        IsVeltanorLoading = false;
                    }
                })
                {
                    MenuText = Language.Translate("recalc_shipment")
                };
                menu.Items.Add(recalcShipment, 0);

                Command changeCustomer = new Command((s, w) =>
                {
                    new VeltanorService().ChangeCustomer(veltanorCi.id);
                })
                {
                    MenuText = Language.Translate("change_customer")
                };
                menu.Items.Add(changeCustomer, 0);
            }

            menu.Items.Add(new SeparatorMenuItem());

            // Save is listed only for records with local changes, whether New or Edited.
            if (offlineObject != null && offlineObject.mobile_sync != ObjectStatus.Unmodified)
                menu.Items.Add(save, 0);

            // Offered only when all three notify-block values add up to 0, for example 0 + 0 + 0.
            // The command sets notify_block to 1 on the record before passing it to Save.
            if (offlineObject is Request request
                && request.mobile_sync != ObjectStatus.Unmodified
                && request.notify_block + request.notify_customer_block + request.notify_sms_block == 0)
            {
                var saveNotifyBlock = new Command((s, w) =>
                {
                    request.notify_block = 1;
                    Save?.Invoke(Value);
                })
                {
                    MenuText = Language.Translate("save_notify_blocked"),
                    Image = ResourcesManager.GetImage("ico-save-gray"),
                };
                menu.Items.Add(saveNotifyBlock, 0);
            }

            // Exactly one of three items is added: New gives delete, Edited gives discard, and
            // anything else, including non-offline values, gives refresh.
            if (offlineObject != null && offlineObject.mobile_sync == ObjectStatus.New)
                menu.Items.Add(delete, 0);

            else if (offlineObject != null && offlineObject.mobile_sync == ObjectStatus.Edited)
                menu.Items.Add(revert, 0);

            else
                menu.Items.Add(refresh, 0);


            // The menu is shown only after this check finishes. For a value that is not offline,
            // the save-all label is null.
            if (await CanMultiSave())
            {
                var multiSave = new Command((s, w) =>
                {
                    MultiSave?.Invoke();
                })
                {
                    MenuText = offlineObject?.GetSaveAllLbl(),
                    Image = ResourcesManager.GetImage("ico-multisave"),
                };

                menu.Items.Add(new SeparatorMenuItem());
                menu.Items.Add(multiSave, 0);
            }

            // Opens at the cell's bottom-left corner, just below it.
            menu.Show(this, new PointF(0, Height));
        }

        /// <summary>
        /// Raises the event first, then derives state. A cell is Selected only when both
        /// coordinates match: with Column 3 and Row 5, a grid selection of (3,5) sets Selected and
        /// RowSelected, and (4,5) sets only RowSelected. Setting Selected re-enters this method
        /// with "Selected", and that call updates the margin and border.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

            if (propertyName is "GridSelectedColumn" or "GridSelectedRow")
            {
                Selected = GridSelectedColumn == Column && GridSelectedRow == Row;
                RowSelected = GridSelectedRow == Row;
            }
            else if (propertyName is "Selected")
            {
                if (Selected)
                {
                    // A 1px margin goes with the 1px border, and both reset to 0 together.
                    this.Margin(1, 1, 1, 1);
                    this.SetBorder(PrilatixColors.CellSelectedNoEditMode, 1, 2);
                }
                else
                {
                    this.Margin(0, 0, 0, 0);
                    this.SetBorder(PrilatixColors.CellSelectedNoEditMode, 0, 0);
                }
            }
        }

        /// <summary>
        /// Detaches the handler and drops the menu; a later click after reload builds a new one.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            if (menu != null)
            {
                menu.Closing -= Menu_Closed;
                menu = null;
            }

            base.OnUnLoad(e);
        }

        public void UnbindTempBindings()
        {
            try
            {
                // Iterates over a copy, so removing each binding from the panel's Bindings cannot
                // change the sequence being looped over.
                List<IBinding> tempBindings = TempBindings.ToList();
                foreach (var tempBinding in tempBindings)
                {
                    tempBinding.Unbind();
                    Bindings.Remove(tempBinding);
                }
                tempBindings.Clear();
                tempBindings = null;
            }
            catch
            {
            }

            // Runs even when unbinding throws, so TempBindings always ends up empty.
            TempBindings.Clear();
        }

        /// <summary>
        /// Raised by OnPropertyChanged, which is called only by the setters of GridSelectedColumn,
        /// GridSelectedRow, RowSelected and Selected.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
