/*
 * Shows a record's attachment list as tiles and edits that same list in place when files are
 * picked, dropped or deleted. Every edit goes through Changed, which stores the list, redraws the
 * tiles on the UI thread, raises PropertyChanged for Attachments so a two-way binding takes the
 * list back, and then runs OnChangedAction. Deletions arrive as a broadcast through
 * NotificationManager.OnDeleteAttachment, and only the browser whose list holds the matching
 * attachment applies them. The handlers are attached in OnLoad and removed in OnUnLoad, so a
 * browser that is not loaded ignores clicks, drops and deletions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Views;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// The attachments of a record as tiles, with a button to add files; files may also be
    /// dropped on it. A deleted attachment leaves the list (HardDelete) or stays in it marked for
    /// deletion, so the next save removes it on the server.
    /// </summary>
    public class AttachmentBrowser : Panel, INotifyPropertyChanged
    {
        private readonly RoundedImageButton addButton;
        private readonly Label emptyLbl;
        private readonly FlexLayout tiles;
        private readonly Label titleLbl;
        /// <summary>
        /// The list handed in through Attachments, or null until one is set; AddFiles and
        /// OnDeleteAttachment change this same list when it exists instead of building a new one.
        /// </summary>
        private List<Attachment> _attachments;
        /// <summary>
        /// True only while the file dialog opened by the add button is showing.
        /// </summary>
        private bool _valueHasFocus;

        public event PropertyChangedEventHandler PropertyChanged;

        public AttachmentBrowser()
        {
            titleLbl = new Label
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = PrilatixColors.DefaultForeground,
                VerticalAlignment = VerticalAlignment.Center
            };
            addButton = new RoundedImageButton(4, false)
            {
                Image = ResourcesManager.GetImage("ico-add-file"),
                Text = Language.Translate("attachments"),
                TextColor = PrilatixColors.DefaultForeground,
                BackgroundColor = PrilatixColors.FieldBackground,
                Height = 30,
                Padding = new Padding(4, 2, 8, 2),
                Cursor = Cursors.Pointer
            };
            emptyLbl = new Label
            {
                Font = FormHelper.PoppinsItalic,
                TextColor = PrilatixColors.PlaceholderForeground,
                Text = Language.Translate("cm_no_items_filter")
            };
            tiles = new FlexLayout();

            // The first group holds the title, which takes the spare width, beside the add button
            // at its own size; the second holds the empty label above the tiles, which take the
            // spare height.
            var layout = new DynamicLayout { Padding = new Padding(10, 5), Spacing = new Size(10, 5) };
            layout.BeginVertical();
            layout.BeginHorizontal();
            layout.Add(titleLbl, true, false);
            layout.Add(addButton, false, false);
            layout.EndHorizontal();
            layout.EndVertical();
            layout.BeginVertical();
            layout.Add(emptyLbl, true, false);
            layout.Add(tiles, true, true);
            layout.EndVertical();

            Style = "DashedBorder";
            // Without AllowDrop the panel would not receive the DragEnter and DragDrop events
            // handled below.
            AllowDrop = true;
            Content = layout;
        }

        public List<Attachment> Attachments
        {
            get => _attachments;
            set
            {
                // A new list is stored and announced; the same list set again is only redrawn, so
                // a binding that pushes back a list changed in place still refreshes the tiles
                // without a second PropertyChanged.
                if (!ReferenceEquals(_attachments, value))
                {
                    _attachments = value;
                    LoadAttachmenets();
                    OnPropertyChanged();
                }
                else
                {
                    LoadAttachmenets();
                }
            }
        }

        /// <summary>
        /// Title shown above the tiles.
        /// </summary>
        public string Title
        {
            get => titleLbl.Text;
            set => titleLbl.Text = value;
        }

        /// <summary>
        /// Title of the image viewer opened from a tile.
        /// </summary>
        public string BrowserTitle { get; set; }

        public bool HardDelete { get; set; }

        /// <summary>
        /// Takes one file at a time.
        /// </summary>
        public bool SingleSelect { get; set; }

        /// <summary>
        /// Attachments of these internal categories are not shown.
        /// </summary>
        public string[] IgnoredCategories { get; set; }

        /// <summary>
        /// Runs after files were added or deleted.
        /// </summary>
        public Action OnChangedAction { get; set; }

        public bool ValueHasFocus
        {
            get => _valueHasFocus;
            set
            {
                if (_valueHasFocus != value)
                {
                    _valueHasFocus = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The attachments that are shown: not deleted, and not of an ignored category.
        /// </summary>
        public List<Attachment> GetFilteredAttachments()
        {
            // A null list gives an empty one and a null IgnoredCategories hides nothing;
            // attachments marked for deletion stay in the list but get no tile.
            return _attachments?
                .Where(arg => !arg.delete)
                .Where(arg => IgnoredCategories == null || !IgnoredCategories.Contains(arg.internal_category))
                .ToList() ?? new List<Attachment>();
        }

        /// <summary>
        /// Draws the tiles of the attachments again.
        /// </summary>
        public void LoadAttachmenets()
        {
            // Queued on the UI thread, so it may be called from any thread; the list is filtered
            // when the queued action runs, not when the call is made.
            Application.Instance.AsyncInvoke(() =>
            {
                tiles.Clear();
                var files = GetFilteredAttachments();
                foreach (var file in files)
                {
                    // Delete buttons follow Enabled, so a read-only browser shows its tiles
                    // without them.
                    tiles.AddControl(new AttachmentView { Browser = this, Attachment = file, IsBold = file.IsBold, DeleteButton = Enabled });
                }
                emptyLbl.Visible = files.Count == 0;
                // Example: with SingleSelect and one attachment shown the count is 1 and the
                // button hides; once that attachment is deleted the count is 0 and the button
                // shows again.
                addButton.Visible = Enabled && (!SingleSelect || files.Count == 0);
            });
        }

        public void Clear()
        {
            // Runs synchronously on the UI thread and only empties the view; the list itself and
            // the add button are left as they are.
            Application.Instance.Invoke(() =>
            {
                tiles.Clear();
                emptyLbl.Visible = true;
            });
        }

        /// <summary>
        /// Asks for files and adds them.
        /// </summary>
        public void PickFile()
        {
            var dialog = new OpenFileDialog { MultiSelect = !SingleSelect };
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                // With MultiSelect off only FileName is used, so a single-select pick hands over
                // exactly one path.
                AddFiles(dialog.MultiSelect ? dialog.Filenames : new[] { dialog.FileName });
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            addButton.Clicked += AddButton_Clicked;
            DragEnter += AttachmentBrowser_DragEnter;
            DragDrop += AttachmentBrowser_DragDrop;
            // The event is reached through the type, so every subscription made here is paired
            // with its removal in OnUnLoad.
            NotificationManager.OnDeleteAttachment += OnDeleteAttachment;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            addButton.Clicked -= AddButton_Clicked;
            DragEnter -= AttachmentBrowser_DragEnter;
            DragDrop -= AttachmentBrowser_DragDrop;
            NotificationManager.OnDeleteAttachment -= OnDeleteAttachment;
            base.OnUnLoad(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Redraws so the tiles' delete buttons and the add button follow the new Enabled
            // state.
            LoadAttachmenets();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void AddButton_Clicked(object sender, EventArgs e)
        {
            // PickFile returns only after the modal dialog closes, so the flag stays true for
            // exactly that time.
            ValueHasFocus = true;
            PickFile();
            ValueHasFocus = false;
        }

        /// <summary>
        /// New files are uploaded by their tiles; the list is handed on as changed.
        /// </summary>
        private void AddFiles(IEnumerable<string> paths)
        {
            // A disabled browser takes no files, whether they come from the dialog or from a drop.
            if (!Enabled)
            {
                return;
            }

            // A null list is replaced by a new one here; otherwise the bound list is extended in
            // place.
            var list = _attachments ?? new List<Attachment>();
            foreach (var path in paths.Where(File.Exists))
            {
                if (SingleSelect)
                {
                    // Each path first clears the shown entries, so of several dropped files only
                    // the last stays. Example: list [A], dropping B and C with HardDelete off
                    // leaves A and B marked for deletion and C shown.
                    foreach (var old in list.Where(arg => !arg.delete).ToList())
                    {
                        if (HardDelete)
                        {
                            list.Remove(old);
                        }
                        else
                        {
                            old.delete = true;
                        }
                    }
                }
                // The local path serves as both file name and download path; OnDeleteAttachment
                // finds such an entry by this name while it has no hash.
                list.Add(new Attachment
                {
                    filename = path,
                    downloadPath = path,
                    filesize = new FileInfo(path).Length
                });
            }
            // Called even when none of the paths exists, which redraws and reports the unchanged
            // list.
            Changed(list);
        }

        private void AttachmentBrowser_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.Uris != null)
            {
                // Only file URIs are taken, as local paths; AddFiles then skips paths that do not
                // exist.
                AddFiles(e.Data.Uris.Where(arg => arg.IsFile).Select(arg => arg.LocalPath));
            }
        }

        private void AttachmentBrowser_DragEnter(object sender, DragEventArgs e)
        {
            // Effects is left as it was otherwise, so a copy is offered only to an enabled browser
            // when the data carries URIs.
            if (Enabled && e.Data.ContainsUris)
            {
                e.Effects = DragEffects.Copy;
            }
        }

        /// <summary>
        /// The field is set before the redraw reads it, and the binding is told before
        /// OnChangedAction runs.
        /// </summary>
        private void Changed(List<Attachment> list)
        {
            _attachments = list;
            LoadAttachmenets();
            OnPropertyChanged(nameof(Attachments));
            OnChangedAction?.Invoke();
        }

        /// <summary>
        /// The attachment is found by its hash, or by its file name while it has none.
        /// </summary>
        private void OnDeleteAttachment(object sender, Attachment attachment)
        {
            if (_attachments == null || attachment == null)
            {
                return;
            }

            // FindIndex stops at the first match, so of two entries with the same hash or name
            // only the first is removed or marked.
            var pos = !string.IsNullOrEmpty(attachment.hash)
                ? _attachments.FindIndex(arg => arg.hash == attachment.hash)
                : _attachments.FindIndex(arg => arg.filename == attachment.filename);
            // The event reaches every loaded browser; one whose list lacks the attachment leaves
            // it alone.
            if (pos < 0)
            {
                return;
            }

            if (HardDelete)
            {
                _attachments.RemoveAt(pos);
            }
            else
            {
                _attachments[pos].delete = true;
            }
            // The list was already changed on the calling thread; the redraw and notifications run
            // synchronously on the UI thread through Changed.
            Application.Instance.Invoke(() => Changed(_attachments));
        }
    }
}
