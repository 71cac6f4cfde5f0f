/*
 * Provides a drop area that turns dropped, pasted or browsed files into local paths and passes
 * each to the addFileAction callback given at construction. A caption label and an expanding panel
 * both accept drags and clicks through the same handlers. A zero-size text box takes focus on
 * click so a keyboard paste can be caught, and its text is never allowed to change. Drops and
 * pastes go through PasteFiles, while a left click opens a file dialog instead. When the cell is
 * disabled, clicks, pastes and drops do nothing.
 */
using System;
using System.IO;
using Prilatix;
using Prilatix.EventArgs;
using Eto.Forms;

namespace RenlaVio
{
    public class CellFileDropTarget : Cell
    {
        private TextBox _dropZone;

        private Label _label;

        private Panel _stackLayout;

        /// <summary>
        /// Receives each accepted file path; when it is null, files are silently not added.
        /// </summary>
        private Action<string> addFileAction;

        public override object Data { get; set; }

        public override EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        /// <summary>
        /// Ignores the title; the caption comes from the translated drop-zone text.
        /// </summary>
        public override string ViewTitle
        {
            set
            {
            }
        }

        /// <summary>
        /// Invisible focus target. Cancelling TextChanging keeps it empty, and KeyDown hands key
        /// presses to FormHelper.PasteCommand with a callback that pastes the clipboard URIs.
        /// </summary>
        private TextBox DropZone
        {
            get
            {
                if (_dropZone == null)
                {
                    _dropZone = new TextBox
                    {
                        TextAlignment = TextAlignment.Center,
                        BackgroundColor = headerBackgroud,
                        TextColor = ColorHelper.CdeskDark,
                        AllowDrop = true,
                        ShowBorder = false,
                        Width = 0,
                        Height = 0
                    };
                    _dropZone.TextChanging += delegate (object sender, TextChangingEventArgs e)
                    {
                        e.Cancel = true;
                    };
                    _dropZone.KeyDown += delegate (object sender, KeyEventArgs e)
                     {
                         if (!Enabled)
                         {
                             return;
                         }
                         FormHelper.PasteCommand(e, delegate
                         {
                             PasteFiles(Clipboard.Instance.Uris);
                         });
                     };
                }
                return _dropZone;
            }
        }

        private Label Label
        {
            get
            {
                if (_label == null)
                {
                    _label = new Label
                    {
                        TextAlignment = TextAlignment.Center,
                        BackgroundColor = headerBackgroud,
                        Text = Language.Translate("cdesk_files_dropZone"),
                        TextColor = ColorHelper.CdeskDark,
                        AllowDrop = true
                    };
                    _label.DragDrop += _label_DragDrop;
                    _label.DragEnter += _label_DragEnter;
                    _label.DragOver += _label_DragOver;
                    _label.MouseUp += _label_MouseUp;
                }
                return _label;
            }
        }

        /// <summary>
        /// Expanding panel under the caption, wired to the same drag and click handlers so the
        /// whole box reacts, not only the text.
        /// </summary>
        private Panel StackLayout
        {
            get
            {
                if (_stackLayout == null)
                {
                    _stackLayout = new Panel
                    {
                        BackgroundColor = headerBackgroud,
                        AllowDrop = true
                    };
                    _stackLayout.DragDrop += _label_DragDrop;
                    _stackLayout.DragEnter += _label_DragEnter;
                    _stackLayout.DragOver += _label_DragOver;
                    _stackLayout.MouseUp += _label_MouseUp;
                }
                return _stackLayout;
            }
        }

        public CellFileDropTarget(Panel context, StackLayout parent, Action<string> addFileAction) : base(context, parent)
        {
            this.addFileAction = addFileAction;
        }

        /// <summary>
        /// Fixes the cell height at 100 and adds the hidden text box without letting it expand. It
        /// then adds a box whose dark outer background shows through its 1 px padding as a frame
        /// around the caption and panel.
        /// </summary>
        public override void InitView()
        {
            Layout.Height = 100;
            Layout.Padding = new Eto.Drawing.Padding(30, 10, 30, 5);
            Layout.Add(DropZone, false, false);
            Layout.Add(new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items =
                {
                    Label,
                    new StackLayoutItem
                    {
                        Control = StackLayout,
                        Expand = true,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch
                    }
                },
                Padding = new Eto.Drawing.Padding(1),
                AllowDrop = false,
                BackgroundColor = ColorHelper.CdeskDark
            }, true, true);
        }

        /// <summary>
        /// Drop handler shared by the caption and the panel; dropped URIs go through the same
        /// checks as pasted ones.
        /// </summary>
        private void _label_DragDrop(object sender, DragEventArgs e)
        {
            PasteFiles(e.Data.Uris);
        }

        /// <summary>
        /// Allowing move, copy and link on both enter and over means the drop is accepted whichever
        /// of these effects the source offers.
        /// </summary>
        private void _label_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = (DragEffects.Move | DragEffects.Copy | DragEffects.Link);
        }

        private void _label_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = (DragEffects.Move | DragEffects.Copy | DragEffects.Link);
        }

        /// <summary>
        /// A right click offers a paste entry, enabled only when the clipboard holds at least one
        /// URI. A left click opens a file dialog and passes the chosen name to addFileAction,
        /// logging any exception it throws. Focusing DropZone first lets a following keyboard paste
        /// reach it.
        /// </summary>
        private void _label_MouseUp(object sender, MouseEventArgs e)
        {
            if (!Enabled)
            {
                return;
            }
            DropZone.Focus();
            if (e.Buttons == MouseButtons.Alternate)
            {
                new ContextMenu
                {
                    Items =
                    {
                        {
                            new Command((s2, e2) => PasteFiles(Clipboard.Instance.Uris))
                            {
                                MenuText = Language.Translate("cdesk_paste"),
                                Enabled = (Clipboard.Instance.Uris != null && Clipboard.Instance.Uris.Length != 0)
                            }
                        }
                    }
                }.Show();
            }
            if (e.Buttons == MouseButtons.Primary)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    CheckFileExists = false
                };
                openFileDialog.ShowDialog(context);
                try
                {
                    // Only a non-empty FileName reaches addFileAction.
                    if (!string.IsNullOrEmpty(openFileDialog.FileName) && addFileAction != null)
                    {
                        addFileAction(openFileDialog.FileName);
                    }
                }
                catch (System.Exception ex)
                {
                    PrilatixLogger.Log("", ex);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Converts each URI that has a local path through the application's pasteboard conversion
        /// and hands the resulting file path to addFileAction. Entries without a local path are
        /// skipped. An exception on one entry is logged, and the loop moves on to the next entry.
        /// </summary>
        private void PasteFiles(Uri[] uris)
        {
            if (!Enabled)
            {
                return;
            }
            if (uris != null)
            {
                foreach (Uri uri in uris)
                {
                    if (!string.IsNullOrEmpty(uri.LocalPath))
                    {
                        try
                        {
                            string text = PrilatixApplication.PrilatixInstance.ConvertUrlFromPasteboard(uri.LocalPath);
                            // Throws if the path does not exist; such an entry is logged and
                            // skipped.
                            System.IO.FileAttributes attributes = File.GetAttributes(text);
                            if (attributes.HasFlag(System.IO.FileAttributes.Directory))
                            {
                                return;
                            }
                            if (text != Path.GetDirectoryName(text) && addFileAction != null)
                            {
                                addFileAction(text);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            PrilatixLogger.Log("", ex);
                        }
                    }
                }
            }
        }
    }
}
