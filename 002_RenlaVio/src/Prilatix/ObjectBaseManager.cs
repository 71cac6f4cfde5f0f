/*
 * Holds a form's cells grouped by section, loads an item into them and lays their views out in a
 * StackLayout. SetObject runs on a background task: it swaps RefItem, calls BulkInit, reloads
 * every cell and then raises ReloadViews. BulkInit builds the data sets once, then builds the
 * views and bulk-initializes each cell view. Init rebuilds the visible layout: it drops stack
 * items that match no section header and no enabled cell, then initializes the shown headers and
 * cells with a running index. Layout changes go through UIThread, and setting ReadOnly raises
 * PropertyChanged and refreshes every cell's enabled state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Prilatix;
using RenlaVio;
using Eto.Drawing;
using Eto.Forms;

namespace Prilatix
{
    public abstract class ObjectBaseManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing value for ReadOnly. Change it only through the property, so that the change
        /// notification and RefreshContent run.
        /// </summary>
        private bool _readOnly = false;

        public CancellationTokenSource CancelToken { get; set; }

        /// <summary>
        /// While this is true, every read of DropZone builds a new drop-zone cell. Init sets it
        /// back to false when it finishes.
        /// </summary>
        public bool ForceReload = false;

        /// <summary>
        /// Raised at the end of the SetObject task, after all cells have reloaded. It runs on the
        /// thread-pool thread that Task.Run uses, not on the UI thread.
        /// </summary>
        public event EventHandler ReloadViews;

        public int? TabId { get; set; }

        protected ObjectBaseManager(Panel controller, StackLayout layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        protected ObjectBaseManager() { }

        ~ObjectBaseManager() { }

        public enum DividerType
        {
            Text,
            Space
        }

        /// <summary>
        /// Static, so a single value is shared by every manager instance.
        /// </summary>
        public static FormCell.IView LastRefreshView { get; set; }

        public virtual DividerType SectionDivider { get { return DividerType.Text; } }

        /// <summary>
        /// Attachment cells keyed by attachment id, filled by processFiles and cleared by
        /// ResetFiles.
        /// </summary>
        protected Dictionary<string, FormCell> files = new Dictionary<string, FormCell>();

        /// <summary>
        /// Stays null until CacheFields takes a snapshot. Until then AllFields falls back to the
        /// live Cells.
        /// </summary>
        protected Dictionary<FormCell.Section, List<FormCell>> _allFields;

        #region FormSectionCells
        public abstract IListItem RefItem { get; protected set; }

        public abstract void InitViews();

        protected abstract void InitDataSets();

        /// <summary>
        /// The base returns false, so the data sets are built once and kept across SetObject calls
        /// unless a subclass asks for a rebuild.
        /// </summary>
        protected virtual bool ShoulInitDataSets(IListItem oldItem, IListItem newItem) { return false; }

        public virtual System.Threading.Tasks.Task SetObject(IListItem item, bool resetHasChanged = false)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                // This check runs before RefItem is replaced, so the subclass still sees the old
                // item next to the new one. A true answer clears the flag, and BulkInit then calls
                // InitDataSets again.
                if (DateSetsInited)
                {
                    DateSetsInited = !ShoulInitDataSets(RefItem, item);
                }

                RefItem = item;
                BulkInit();

                if (Cells != null)
                {
                    foreach (KeyValuePair<FormCell.Section, List<FormCell>> cellPair in Cells)
                    {
                        foreach (FormCell cell in cellPair.Value)
                        {
                            // The change flag is cleared before Reload, so values loaded from the
                            // new item do not count as user edits.
                            if (resetHasChanged)
                            {
                                cell.ViewHasChangedValue = false;
                            }
                            var enabled = cell.IsEnabled;
                            cell.Reload();
                        }
                    }
                }

                ReloadViews?.Invoke(this, System.EventArgs.Empty);
            });
        }

        /// <summary>
        /// Clears the change flag on every cell. Nothing happens while Cells is null.
        /// </summary>
        public void ResetHasChanged()
        {
            if (Cells != null)
            {
                foreach (KeyValuePair<FormCell.Section, List<FormCell>> cellPair in Cells)
                {
                    foreach (FormCell cell in cellPair.Value)
                    {
                        cell.ViewHasChangedValue = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false if any enabled cell fails CheckIsRequiredFieldValid; disabled cells never
        /// count. The loop does not stop at the first failure, so every cell's check runs. A null
        /// Cells yields true.
        /// </summary>
        public bool CheckRequiredFields()
        {
            var valid = true;

            if (Cells != null)
            {
                foreach (KeyValuePair<FormCell.Section, List<FormCell>> cellPair in Cells)
                {
                    foreach (FormCell cell in cellPair.Value)
                    {
                        if (!cell.CheckIsRequiredFieldValid() && cell.IsEnabled)
                        {
                            valid = false; ;
                        }
                    }
                }
            }
            return valid;
        }

        /// <summary>
        /// Uses the same rule as CheckRequiredFields but returns the titles, each followed by a
        /// newline. Two failing cells "Name" and "Date" give "Name\nDate\n", and an empty string
        /// means everything is valid.
        /// </summary>
        public string GetInvalidRequiredFields()
        {
            var invalidFields = "";
            if (Cells != null)
            {
                foreach (KeyValuePair<FormCell.Section, List<FormCell>> cellPair in Cells)
                {
                    foreach (FormCell cell in cellPair.Value)
                    {
                        if (!cell.CheckIsRequiredFieldValid() && cell.IsEnabled)
                        {
                            invalidFields += cell.Title + "\n";
                        }
                    }
                }
            }
            return invalidFields;
        }

        /// <summary>
        /// Default column limit is 4. The base ArrangeLayout below does nothing.
        /// </summary>
        public virtual int MaxFormSectionCols { get { return 4; } }

        public virtual void ArrangeLayout(int maxCols, bool isListingPanel) { }

        public Dictionary<FormCell.Section, List<FormCell>> Cells { get; protected set; }
        /// <summary>
        /// Returns the snapshot once CacheFields has taken one, otherwise the live Cells.
        /// </summary>
        public Dictionary<FormCell.Section, List<FormCell>> AllFields { get { return _allFields ?? Cells; } protected set => _allFields = value; }
        public Dictionary<FormCell.Section, List<FormCell>> InitedCells { get; private set; }

        protected virtual bool ShowHeader { get { return true; } }

        public event EventHandler<string> TitleChanged;

        /// <summary>
        /// Copies only once, and only when Cells is set and no snapshot exists yet. The dictionary
        /// is new but the List values are the same objects, so edits inside a section's list still
        /// show through; only sections added to or removed from Cells do not.
        /// </summary>
        protected void CacheFields()
        {
            if (Cells != null && _allFields == null)
            {
                _allFields = Cells.Select(x => new KeyValuePair<FormCell.Section, List<FormCell>>(x.Key, x.Value)).ToDictionary(t => t.Key, t => t.Value);
            }
        }

        protected void OnTitleChanged(string str)
        {
            TitleChanged?.Invoke(this, str);
        }

        /// <summary>
        /// Application.Instance.Invoke runs the action on the UI thread and waits for it, so the
        /// removals in Init happen in the order they are queued.
        /// </summary>
        protected void UIThread(Action action)
        {
            Application.Instance.Invoke(action);
        }

        /// <summary>
        /// After this, the next processFiles call creates a cell again for every attachment.
        /// </summary>
        public void ResetFiles()
        {
            files = new Dictionary<string, FormCell>();
        }

        public bool ForceReloadViewsInFormSection { get; set; }

        /// <summary>
        /// Does nothing without a controller. It skips attachments flagged delete and ids already
        /// cached, then appends each cached file cell to the TitleHeader list in Cells. That lookup
        /// throws if Cells has no TitleHeader key. RefreshContent is handed to each file cell as
        /// its callback.
        /// </summary>
        protected void processFiles(List<Attachment> _files)
        {
            if(controller != null)
            {
                foreach (var f in _files)
                {
                    if (!f.delete)
                    {
                        if (!files.ContainsKey(f.id))
                        {
                            files.Add(f.id, FileManager.GetFileCell(controller, layout, _files, f, RefreshContent, true));
                        }
                    }
                }

                foreach (var f in files)
                {
                    Cells[TitleHeader].Add(f.Value);
                }
            }

        }

        /// <summary>
        /// A null dictionary gives an empty list. If ToList throws while enumerating, for example
        /// because the dictionary changed on another thread, it calls itself again for a fresh
        /// copy.
        /// </summary>
        private List<KeyValuePair<FormCell.Section, List<FormCell>>> getDicAsList(Dictionary<FormCell.Section, List<FormCell>> dic)
        {
            if (dic == null)
            {
                return new List<KeyValuePair<FormCell.Section, List<FormCell>>>();
            }

            try
            {
                return dic.ToList();
            }
            catch
            {
                return getDicAsList(dic);
            }
        }

        /// <summary>
        /// Walks a copied list of sections, so changes to Cells do not break the outer loop. Each
        /// cell is reloaded, its view is enabled exactly when ReadOnly is false, and its title is
        /// refreshed.
        /// </summary>
        public virtual void RefreshContent()
        {
            foreach (KeyValuePair<FormCell.Section, List<FormCell>> cellPair in getDicAsList(Cells))
            {
                foreach (FormCell cell in cellPair.Value)
                {
                    cell.Reload();

                    var enabled = cell.IsEnabled;
                    cell.ViewEnabled = !ReadOnly;
                    cell.RefreshTitle();
                }
            }
        }

        /// <summary>
        /// The setter acts only on a real change. OnPropertyChanged then calls RefreshContent, so
        /// cells follow the new state at once.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return _readOnly;
            }
            set
            {
                if(_readOnly != value)
                {
                    _readOnly = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// True for the duration of BulkInit and Init. Init returns at once when it is already set,
        /// so a nested call is ignored.
        /// </summary>
        public bool Loading { get; protected set; }
        /// <summary>
        /// While false, the next BulkInit or Init calls InitDataSets first.
        /// </summary>
        public bool DateSetsInited { get; set; }
        public EventHandler InitFinneshed { get; set; }

        /// <summary>
        /// Cells must be non-null once InitViews returns, because the loop below does not check for
        /// null. InitFinneshed fires only after every cell view has been bulk-initialized.
        /// </summary>
        public virtual void BulkInit()
        {
            Loading = true;

            if (!DateSetsInited)
            {
                InitDataSets();

                DateSetsInited = true;
            }

            InitViews();

            foreach (KeyValuePair<FormCell.Section, List<FormCell>> cellPair in Cells)
            {
                foreach (FormCell cell in cellPair.Value)
                {
                    cell.View?.BulkInit();
                }
            }

            Loading = false;

            InitFinneshed?.Invoke(this, new System.EventArgs());

        }

        public virtual void Init()
        {
            if (Loading) { return; }
            Loading = true;

            if (!DateSetsInited)
            {
                InitDataSets();

                DateSetsInited = true;
            }

            InitViews();

            // Counts the headers and cells shown so far. Each Init call receives the next position
            // in display order.
            var viewIndex = 0;

            // For this subclass the whole layout is cleared first, so every item is added again.
            if (this is RequestDiscussionManager)
            {
                UIThread(() =>
                {
                    layout.Items.Clear();
                });
            }

            var itemCounter = 0;

            var itemIndexesForRemove = new List<int>();

            // Records the position of each stack item whose control ID matches no section-header
            // layout and no enabled cell layout.
            foreach (StackLayoutItem _item in layout.Items)
            {
                if (!Cells.Any(arg1 => (arg1.Key.View as RenlaVio.Cell) is RenlaVio.Cell cell && cell.Layout.ID == _item.Control.ID || arg1.Value.Any(arg => arg.IsEnabled && arg.View is RenlaVio.Cell cell1 && cell1.Layout.ID == _item.Control.ID))) { itemIndexesForRemove.Add(itemCounter); }
                itemCounter++;
            }

            // Removing from the highest index down keeps the remaining indexes valid. With 1 and
            // 3, removing 3 first leaves item 1 in place, whereas removing 1 first would shift the
            // old item 3 to index 2.
            itemIndexesForRemove = itemIndexesForRemove.OrderByDescending(i => i).ToList();

            foreach (var _item in itemIndexesForRemove)
            {
                UIThread(() =>
                {
                    // Guards against the layout having fewer items by the time the action runs.
                    if (layout.Items.Count > _item)
                    {
                        layout.Items.RemoveAt(_item);
                    }
                });
            }

            foreach (KeyValuePair<FormCell.Section, List<FormCell>> cellPair in Cells)
            {
                // A header is shown only when ShowHeader is true, the section's Show flag is set
                // and at least one of its cells is enabled. Otherwise the header's layout is taken
                // out of its parent StackLayout.
                if (ShowHeader && cellPair.Key.Show && cellPair.Value != null && cellPair.Value.Any(arg => arg.IsEnabled))
                {
                    cellPair.Key.View.Init(viewIndex);
                    viewIndex++;
                }
                else if (cellPair.Key.View is RenlaVio.Cell headerCell && headerCell.Layout.Parent is Eto.Forms.Container cont && cont is StackLayout headerStack)
                {
                    UIThread(() =>
                    {
                        var counter2 = 0;
                        // Removes only the first item whose control ID matches the header layout.
                        foreach (StackLayoutItem _item in headerStack.Items)
                        {
                            if (_item.Control.ID == headerCell.Layout.ID)
                            {
                                headerStack.Items.RemoveAt(counter2);
                                break;
                            }
                            counter2++;
                        }
                    });
                }

                foreach (FormCell cell in cellPair.Value)
                {
                    // Enabled cells not flagged for removal take the next index. Every other cell
                    // has its layout removed from the parent StackLayout, if that parent is one.
                    if (cell.IsEnabled && !cell.ShouldRemoveFromSuperView)
                    {
                        cell.View.Init(viewIndex);
                        viewIndex++;
                    }
                    else
                    {
                        if (cell.View is RenlaVio.Cell cell1 && cell1.Layout.Parent is Eto.Forms.Container _cont && _cont is StackLayout _stackLayout)
                        {
                            UIThread(() =>
                            {
                                var counter2 = 0;
                                foreach (StackLayoutItem _item in _stackLayout.Items)
                                {
                                    if (_item.Control.ID == cell1.Layout.ID)
                                    {
                                        _stackLayout.Items.RemoveAt(counter2);
                                        break;
                                    }
                                    counter2++;
                                }
                            });
                        }
                    }

                    // The cell's ReadOnly delegate gets the current ViewEnabled and returns the
                    // value to use, applied after the view is initialized.
                    if(cell.ReadOnly != null)
                    {
                        cell.ViewEnabled = cell.ReadOnly(cell.ViewEnabled);
                    }
                }
            }

            // The style is cleared and then set again, so the value really changes even when it
            // was already "cycleFocus".
            UIThread(() =>
            {
                layout.Style = "";
                layout.Style = "cycleFocus";
            });

            // Cleared here so later DropZone reads reuse the cell built during this pass.
            ForceReload = false;
            Loading = false;
        }

        /// <summary>
        /// Unlike GetInvalidRequiredFields, this reads the IsRequiredFieldValid property,
        /// lowercases the titles and needs Cells to be non-null.
        /// </summary>
        public string CheckReqFields()
        {
            var invalidFields = "";
            foreach (KeyValuePair<FormCell.Section, List<FormCell>> cellPair in Cells)
            {
                foreach (FormCell cell in cellPair.Value)
                {
                    if (cell.IsEnabled && !cell.IsRequiredFieldValid)
                    {
                        invalidFields += cell.Title.ToLower() + "\n";
                    }
                }
            }

            return invalidFields;
        }

        /// <summary>
        /// Created on first access from this manager's controller and layout.
        /// </summary>
        protected CustomPropertyCells CustomCells
        {
            get
            {
                if (_customCells == null)
                {
                    _customCells = new CustomPropertyCells(controller, layout);
                }
                return _customCells;
            }
        }

        /// <summary>
        /// The getter never returns null, so this always calls ResetCache, creating the instance
        /// first if needed.
        /// </summary>
        public void ResetCustomCell()
        {
            CustomCells?.ResetCache();
        }

        /// <summary>
        /// Shows a modal information box with only an OK button.
        /// </summary>
        public void ShowAlertMsg(string msg, string title = "")
        {
            global::Eto.Forms.MessageBox.Show(msg, title, MessageBoxButtons.OK, MessageBoxType.Information);
        }

        #endregion

        #region FormSectionHeaders
        CustomPropertyCells _customCells;
        Panel controller;
        StackLayout layout;
        /// <summary>
        /// Created on first access with a CellHeader view and reused until Dispose clears it.
        /// processFiles adds the file cells to this section.
        /// </summary>
        public FormCell.Section TitleHeader
        {
            get
            {
                if (_titleHeader == null)
                {
                    _titleHeader = new FormCell.Section(0, false, "")
                    {
                        View = new CellHeader(controller, layout)
                    };
                }

                return _titleHeader;
            }
        }
        FormCell.Section _titleHeader;

        /// <summary>
        /// Like TitleHeader, but the title text is looked up through Language.Translate.
        /// </summary>
        public FormCell.Section ParticipantsHeader
        {
            get
            {
                if (_participantsHeader == null)
                {
                    _participantsHeader = new FormCell.Section(1, true, Language.Translate("prilatix_default_participants"))
                    {
                        View = new CellHeader(controller, layout)
                    };
                }

                return _participantsHeader;
            }
        }
        FormCell.Section _participantsHeader;

        public FormCell.Section PropertiesHeader
        {
            get
            {
                if (_propertiesHeader == null)
                {
                    _propertiesHeader = new FormCell.Section(1, true, Language.Translate("prilatix_default_properties"))
                    {
                        View = new CellHeader(controller, layout)
                    };
                }

                return _propertiesHeader;
            }
        }
        FormCell.Section _propertiesHeader;

        public FormCell.Section TermsHeader
        {
            get
            {
                if (_termsHeader == null)
                {
                    _termsHeader = new FormCell.Section(1, true, Language.Translate("prilatix_default_terms"))
                    {
                        View = new CellHeader(controller, layout)
                    };
                }

                return _termsHeader;
            }
        }
        FormCell.Section _termsHeader;

        public FormCell.Section Attachments
        {
            get
            {
                if (_attachments == null)
                {
                    _attachments = new FormCell.Section(1, true, Language.Translate("req_fulfillments_files_lbl"))
                    {
                        View = new CellHeader(controller, layout)
                    };
                }

                return _attachments;
            }
        }
        FormCell.Section _attachments;

        /// <summary>
        /// Rebuilt when missing or while ForceReload is set. The cell is always enabled and not
        /// required, its load and save do nothing, and its view passes dropped paths to
        /// AddFileAction.
        /// </summary>
        protected FormCell DropZone
        {
            get
            {
                if (_dropZone == null || ForceReload)
                {
                    _dropZone = new FormCell(controller)
                    {
                        Enabled = () => true,
                        FieldValue = () => 1,
                        Required = false,
                        LoadAction = obj => { },
                        SaveAction = obj => { },
                         View = new CellFileDropTarget(controller, layout, AddFileAction)
                    };
                }

                return _dropZone;
            }
        }
        FormCell _dropZone;

        /// <summary>
        /// The base ignores the path; subclasses decide what a dropped file does.
        /// </summary>
        protected virtual void AddFileAction(string path) { }

        #endregion

        /// <summary>
        /// Disposes the drop zone and forgets the cached headers, so the next access recreates them
        /// with new views. Cell views in Cells are left alone; Dispose_v2 handles those.
        /// </summary>
        public virtual void Dispose()
        {
            if (_dropZone != null)
            {
                _dropZone.Dispose();
                _dropZone = null;
            }

            _attachments = null;
            _termsHeader = null;
            _propertiesHeader = null;
            _participantsHeader = null;
            _titleHeader = null;
        }

        /// <summary>
        /// Disposes the view of every cell in Cells, skipping null cells and null views.
        /// </summary>
        public void Dispose_v2()
        {
            if (Cells != null)
            {
                foreach (KeyValuePair<FormCell.Section, List<FormCell>> cellPair in Cells)
                {
                    foreach (FormCell cell in cellPair.Value)
                    {
                        cell?.View?.Dispose();
                    }
                }
            }
        }

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name. For ReadOnly, every cell is
        /// refreshed after listeners are notified.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            if (propertyName == nameof(ReadOnly))
            {
                RefreshContent();
            }
        }
        #endregion
    }
}
