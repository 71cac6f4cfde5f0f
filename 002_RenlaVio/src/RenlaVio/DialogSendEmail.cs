/*
 * Builds and runs a window for writing and sending one e-mail. The constructor sets Content to
 * Root, and Root's getter builds every section through lazily created properties. Each property
 * keeps its control in a backing field, so later access returns the same instance. Attachments
 * come from the add button, drag and drop, and pasting. All three routes go through AddFiles or
 * AddFile into the shared files list, and each file also gets a chip in the files panel. Send
 * reads the editor body asynchronously, checks the recipients and the SetCompanyId hook, and posts
 * on a worker task. UI updates are marshalled back through Application.Instance.Invoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;

namespace RenlaVio
{
    /// <summary>
    /// Writes a new e-mail: recipients picked from the users or typed as addresses, a subject, an
    /// HTML body with an optional signature of the user, and attached files. Sending posts the
    /// e-mail to ApiPath and then syncs the e-mails.
    /// </summary>
    public class DialogSendEmail : Dialog
    {
        protected Color backgroundColor = ColorHelper.White;
        protected Color accentColor = ColorHelper.CdeskOrange;
        /// <summary>
        /// One Email instance is kept for the dialog's lifetime. Each Send overwrites its subject,
        /// text, files and recipients before posting.
        /// </summary>
        protected Email email;
        protected ApiSelectBase _recepientSelect;
        protected StackLayout _root;
        protected Spinner spinner = new Spinner { Size = new Size(16, 16), Visible = false };

        /// <summary>
        /// Send assigns this same list to email.files, so removing a chip also removes the
        /// attachment from what is posted.
        /// </summary>
        private readonly List<Attachment> files = new List<Attachment>();
        private StackLayout _toolbar;
        private StackLayout _senderLayout;
        private StackLayout _recepientLayout;
        private StackLayout _filesLayout;
        private WrapPanel _filesSelect;
        private StackLayout _signatureLayout;
        private DropDown _signatureSelect;
        private StackLayout _subjectLayout;
        private TextBox _subjectTextBox;
        private HtmlEditor _htmlEditor;
        /// <summary>
        /// Set only once the required fields have passed their check, and cleared on the UI thread
        /// when the post finishes. While it is true, further Send clicks return at once.
        /// </summary>
        private bool sending;
        private readonly Spinner sendSpinner = new Spinner { Size = new Size(16, 16), Visible = false };

        public DialogSendEmail()
        {
            email = new Email();
            Title = TitleStr;
            Owner = PrilatixApplication.PrilatixInstance.Form;
            ShowInTaskbar = true;
            Resizable = true;
            MinimumSize = new Size(800, 600);
            ClientSize = new Size(1024, 768);
            BackgroundColor = backgroundColor;
            // Assigning Root here forces every section to be built in the constructor, including
            // _filesSelect. AddFile relies on that field existing before any file is added.
            Content = Root;

            KeyDown += (sender, e) =>
            {
                // Pasting while the dialog has focus attaches the clipboard's file URIs, through
                // the same path as drag and drop.
                FormHelper.PasteCommand(e, () => AddFiles(Clipboard.Instance.Uris));
            };
        }

        /// <summary>
        /// Used both for the window title and for the toolbar heading.
        /// </summary>
        protected virtual string TitleStr => Language.Translate("new_message");

        /// <summary>
        /// Address that the e-mail is posted to.
        /// </summary>
        protected virtual string ApiPath => "api/email/send";

        /// <summary>
        /// Sets the company of the e-mail; false stops sending. A plain e-mail needs none.
        /// </summary>
        protected virtual bool SetCompanyId()
        {
            // Hook checked by Send before posting. Returning false shows the required-fields
            // warning and nothing is sent.
            return true;
        }

        protected virtual ApiSelectBase RecepientSelect
        {
            get
            {
                if (_recepientSelect == null)
                {
                    // Recipients can be picked from the query results or typed in. For both kinds,
                    // the address ends up in the item's value field, which is what Send reads.
                    _recepientSelect = new ApiSelectQuery(true)
                    {
                        AllowDuplicates = false,
                        AllowMultipleTokens = true,
                        SupportNewRecords = true,
                        AddNewRecord = arg =>
                        {
                            // Typed text becomes a recipient only if IsValidEmail accepts it.
                            // Returning null rejects the token.
                            if (string.IsNullOrEmpty(arg) || !IsValidEmail(arg))
                                return null;
                            return new InovaObject { id = arg, value = arg };
                        },
                        DbParams = new[]
                        {
                            "User",
                            "id, email as value",
                            "status='A' and length(email) > 0  and id",
                            "status='A' and email",
                            "ORDER BY email ASC",
                        },
                        MaxWidth = 500
                    };
                    // Starts with an empty selection, so SelectedItems is a list from the start.
                    _recepientSelect.SelectedItems = new List<InovaObject>();
                    _recepientSelect.ControlLayout.MinimumSize = new Size(0, 20);
                    _recepientSelect.DropDownOpening += (s, e) =>
                    {
                        SubjectTextBox.Focus();
                    };
                }
                return _recepientSelect;
            }
        }

        protected virtual StackLayout Root
        {
            get
            {
                if (_root == null)
                {
                    // Sections are stacked top to bottom, with a one-pixel separator between each
                    // pair. The 10-pixel spacer sits above the editor, and the editor's Expand
                    // lets it take the remaining height.
                    _root = new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Top,
                        Padding = new Padding(10, 5),
                        BackgroundColor = backgroundColor,
                        Items =
                        {
                            Toolbar,
                            Separator(),
                            SenderLayout,
                            Separator(),
                            RecepientLayout,
                            Separator(),
                            FilesLayout,
                            Separator(),
                            SignatureLayout,
                            Separator(),
                            SubjectLayout,
                            Separator(),
                            new StackLayoutItem
                            {
                                Control = new Panel { BackgroundColor = backgroundColor, Height = 10 },
                                HorizontalAlignment = HorizontalAlignment.Stretch
                            },
                            new StackLayoutItem
                            {
                                Control = HtmlEditor,
                                Expand = true
                            },
                        }
                    };

                    // Files dropped anywhere on the root layout are attached through
                    // Handle_DragDrop.
                    _root.DragDrop += Handle_DragDrop;
                    _root.AllowDrop = true;
                    // Accepting move, copy and link lets the platform allow the drop, whichever
                    // effect the source offers.
                    _root.DragEnter += (object sender, DragEventArgs e) =>
                    {
                        e.Effects = DragEffects.Move | DragEffects.Copy | DragEffects.Link;
                    };
                }
                return _root;
            }
        }

        protected StackLayout Toolbar
        {
            get
            {
                // The title label is added with expand set, so it pushes the spinner and the two
                // buttons to the right edge.
                return _toolbar ?? (_toolbar = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Padding = new Padding(0, 5),
                    Spacing = 10,
                    BackgroundColor = backgroundColor,
                    Items =
                    {
                        new StackLayoutItem(new Label
                        {
                            Text = TitleStr,
                            Font = FormHelper.SectionTitleFont,
                            TextColor = ColorHelper.CdeskDark
                        }, true),
                        sendSpinner,
                        new Button((sender, e) => Send())
                        {
                            Text = Language.Translate("send"),
                            BackgroundColor = accentColor,
                            TextColor = ColorHelper.White,
                            Style = "rounded"
                        },
                        new Button((sender, e) => Close())
                        {
                            Text = Language.Translate("prilatix_default_close"),
                            BackgroundColor = ColorHelper.White,
                            TextColor = ColorHelper.CdeskDark,
                            Style = "rounded"
                        }
                    }
                });
            }
        }

        protected StackLayout SenderLayout
        {
            get
            {
                // Shows the signed-in user's address. With no user, the null-conditional leaves
                // the label text null.
                return _senderLayout ?? (_senderLayout = Row("cdesk_default_from",
                    new StackLayoutItem(new Label
                    {
                        Text = PrilatixApp.Config.User?.email,
                        TextColor = ColorHelper.AdamS_HintColor,
                        VerticalAlignment = VerticalAlignment.Center
                    }, true)));
            }
        }

        protected StackLayout RecepientLayout
        {
            get
            {
                // The recipient select's ControlLayout fills the rest of the row.
                return _recepientLayout ?? (_recepientLayout = Row("cdesk_default_recipients",
                    new StackLayoutItem(RecepientSelect.ControlLayout, true)));
            }
        }

        protected StackLayout FilesLayout
        {
            get
            {
                if (_filesLayout == null)
                {
                    var addFile = new ImageView
                    {
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa.small16.plus.png"),
                        ToolTip = Language.Translate("cdesk_media_add"),
                        BackgroundColor = Brushes.Transparent.Color
                    };
                    addFile.MouseUp += (sender, e) =>
                    {
                        // CheckFileExists is false, so the dialog itself does not require an
                        // existing file. A cancelled dialog leaves FileName empty and nothing is
                        // added.
                        var fileDialog = new OpenFileDialog { CheckFileExists = false };
                        fileDialog.ShowDialog(this);
                        if (!string.IsNullOrEmpty(fileDialog.FileName))
                            AddFile(fileDialog.FileName);
                    };
                    // Chips for attached files are placed in this wrap panel. It is created only
                    // here, which is why the files row must be built before AddFile runs.
                    _filesSelect = new WrapPanel { BackgroundColor = backgroundColor };
                    _filesLayout = Row("fileselecter_title",
                        new Panel { Content = addFile, Style = "rounded", BackgroundColor = accentColor },
                        new StackLayoutItem(_filesSelect, true));
                }
                return _filesLayout;
            }
        }

        /// <summary>
        /// Picking one of the user's signatures adds it at the end of the body.
        /// </summary>
        protected StackLayout SignatureLayout
        {
            get
            {
                if (_signatureLayout == null)
                {
                    _signatureSelect = new DropDown { Style = "unified" };
                    // With no user or no signatures, the fallback empty list leaves the drop-down
                    // with no entries.
                    foreach (var signature in PrilatixApp.Config.User?.signatures ?? new List<User.Signature>())
                        _signatureSelect.Items.Add(new ListItem { Key = signature.key.ToString(), Text = signature.name, Tag = signature.html });
                    _signatureSelect.SelectedIndexChanged += (sender, e) =>
                    {
                        // The current body is fetched asynchronously, and the signature HTML is
                        // appended to it on the UI thread. Each new selection appends again, so
                        // choosing two signatures one after another adds both.
                        if (_signatureSelect.SelectedValue is ListItem item && item.Tag is string html)
                            HtmlEditor.GetContent(text => Application.Instance.Invoke(() => HtmlEditor.Content = text + html));
                    };
                    _signatureLayout = Row("signature", _signatureSelect);
                }
                return _signatureLayout;
            }
        }

        protected StackLayout SubjectLayout
        {
            get
            {
                return _subjectLayout ?? (_subjectLayout = Row("cdkes_default_title",
                    new StackLayoutItem(SubjectTextBox, true)));
            }
        }

        protected TextBox SubjectTextBox
        {
            get
            {
                return _subjectTextBox ?? (_subjectTextBox = new TextBox
                {
                    Font = FormHelper.SansProRegular,
                    BackgroundColor = backgroundColor,
                    TextColor = ColorHelper.CdeskDark,
                    ShowBorder = false
                });
            }
        }

        protected HtmlEditor HtmlEditor
        {
            get
            {
                if (_htmlEditor == null)
                {
                    // DisableAutoPaste is set and OnPaste is handled, so pasted clipboard files
                    // become attachments.
                    _htmlEditor = new HtmlEditor { DisableAutoPaste = true, AllowDrop = true };
                    _htmlEditor.OnPaste += (sender, e) => AddFiles(Clipboard.Instance.Uris);
                    // Clicking into the body closes any open recipient drop-down.
                    _htmlEditor.OnClick += (sender, e) => RecepientSelect.HideDropDown();
                    _htmlEditor.Init();
                }
                return _htmlEditor;
            }
        }

        protected bool IsValidEmail(string address)
        {
            try
            {
                return new System.Net.Mail.MailAddress(address).Address == address;
            }
            catch
            {
                return false;
            }
        }

        protected void Handle_DragDrop(object sender, DragEventArgs e)
        {
            AddFiles(e.Data.Uris);
        }

        /// <summary>
        /// A row of the dialog: the translated hint before the given items.
        /// </summary>
        private StackLayout Row(string hintKey, params StackLayoutItem[] items)
        {
            var row = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Padding(0, 5),
                Spacing = 10,
                MinimumSize = new Size(0, 30),
                BackgroundColor = backgroundColor,
                Items =
                {
                    new Label
                    {
                        // The hint key is translated and followed by a colon and a space, e.g.
                        // "signature" becomes its translation plus ": ".
                        Text = Language.Translate(hintKey) + ": ",
                        Font = FormHelper.SansProRegular,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                        TextColor = ColorHelper.AdamS_HintColor
                    }
                }
            };
            // Items follow the label in the order given.
            foreach (var item in items)
                row.Items.Add(item);
            return row;
        }

        private StackLayoutItem Separator()
        {
            return new StackLayoutItem
            {
                Control = new Panel { BackgroundColor = ColorHelper.AdamS_BorderColor, Height = 1 },
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
        }

        private void AddFiles(Uri[] uris)
        {
            // A drop or paste that carries no URIs does nothing.
            if (uris == null)
                return;
            foreach (var uri in uris)
            {
                // Entries without a local path are skipped. The rest of the list is still
                // processed.
                if (string.IsNullOrEmpty(uri.LocalPath))
                    continue;
                try
                {
                    // The pasteboard form of the path is converted to a file path before it is
                    // checked.
                    string file = PrilatixApplication.PrilatixInstance.ConvertUrlFromPasteboard(uri.LocalPath);
                    // Directories are skipped. For a path that does not exist, GetAttributes
                    // throws and the catch below handles it.
                    if (!File.GetAttributes(file).HasFlag(FileAttributes.Directory))
                        AddFile(file);
                }
                catch (Exception ex)
                {
                    // A failing entry is logged and skipped, so one bad URI does not stop the
                    // others.
                    PrilatixLogger.Log("", ex);
                }
            }
        }

        private void AddFile(string fileName)
        {
            // Each call adds a new attachment, even for a file that is already attached. The same
            // path added twice is sent twice.
            var attachment = new Attachment { filename = fileName };
            files.Add(attachment);
            // The attachment is recorded right away, but the chip is built through Invoke so the
            // controls are created on the UI thread.
            Application.Instance.Invoke(() =>
            {
                var label = new Label
                {
                    Text = Path.GetFileName(fileName),
                    ToolTip = fileName,
                    TextColor = ColorHelper.CdeskDark,
                    Font = FormHelper.CellValueFont
                };
                var chip = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Style = "rounded",
                    Items =
                    {
                        new ImageView { Image = PrilatixApplication.PrilatixInstance.GetIcon(fileName), Width = 16, Height = 16 },
                        label
                    }
                };
                chip.MouseUp += (sender, e) =>
                {
                    // The file menu is handed a removal callback. It drops the attachment from
                    // files and the chip from the panel, then calls Init on the panel.
                    CellFile.FileMenu(attachment, () =>
                    {
                        files.Remove(attachment);
                        _filesSelect.Items.Controls.Remove(chip);
                        _filesSelect.Init();
                    });
                    // Marking the click handled keeps it from reaching the controls underneath.
                    e.Handled = true;
                };
                _filesSelect.Items.Add(chip);
            });
        }

        /// <summary>
        /// The body arrives from the editor asynchronously, so the checks and the post run in its
        /// callback. The dialog closes once the server accepted the e-mail.
        /// </summary>
        private void Send()
        {
            if (sending)
                return;
            // Fields are read inside the callback, so the subject and recipients are taken at the
            // moment the body arrives.
            HtmlEditor.GetContent(text => Application.Instance.Invoke(() =>
            {
                email.subject = SubjectTextBox.Text;
                email.text = text;
                email.files = files;
                // Recipient addresses are the value fields of the selected items. A null selection
                // leaves to null, which the check below rejects.
                email.to = RecepientSelect.SelectedItems?.Select(arg => arg.value).ToList();
                // The warning returns before sending is set, so the user can correct the fields
                // and press send again.
                if (!SetCompanyId() || email.to == null || email.to.Count == 0)
                {
                    MessageBox.Show(Language.Translate("cdesk_fill_required_fields_lbl"), MessageBoxType.Warning);
                    return;
                }

                sending = true;
                sendSpinner.Visible = true;
                // The post runs on a worker task so the window stays responsive. The spinner shows
                // until the result comes back.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    var response = ApiPortal.PostObject<bool>(ApiPath, email, null, email.files);
                    // A missing response or missing message is reported as no network connection.
                    // Otherwise the error text comes from the message, and an empty error means
                    // success.
                    string error = response?.Msg == null ? Language.Translate("prilatix_no_network_connection_lbl") : response.Msg.GetErr();
                    // E-mails are synced only after a successful post, still on the worker task.
                    if (string.IsNullOrEmpty(error))
                        Email.SyncEmails();

                    // The sending flag and spinner are reset on the UI thread for both outcomes.
                    Application.Instance.Invoke(() =>
                    {
                        sending = false;
                        sendSpinner.Visible = false;
                        // On failure, the error is shown and the dialog stays open with its
                        // content, so the user can retry.
                        if (!string.IsNullOrEmpty(error))
                        {
                            MessageBox.Show(error, MessageBoxType.Error);
                            return;
                        }
                        Close();
                    });
                });
            }));
        }
    }
}
