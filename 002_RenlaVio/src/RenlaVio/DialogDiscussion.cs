/*
 * An abstract form for writing a new discussion entry on a request. Subclasses supply the
 * discussion status and accent colour. The constructor builds the Discussion object and the sender
 * text. OnShown attaches the lazily built layout, starts the background recipient load and fills
 * the history view. Attachments arrive through the file dialog, paste or drag and drop, and are
 * shown as chips rebuilt from Discussion.files. Sending validates the HTML body, may ask for a PIN
 * and hands off to a PostManager that holds this form. Post, PostSuccess and SaveOffline all
 * reconcile recipients through SetRecipients, which waits for the task started in InitRecipients,
 * so they depend on OnShown having run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prilatix;
using Eto;
using Eto.Forms;
using Eto.Drawing;
using ValroRo;
using System.ComponentModel;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Timers;


namespace RenlaVio
{
	/// <summary>
	/// Implements IObjectController so that PostManager can drive saving. The abstract members
	/// status and accentColor are read from the base constructor and from layout code, so a
	/// subclass override runs before that subclass's own constructor body has executed.
	/// </summary>
	public abstract class DialogDiscussion : Form, IObjectController
	{
		/// <summary>
		/// The request this discussion is attached to. Its id goes into the new discussion and into
		/// the API routes, and its title and recipients feed the toolbar and recipient loading.
		/// </summary>
		protected readonly Request request;
        /// <summary>
        /// Backing field for Discussion. InitObject replaces it with a fresh object.
        /// </summary>
        protected Discussion _discussion;

        /// <summary>
        /// Sender text shown in the sender row. If it is still empty when Root is first built, the
        /// sender row and its separator are removed.
        /// </summary>
        protected string fromEmail = "";
		private PostManager _postManager;
        /// <summary>
        /// Snapshot of the recipients selected by the initial load. SetRecipients uses it to detect
        /// removals. It stays null until the InitRecipients task has reached its copy step.
        /// </summary>
        private List<InovaObject> baseReceivers = null;
        /// <summary>
        /// The task started by InitRecipients. SetRecipients blocks on it, so it must exist before
        /// any send, preview or offline save.
        /// </summary>
        private Task recipientsLoad;
        /// <summary>
        /// Set on the first close request so that the second, replayed close goes through instead
        /// of being cancelled again.
        /// </summary>
        private bool closeAnimationStarted;
        private RequestDiscussionManager manager;
        /// <summary>
        /// Set by Post and read by PostSuccess, which needs the returned discussion id. It is
        /// cleared at the start of each Post.
        /// </summary>
        private ApiPortal.ApiResponse<Discussion> response;
        private bool saved;
        /// <summary>
        /// True while the history pane is collapsed. _expandIcon_MouseUp flips it after each
        /// toggle.
        /// </summary>
        private bool collapsed;

        /// <summary>
        /// Request body for the preview endpoint. It wraps the current discussion together with a
        /// numeric status flag.
        /// </summary>
        public class Preview
        {
            public Discussion discussionObj { get; set; }
            public int discussionStatus { get; set; }
        }

        /// <summary>
        /// Background used by the sender, recipient and file rows and by Root. The form background
        /// itself is set to accentColor in OnShown.
        /// </summary>
        Color backgroundColor = ColorHelper.White;


        /// <summary>
        /// Never returns null. If the backing field is empty it builds a new object through
        /// InitObject, although the constructor has normally done that already.
        /// </summary>
        public Discussion Discussion
		{
			get
			{
                if (_discussion == null)
                    InitObject();

                return _discussion;
            }
		}

        /// <summary>
        /// This Id will serve as the Id of the new discussion created
        /// </summary>
        public int Id_obj { get; set; }
		/// <summary>
		/// Raised once saving ends, with a message string as the sender argument rather than the
		/// form. After a server post the message comes from the API response. After an offline save
		/// it is a translated text.
		/// </summary>
		public EventHandler SavePressed { get; set; }
		private PostManager PostManager
		{
			// Created on first use, with this form passed as its controller.
			get { return _postManager ?? (_postManager = new PostManager(this, true)); }
		}

        protected abstract int status { get; }

        protected abstract Color accentColor { get; }

        public DialogDiscussion(Request request)
		{
			this.request = request;

			this.InitObject();

            // The keep-original-sender setting shows the request's recipient as the sender. With
            // to_name "N" and to_email "E" the text becomes "N (E)", and with an empty to_name it
            // is just "E". Otherwise a configured sender is used: the internal one for
            // DialogDiscussionNote, the customer one for every other subclass.
            if (PrilatixApp.Config.User.mdevice_keep_original_sender)
            {
                fromEmail = String.IsNullOrEmpty(request.to_name) ? request.to_email : request.to_name + " (" + request.to_email + ")";
            }
			else
            {
                if (this is DialogDiscussionNote)
                {
                    fromEmail = PrilatixApp.Config.User.mdevice_email_sender_internal_discussion;
                }
                else
                {
                    fromEmail = PrilatixApp.Config.User.mdevice_email_sender_customer_discussion;
                }
            }


            // These sizes are provisional. SetLocation recomputes ClientSize from the main window
            // when the form loads.
            MinimumSize = new Size(800, 600);
            ClientSize = new Size(1024, 768);

            KeyDown += OnDialogKeyDown;
		}

        /// <summary>
        /// Paste shortcut handler. The callback given to FormHelper.PasteCommand adds clipboard
        /// URIs as attachments, but only when the clipboard actually holds URIs.
        /// </summary>
        void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            FormHelper.PasteCommand(e, () =>
            {
                if (Clipboard.Instance.Uris != null)
                {
                    PasteFiles(Clipboard.Instance.Uris);
                }
            });
        }

        public void HideProgressBar()
        {

        }

        public void HighlightRow()
        {

        }

        /// <summary>
        /// Builds a new unsaved discussion for the request. type is "I" when status equals the Note
        /// value and "T" for any other status. Id_obj is copied at the moment this runs. Because
        /// the constructor calls this before any property can be set, a later assignment to Id_obj
        /// reaches the discussion only if InitObject is called again.
        /// </summary>
        public void InitObject()
        {
            _discussion = new Discussion
            {
                id = Id_obj,
                type = status == (int)DiscussionType.Note ? "I" : "T",
                insertedby = PrilatixApp.Config.User.id,
                insert_date = DateTime.Now,
                id_req = this.request.id,
                mobile_sync = Prilatix.Enums.ObjectStatus.New,
                status = status.ToString()
            };
        }

        /// <summary>
        /// Clears the previous response first. It then reconciles recipients, which may block until
        /// the recipient load finishes, lets the discussion save its state, and posts it to the
        /// request's discussion route. The full API response is kept for PostSuccess, and only its
        /// message is returned.
        /// </summary>
        public InovaMsg Post()
        {
            response = null;

            SetRecipients();
            Discussion.Save();

            this.response = ApiPortal.PostObject<Discussion>("api/request/" + this.request.id + "/discussion?client=desktop", this.Discussion);

            return response.Msg;
        }

        public void PostError()
        {

        }

        /// <summary>
        /// Depends on Post having stored a response carrying the new id. It fetches the saved
        /// discussion by that id and then the request by the discussion's id_req, and stores both
        /// in the local repository. The event and the close run on the UI thread through Invoke.
        /// </summary>
        public void PostSuccess()
        {
            //Get saved discussion from server
            Discussion savedDiscussion = ApiPortal.Get<Discussion>("api/request/discussion/mdevice/" + response.Data.id);
            Request updatedRequest = ApiPortal.Get<Request>("api/request/mdevice/" + savedDiscussion.id_req);
            PrilatixRepository.SaveItem<Discussion>(savedDiscussion);
            PrilatixRepository.SaveItem<Request>(updatedRequest);

            Application.Instance.Invoke(() =>
            {
                if (this.SavePressed != null)
                    SavePressed(response.Msg.GetMsg(), EventArgs.Empty);

                this.saved = true;
                this.Close();
            });
        }

        /// <summary>
        /// Entry point of the send button. The editor delivers its HTML asynchronously, so all of
        /// the checks and the hand-off to PostManager happen inside the callback.
        /// </summary>
        public void SaveObject()
        {
            // first check that HTML is not empty
            this.HtmlEditor.GetContent(text =>
            {
                // The HTML is converted to text and line breaks are stripped before the blank
                // test, so markup with no visible text counts as empty and is rejected.
                if (String.IsNullOrWhiteSpace(StringUtils.HtmlConvert(text).Replace("\r", "").Replace("\n", "")))
                {
                    MessageBox.Show(Language.Translate("cdesk_fill_required_fields_lbl"), MessageBoxType.Error);
                    return;
                }

                // Any exception while reading the PIN setting, for example a missing settings
                // object, is treated as mode 0, meaning no PIN is requested.
                int pinMode = 0;
                try
                {
                    pinMode = PrilatixApp.Config.GlobalSettings.user.email_sign_by_pin;
                }
                catch
                {
                    pinMode = 0;
                }

                if (pinMode > 0)
                {
                    PinDialog pinDialog = new PinDialog();

                    pinDialog.ShowModal(this);

                    // Cancelling the PIN dialog stops the send, and the discussion is left as it
                    // was.
                    if (!pinDialog.Result)
                        return;
                    this.Discussion.pin = pinDialog.PIN;
                }

                // The raw HTML is stored in post_text, not the converted text that was used for
                // the blank check.
                this.Discussion.post_text = text;
                this.PostManager.SaveObject(false, null);
            });
        }

        /// <summary>
        /// Offline path. It reconciles recipients and saves the HTML body in the same way as Post,
        /// then marks the discussion New and stores it only in the local repository before raising
        /// SavePressed and closing.
        /// </summary>
        public void SaveOffline()
        {
            SetRecipients();
            Discussion.Save();// to save html body

            Discussion.mobile_sync = Prilatix.Enums.ObjectStatus.New;
            PrilatixRepository.SaveItem<Discussion>(Discussion);


            if (this.SavePressed != null)
                SavePressed(Language.Translate("cdesk_object_saved_offline"), EventArgs.Empty);

            this.saved = true;
            this.Close();
        }

        public void ShowProgressBar(string title)
        {

        }

        public void SyncObject()
        {

        }

        /// <summary>
        /// Runs on a background task. The selection is cleared and refilled from the discussion and
        /// request, then copied into baseReceivers as the reference that SetRecipients compares
        /// against. Control updates are queued to the UI thread without waiting, so SetRecipients
        /// can wait for the task on the UI thread.
        /// </summary>
        protected virtual void InitRecipients()
        {
            // StartNew runs the body on a background thread. Its Task is kept so that
            // SetRecipients can wait for both the selection and baseReceivers to be ready.
            this.recipientsLoad = Task.Factory.StartNew(() =>
            {
                this.RecepientSelect.SelectedItems = new List<InovaObject>();

                DiscussionManager.LoadSelected(this.Discussion, this.request, status, AddRecepient);

                this.baseReceivers = this.RecepientSelect.SelectedItems.ToList();

                Application.Instance.AsyncInvoke(() =>
                {
                    this.RecepientSelect.Init();
                    this.spinner.Detach();
                    this.spinner.Visible = false;
                });
            });
        }

        /// <summary>
        /// The first close request is cancelled. The form gets the close animation style and calls
        /// Close again after 600 ms. Because the flag is already set, that second call passes
        /// straight to base.OnClosing.
        /// </summary>
        protected async override void OnClosing(CancelEventArgs e)
        {
            // animate out

            if (!this.closeAnimationStarted)
            {
                e.Cancel = true;
                this.closeAnimationStarted = true;

                this.Style = "animateDialogCloseToRight";

                await Task.Delay(600);

                this.Close();
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Positioning happens before the open animation style is applied, so the animation starts
        /// from the computed location.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            SetLocation();

            this.Style = "animateDialogOpenFromRight";
        }

        /// <summary>
        /// The Content null check limits the setup to the first showing. After a 400 ms delay it
        /// attaches Root, switches the background and style, starts the recipient load and fills
        /// the history view on a thread-pool task.
        /// </summary>
        protected async override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            if (this.Content == null)
            {
                await Task.Delay(400);

                this.Content = this.Root;

                this.BackgroundColor = this.accentColor;

                this.Style = "unified2";

                this.InitRecipients();

                manager = new RequestDiscussionManager(HistoryWebView, request);

                Task.Run(() => { manager.Init(); });
            }
        }

        /// <summary>
        /// The file picker is opened with CheckFileExists off. An empty FileName, as when the
        /// dialog is cancelled, adds nothing. Any exception while adding the file is swallowed.
        /// </summary>
        private void _addFile_MouseUp(object sender, MouseEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog() {CheckFileExists = false};

            fileDialog.ShowDialog(this);

            try
            {
                if (!String.IsNullOrEmpty(fileDialog.FileName))
                {
                    Attachment attachment = new Attachment()
                    {
                        filename = fileDialog.FileName,
                    };

                    this.Discussion.files.Add(attachment);

                    Application.Instance.Invoke(RefreshFiles);
                }
            }
            catch
            {

            }
        }

		/// <summary>
		/// Callback passed to DiscussionManager.LoadSelected. It adds an item only if the selection
		/// does not already contain it, so repeated loads do not create duplicate tokens.
		/// </summary>
		private void AddRecepient(InovaObject item)
		{
			if (!this.RecepientSelect.SelectedItems.Contains(item))
				this.RecepientSelect.SelectedItems.Add(item);
		}

        private void Handle_DragDrop(object sender, DragEventArgs e)
        {
            PasteFiles(e.Data.Uris);
        }

        /// <summary>
        /// Adds to the selection every base recipient whose id matches the item and whose "type"
        /// custom field equals the given receiver type. Items without a "type" key, or with a value
        /// that does not cast to int, throw inside the try and are skipped.
        /// </summary>
        private void CheckMdeviceReceiver(InovaObject item, int type)
		{
			foreach (var baseItem in this.baseReceivers)
			{
				try
                {
                    if (baseItem.id == item.id && (int)baseItem.customFields["type"] == type)
                        this.RecepientSelect.SelectedItems.Add(baseItem);
                }
				catch
				{

				}
			}
		}

		private bool CheckPinFormat(string pin)
		{
            int pinMode = 0;
            try
            {
                pinMode = PrilatixApp.Config.GlobalSettings.user.email_sign_by_pin;
            }
            catch
            {
                pinMode = 0;
            }

            if (String.IsNullOrEmpty(pin))
            {
                if (pinMode == 2)
                {
                    MessageBox.Show(Language.Translate("cdesk_fill_required_fields_lbl") + ":  PIN", MessageBoxType.Information);
                    return false;
                }
                else
                {
                    return true;
                }
            }

			bool result = true;

			if (pin.Length < 3)
				result = false;

			try { this.Discussion.pin = pin; }
			catch { result = false; }

			if (!result) MessageBox.Show(Language.Translate("cdesk_discussion_wrong_pin_format"), MessageBoxType.Information);

			return result;
		}

		/// <summary>
		/// A string counts as valid only if MailAddress parses it and the parsed Address equals the
		/// input exactly. Input with a display name or angle brackets parses, but its Address
		/// differs, so it is rejected. On rejection the dropdown is reopened with the typed text
		/// put back for correction.
		/// </summary>
		private bool IsValidEmail(string email)
		{
            try
			{
				System.Net.Mail.MailAddress addr = new System.Net.Mail.MailAddress(email);

                if (addr.Address != email)
                    throw new Exception("");

                return true;
			}
			catch
			{
                MessageBox.Show(Language.Translate("cdesk_wrong_format") + ":\n" + email, MessageBoxType.Information);

                RecepientSelect.ShowDropDown();

                RecepientSelect.SearchBox.Text = email;

                return false;
			}
		}

		/// <summary>
		/// Each URI's local path goes through the pasteboard conversion. A directory ends the loop,
		/// and files are added as attachments; the chips are refreshed either way.
		/// </summary>
		private void PasteFiles(Uri[] uris)
		{
			if (uris == null)
				return;
		
			foreach (var uri in uris)
			{
				// The pasteboard conversion runs once to test the path and again to build the
				// attachment's filename.
				if (!string.IsNullOrEmpty(uri.LocalPath))
				{
					try
					{
						string file = PrilatixApplication.PrilatixInstance.ConvertUrlFromPasteboard(uri.LocalPath);

						// Throws if the path does not exist; such an entry is logged and skipped.
						var attributes = File.GetAttributes(file);

						// If directory do nothing
						if (attributes.HasFlag(FileAttributes.Directory))
						{
							break;
						}

						// Only correct paths are allowed, so check if it's not directory
						if (file != Path.GetDirectoryName(file))
						{						
							var attachment = new Attachment()
							{
								filename = PrilatixApplication.PrilatixInstance.ConvertUrlFromPasteboard(uri.LocalPath),
							};

							this.Discussion.files.Add(attachment);					
						}
					}
					catch (Exception ex)
					{
						PrilatixLogger.Log("", ex);
					}
				}
			}

			// The chips are rebuilt on the UI thread whether or not anything was added.
			Application.Instance.Invoke(this.RefreshFiles);
		}

		/// <summary>
		/// Rebuilds every chip from Discussion.files. Each call starts from an empty panel, so the
		/// chips always mirror the list.
		/// </summary>
		private void RefreshFiles()
		{
			this.FilesSelect.Items.Clear();

			foreach (var item in this.Discussion.files)
			{
				var icon = new ImageView
				{
                    Image = PrilatixApplication.PrilatixInstance.GetIcon(item.filename), 
                    Width = 16,
					Height = 16
				};

				var label = new Label
				{
					Text = Path.GetFileName(item.filename),
					ToolTip = item.filename,
					TextColor = ColorHelper.CdeskDark,
					BackgroundColor = ColorHelper.White,
					ID = item.id,
					Font = FormHelper.CellValueFont,
					TextAlignment = TextAlignment.Left	
				};

				// Long names are shortened to 35 characters. A 40-character name keeps its first
				// 33 characters plus "..". The tooltip keeps the full path.
				if (label.Text.Length > 35)
				{
					label.Text = label.Text.Substring(0, 33) + "..";
				}

				var panel = new StackLayout
				{
                    ID = item.id,
                    Orientation = Orientation.Horizontal,
                    BackgroundColor = Brushes.Transparent.Color,			
					VerticalContentAlignment = VerticalAlignment.Center,
					Items =
					{
						icon,
						label
					},
					Style = "rounded",
				};

				// A click opens the file menu; its remove action is given the panel to find the
				// chip again, since local files have no id.
				panel.MouseUp += (sender, e) =>
				{
					CellFile.FileMenu(item, () => this.RemoveFile(item, panel));

					e.Handled = true;
				};

				this.FilesSelect.Items.Add(panel);
			}
		}

		/// <summary>
		/// Removes the attachment and its chip. The counter i tracks that chip's index, because
		/// removal is done by position.
		/// </summary>
		private void RemoveFile(Attachment item, Control token)
		{
            // The attachment leaves the list straight away. The chip is found by reference and
            // removed by index, and Init refreshes the wrap panel's layout.
            this.Discussion.files.Remove(item);

			int i = 0;

			foreach (var ctrl in this.FilesSelect.Items.Controls)
			{
				if (ctrl == token)
				{
					this.FilesSelect.Items.Controls.RemoveAt(i);
					this.FilesSelect.Init();

					break;
				}

				i++;
			}
		}

        /// <summary>
        /// The size is capped to the main window: width is the smaller of its width and the MDI
        /// layout maximum, minus 100; height is the smaller of its height and 768, minus 50. A
        /// 900-pixel-high main window gives 718. Any exception, such as no main window, falls back
        /// to 1024x768.
        /// </summary>
        private void SetLocation()
        {
			try
			{
				this.ClientSize = new Size(Math.Min(PrilatixForm.Main.Width, FormHelper.MDICLIENT_MAX_LAYOUT_WIDTH) - 100, Math.Min(PrilatixForm.Main.Height, 768) - 50);
			}
			catch
			{
                this.ClientSize = new Size(1024, 768);
            }


			if (PrilatixForm.Main != null)
			{
                // The dialog's right edge is placed 100 pixels inside the main window's right edge
                // and 100 pixels below its top. The logical parent's location is used when there
                // is one.
                PointF mainWindowLocation = PrilatixForm.Main.LogicalParent == null ? PrilatixForm.Main.Location : PrilatixForm.Main.LogicalParent.Location;

                float discLocX = mainWindowLocation.X + PrilatixForm.Main.Width - this.ClientSize.Width - 100;
                float discLocY = mainWindowLocation.Y + 100;

                this.Location = new Point((int)discLocX, (int)discLocY);
            }
        }

		/// <summary>
		/// Reconciles the current selection with baseReceivers, the recipients loaded at start.
		/// baseReceivers is set only by InitRecipients, so its load is waited for first. A base
		/// recipient the user removed is added back with a "deleted" custom field, so the server
		/// receives the removal instead of the recipient silently disappearing.
		/// </summary>
		private void SetRecipients()
		{
			// Blocks until InitRecipients has finished. If OnShown never started the load, the
			// task is null and Wait throws.
			this.recipientsLoad.Wait();

			foreach (var baseItem in this.baseReceivers)
			{
				bool check = false;

				foreach (var searchItem in this.RecepientSelect.SelectedItems)
				{
					// Recipients are matched by their value string, not by object identity.
					if (baseItem.value == searchItem.value)
					{
						check = true;
						break;
					}
				}

				if (check)
				{
					this.CheckMdeviceReceiver(baseItem, (int)ReceiverType.Push);
					this.CheckMdeviceReceiver(baseItem, (int)ReceiverType.Email);
				}
				else
				{
					try
					{
						// Add throws if "deleted" is already present. The catch absorbs that, and
						// the item is still added back to the selection.
						baseItem.customFields ??= new Dictionary<object, object>();
						baseItem.customFields.Add("deleted", true);
					}
					catch { }

					RecepientSelect.SelectedItems.Add(baseItem);
				}
			}


			// The reconciled selection, including the entries marked deleted, is what gets written
			// into the discussion.
			DiscussionManager.SetRecipients(RecepientSelect.SelectedItems, Discussion);
		}

        /// <summary>
        /// Like the other layout properties below, this one builds its control on first access and
        /// returns the same instance afterwards, so event handlers attached inside Apply are wired
        /// only once.
        /// </summary>
        protected StackLayout SenderLayout
        {
            get { 
                return _senderLayout ??
                (_senderLayout = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Padding(0, 5),
                    Spacing = 10,
                    MinimumSize = new Size(0, 30),
                    BackgroundColor = this.backgroundColor,
                    Items = {SenderLbl, new StackLayoutItem{Control = SenderSelect, Expand = true}}
                });

			}
        }

        protected Label SenderLbl
        {
            get
            {
                return _senderLbl ??
                (_senderLbl = new Label
                {
                    Text = Language.Translate("cdesk_default_from") + ": ",
                    Font = FormHelper.SansProRegular,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextColor = ColorHelper.AdamS_HintColor,

                });
            }
        }

        protected Label SenderSelect
        {
            get
            {
                // The text is captured from fromEmail on first access, so later changes to
                // fromEmail do not appear.
                return _senderSelect ??
                (_senderSelect = new Label
                {
                    Text = fromEmail,
                    TextColor = ColorHelper.AdamS_HintColor,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
        }

        private ImageView AddFile
		{
			get
			{
				return _addFile ??
					(_addFile = new ImageView
					{
						Image = Bitmap.FromResource("RenlaVio.Resources.fa.small16.plus.png"),
						ToolTip = Language.Translate("cdesk_media_add"),
                        BackgroundColor = Brushes.Transparent.Color,						
                    }
						.Apply(c => c.MouseUp += _addFile_MouseUp));

			}
		}

		/// <summary>
		/// Editor on top, taking the free height. Below it sits a row whose arrow toggles the
		/// history pane, followed by a 3-pixel strip in the accent colour.
		/// </summary>
		private StackLayout BodyLayout
		{
			get
			{
				return _bodyLayout ??
					(_bodyLayout = new StackLayout
					{
						Orientation = Orientation.Vertical,
						HorizontalContentAlignment = HorizontalAlignment.Stretch,
						Spacing = 3,
						Items =
						{
							new StackLayoutItem { Control = HtmlEditor, Expand = true},
							new StackLayout
							{
								Orientation = Orientation.Horizontal,
								Items =
								{
									ExpandIcon,
									new Label
									{
										Text = Language.Translate("cdesk_prev_discussion"),
										TextColor = ColorHelper.CdeskDark,
										Font = FormHelper.CellHeaderFont
                                        }
								}
							},
							new Panel
							{
								Height = 3,
								BackgroundColor = this.accentColor
							}
						}
					});

			}
		}

		private ImageView ExpandIcon
		{
			get
			{
				return _expandIcon ??
					(_expandIcon = new ImageView
						{
							Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.angle-down.png"),
							BackgroundColor = ColorHelper.White,
						}
						.Apply(c => c.MouseUp += _expandIcon_MouseUp));

			}
		}

		private StackLayout FilesLayout
		{
			get
			{
				return _filesLayout ??
					(_filesLayout = new StackLayout
					{
						Orientation = Orientation.Horizontal,
						VerticalContentAlignment = VerticalAlignment.Center,
						HorizontalContentAlignment = HorizontalAlignment.Left,
						Padding = new Padding(0, 5),
						MinimumSize = new Size(0, 30),
						BackgroundColor = this.backgroundColor,
						Items =
						{
							FilesLbl,
							new Panel
							{
								Content = AddFile,
								Style = "rounded",
								BackgroundColor = this.accentColor
							}, 
							new StackLayoutItem
							{
								Control = FilesSelect,
								Expand = true
							}	
						}
					});

			}
		}

		private Label FilesLbl
		{
			get
			{
				return _filesLbl ??
					(_filesLbl = new Label
					{
						Text = Language.Translate("fileselecter_title") + ": ",
						Font = FormHelper.SansProRegular,
						VerticalAlignment = VerticalAlignment.Center,
						TextAlignment = TextAlignment.Center,
						TextColor = ColorHelper.AdamS_HintColor,
					});
			}
		}

		private WrapPanel FilesSelect
		{
			get
			{
				return _filesSelect ?? (_filesSelect = new WrapPanel { BackgroundColor = this.backgroundColor });
			}
		}

		/// <summary>
		/// A zero-sized textbox that receives focus whenever the recipient dropdown opens. Root
		/// adds it to the layout only on Windows.
		/// </summary>
		private TextBox FocusBox
		{
			get
			{
				return _focusBox ??
					(_focusBox = new TextBox
					{
						BackgroundColor = ColorHelper.White,
						TextColor = ColorHelper.CdeskDark,
						ShowBorder = false,
						Width = 0,
						Height = 0,
						TextAlignment = TextAlignment.Center,
						Visible = true
					});

			}
		}

		/// <summary>
		/// Shows earlier discussion. RequestDiscussionManager fills it in OnShown, and a click
		/// inside it closes the recipient dropdown.
		/// </summary>
		private SimpleWebView2 HistoryWebView
		{
			get
			{
				return _historyWebView ??
					(_historyWebView = new SimpleWebView2()
						.Apply(c =>
						{
							c.OnClick += (s, e) => { this.RecepientSelect.HideDropDown(); };
						}));

			}
		}

		private HtmlEditor HtmlEditor
		{
			get
			{
				return _htmlEditor ??
					(_htmlEditor = new HtmlEditor()
						.Apply(c =>
						{
							// Automatic paste is turned off, and paste events are routed to
							// PasteFiles instead. When the clipboard holds no URIs, PasteFiles
							// returns immediately.
							c.DisableAutoPaste = true;

							c.OnPaste += (sender, e) => { 
                                PasteFiles(Clipboard.Instance.Uris);						
							};

							c.OnClick += (s, e) => { this.RecepientSelect.HideDropDown(); };

							c.Init();

							c.AllowDrop = true;
						}));

			}
		}

		private StackLayout PreviewBtn
		{
			get
			{
                // The icon and label are created on every access, but they are used only on the
                // first one, when the cached layout is built.
                var icon = new ImageView
                {
                    Image = Bitmap.FromResource("RenlaVio.Resources.fa.small22.search.png"),
                    ToolTip = Language.Translate("preview"),
                    Size = new Size(22, 22)
                };

                var lbl = new Label
                {
					Text = Language.Translate("preview"),
					Font = FormHelper.SansProRegular,
					TextColor = ColorHelper.White,
					TextAlignment = TextAlignment.Center
                };

                return _previewBtn ??
					(_previewBtn = new StackLayout
					{
						Orientation = Orientation.Horizontal,
						VerticalContentAlignment = VerticalAlignment.Center,
						ToolTip = Language.Translate("preview"),
						Spacing = 5,
						Padding = new Padding(5),
						BackgroundColor = ColorHelper.CellGray,
						Style = "rounded",
						Items =
						{
							icon, 
							lbl
						}
					}
						.Apply(c => c.MouseUp += (s, e) =>
						{
                            // Uses the same PIN flow as SaveObject, then reconciles recipients and
                            // saves the discussion before posting it with status flag 1. The
                            // returned HTML opens in a modal web view. When the data is empty, the
                            // server's error is shown, or a generic message if there is none.
                            int pinMode = 0;
                            try
                            {
                                pinMode = PrilatixApp.Config.GlobalSettings.user.email_sign_by_pin;
                            }
                            catch
                            {
                                pinMode = 0;
                            }

                            if (pinMode > 0)
                            {
                                PinDialog pinDialog = new PinDialog();

                                pinDialog.ShowModal(this);

                                if (!pinDialog.Result)
                                    return;
                                this.Discussion.pin = pinDialog.PIN;
                            }

                            SetRecipients();
							Discussion.Save();

                            Preview preview = new Preview
                            {
                                discussionObj = Discussion, 
                                discussionStatus = 1,
                            };

                            var res = Prilatix.ApiPortal.PostObject<String>("api/request/notificationpreview", preview);

                            Application.Instance.Invoke(() =>
                            {
                                if (!String.IsNullOrEmpty(res.Data))
                                {
                                    new DialogWebView(res.Data)
                                   .ShowModal();
                                }
                                else
                                {
                                    string error = res.Msg.GetErr();

                                    if (String.IsNullOrEmpty(error))
                                    {
                                        error = Language.Translate("default_unknown_error");
                                    }

                                    MessageBox.Show(error, MessageBoxType.Information);
                                }
                            });                           
                        }));
			}
		}

		private StackLayout RecepientLayout
		{
			get
			{
				return _recepientLayout ??
					(_recepientLayout = new StackLayout
					{
						Orientation = Orientation.Horizontal,
						VerticalContentAlignment = VerticalAlignment.Center,
						HorizontalContentAlignment = HorizontalAlignment.Left,
						Padding = new Padding(0, 5),
						Spacing = 10,
						MinimumSize = new Size(0, 30),
						BackgroundColor = this.backgroundColor,
						Items =
						{
							RecepientLbl, spinner, new StackLayoutItem{Control = RecepientSelect.ControlLayout, Expand = true}
						}
					});

			}
		}

		private Label RecepientLbl
		{
			get
			{
				return _recepientLbl ??
					(_recepientLbl = new Label
					{
						Text = Language.Translate("cdesk_default_recipients") + ": ",
						Font = FormHelper.SansProRegular,
						VerticalAlignment = VerticalAlignment.Center,
						TextAlignment = TextAlignment.Center,
						TextColor = ColorHelper.AdamS_HintColor,
					});
			}
		}

		/// <summary>
		/// Multi-token recipient picker that refuses duplicates. Typed text that is not in the list
		/// becomes a new token with id and value both set to that text, but only if it passes
		/// IsValidEmail. A null return keeps the token from being added.
		/// </summary>
		private ApiSelectQuery RecepientSelect
		{
			get
			{
				return _recepientSelect ??
					((_recepientSelect = new ApiSelectQuery(true))
						.Apply(ctrl =>
						{
							ctrl.AllowDuplicates = false;
							ctrl.AllowMultipleTokens = true;

                            ctrl.SupportNewRecords = true;
                            ctrl.AddNewRecord = (arg) =>
                            {
                                if (String.IsNullOrEmpty(arg) || !IsValidEmail(arg))
                                    return null;

                                return new InovaObject()
                                {
                                    id = arg,                                   
                                    value = arg
                                };
                            };

                            // Query settings passed to ApiSelectQuery: the User source, the
                            // columns id and email as value, filter fragments on active status and
                            // non-empty email, and ordering by email.
                            ctrl.DbParams = new string[] {
								"User",
								"id, email as value",
								"status='A' and length(email) > 0  and id",
								"status='A' and email",
								"ORDER BY email ASC",
							};

                            ctrl.MaxWidth = 500;
						})
						.Apply(ctrl => ctrl.DropDownOpening += (s, e) =>
						{
							this.FocusBox.Focus();
						}));

			}
		}

        private StackLayout Root
		{
			get
			{
				if (_root == null)
				{
					_root = new StackLayout
					{
						Orientation = Orientation.Vertical,
						HorizontalContentAlignment = HorizontalAlignment.Stretch,
						VerticalContentAlignment = VerticalAlignment.Top,
						Padding = new Padding(10, 5),
						BackgroundColor = this.backgroundColor,
						Items =
						{
                            Toolbar,
							new StackLayoutItem{ Control = new Panel{BackgroundColor = ColorHelper.AdamS_BorderColor, Height = 1}, HorizontalAlignment = HorizontalAlignment.Stretch},
							SenderLayout,
							new StackLayoutItem{ Control = new Panel{BackgroundColor = ColorHelper.AdamS_BorderColor, Height = 1}, HorizontalAlignment = HorizontalAlignment.Stretch},
							RecepientLayout,
							new StackLayoutItem{ Control = new Panel{BackgroundColor = ColorHelper.AdamS_BorderColor, Height = 1}, HorizontalAlignment = HorizontalAlignment.Stretch},
							FilesLayout,
							new StackLayoutItem{ Control = new Panel{BackgroundColor = ColorHelper.AdamS_BorderColor, Height = 1}, HorizontalAlignment = HorizontalAlignment.Stretch},
                            new StackLayoutItem{ Control = new Panel{BackgroundColor = this.backgroundColor, Height = 10}, HorizontalAlignment = HorizontalAlignment.Stretch},
                            new StackLayoutItem{ Control = Splitter, Expand = true },
						}
					};

                    // With no sender text, two removals at index 1 drop the first separator and
                    // then SenderLayout, which has moved up to index 1. This leaves the toolbar, a
                    // separator and the recipient row.
                    if (String.IsNullOrEmpty(fromEmail))
                    {                        
                        _root.Items.RemoveAt(1);
                        _root.Items.RemoveAt(1);
                    }

					if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
					{
						_root.Items.Add(FocusBox);
					}

					// Dropping files anywhere in the form adds them as attachments. DragEnter has
					// to allow the effects first, or the drop is refused.
					_root.DragDrop += Handle_DragDrop;
					_root.AllowDrop = true;
					_root.DragEnter += (sender, e) => e.Effects = DragEffects.Move | DragEffects.Copy | DragEffects.Link;
				}

				return _root;
			}
		}

		private StackLayout SendBtn
		{
			get
			{
                // As with PreviewBtn, these controls are built on each access but used only when
                // the cached layout is first created.
                var icon = new ImageView
                {
                    Image = Bitmap.FromResource("RenlaVio.Resources.fa.small22.paper-plane.png"),
                    ToolTip = Language.Translate("req_discussion_send"),
                    Size = new Size(22, 22)
                };

                var lbl = new Label
                {
                    Text = Language.Translate("req_discussion_send"),
                    Font = FormHelper.SansProRegular,
                    TextColor = ColorHelper.White,
                    TextAlignment = TextAlignment.Center
                };

                return _sendBtn ??
					(_sendBtn = new StackLayout
					{
						Orientation = Orientation.Horizontal,
						VerticalContentAlignment = VerticalAlignment.Center,
						ToolTip = Language.Translate("req_discussion_send"),
						Spacing = 5,
						Padding = new Padding(5),
						BackgroundColor = this.accentColor,
						Style = "rounded",
						Items =
						{
							icon,
							lbl
						}
					}
						.Apply(c => c.MouseUp += (s, e) =>
						{
                            SaveObject();
                        }));
			}
		}

		private Splitter Splitter
		{
			get
			{
				return _splitter ??
					(_splitter = new Splitter
						{
							FixedPanel = SplitterFixedPanel.None,
							Panel1 = BodyLayout,
							Panel2 = HistoryWebView,
							Orientation = Orientation.Vertical,
							Panel1MinimumSize = 300,
                            SplitterWidth = 5,
							Panel2MinimumSize = 50
						});
			}
		}

		private StackLayout Toolbar
		{
			get
			{
				// Titles over 30 characters are cut to 29 characters plus "..". A 40-character
				// title shows 31 characters, and the tooltip keeps the whole title.
				var shortenRequest = request.req_title.Length > 30 ? request.req_title.Substring(0, 29) + ".." : request.req_title;
				return _toolbar ??
					(_toolbar = new StackLayout
					{
						Orientation = Orientation.Horizontal,
						HorizontalContentAlignment = HorizontalAlignment.Right,
						VerticalContentAlignment = VerticalAlignment.Stretch,
						Padding = new Padding(0, 0, 0, 5),
						Spacing = 10,
                        Items =
						{
                            new StackLayoutItem {
                                Control = new Label()
                                {
                                    Text = request.Header + ": " + shortenRequest,
                                    ToolTip = request.Header + ": " + request.req_title,
                                    Font = FormHelper.CellBigHeaderFont,
                                    TextColor = ColorHelper.CdeskDark
                                },
                                Expand = true
                            },
                            PreviewBtn,
							SendBtn
						}
					});
			}
		}

		/// <summary>
		/// Collapsing hides the history pane. On Mac this is done by raising the body's minimum
		/// size far beyond any window. Elsewhere the second panel is hidden and the divider width
		/// is set to zero. Expanding restores the minimum sizes and the divider, and the arrow
		/// image follows the state.
		/// </summary>
		private void _expandIcon_MouseUp(object sender, MouseEventArgs e)
		{
			if (!this.collapsed)
			{
				this.ExpandIcon.Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.angle-up.png");

                if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
                {
                    this.Splitter.Panel1MinimumSize = 10000;
                    this.Splitter.Panel2MinimumSize = 0;
                }
                else
                {
                    this.Splitter.Panel2.Visible = false;
                    this.Splitter.Panel2MinimumSize = 0;
                    this.Splitter.SplitterWidth = 0;
                }
            }
			else
			{
                this.ExpandIcon.Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.angle-down.png");

                if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
                {
                    this.Splitter.Panel1MinimumSize = 300;
                    this.Splitter.Panel2MinimumSize = 300;
                    this.Splitter.Panel2MinimumSize = 30;
                }
                else
                {
                    this.Splitter.Panel2.Visible = true;
                    this.Splitter.Panel2MinimumSize = 50;
                    this.Splitter.SplitterWidth = 5;
                }
            }

			this.collapsed = !this.collapsed;
		}

		private void _pinField_TextChanging(object sender, TextChangingEventArgs e)
		{
			// allow empty string
			if (string.IsNullOrWhiteSpace(e.NewText))
				return;

			// check that new text is a valid number
			try
			{
				Convert.ToInt32(e.NewText);
			}
			catch
			{
				e.Cancel = true;
			}

			// check that max lenght is 5
			if (e.NewText.Length > 5)
				e.Cancel = true;
		}

        /// <summary>
        /// Backing fields for the lazily built controls above. Each one stays null until its
        /// property is first read.
        /// </summary>
        private ApiSelectQuery _recepientSelect = null;
        private ImageView _addFile = null;
        private StackLayout _bodyLayout = null;
        private ImageView _expandIcon = null;
        private StackLayout _filesLayout = null;
        private Label _senderLbl;
        private Label _senderSelect;
        private StackLayout _senderLayout;
        private Label _filesLbl = null;
        private WrapPanel _filesSelect = null;
        private TextBox _focusBox = null;
        private SimpleWebView2 _historyWebView = null;
        private HtmlEditor _htmlEditor = null;
        private StackLayout _previewBtn = null;
        private StackLayout _recepientLayout = null;
        private Label _recepientLbl = null;
        private StackLayout _root = null;
        private StackLayout _sendBtn = null;
        private Splitter _splitter = null;
        private StackLayout _toolbar = null;

        /// <summary>
        /// Loading indicator in the recipient row. The InitRecipients task detaches and hides it on
        /// the UI thread once the selection is loaded.
        /// </summary>
        Spinner spinner = new Spinner()
        {
            Enabled = true,
            Size = new Size(20, 20),
            Style = "unified",
        };
    }
}
