/*
 * Shows a list of discussions as generated HTML inside a WPF WebView2 control hosted by an Eto
 * handler. Initialize creates the WebView2 environment and prepares the progress page. OnLoad
 * hooks navigation, resource and context-menu events and exposes a scripting helper to the page as
 * "mdevice". Each assignment to Discussions calls LoadContent: a non-empty list is rendered to
 * HTML on a worker thread, written to a cache file and navigated to, and an empty or null list
 * shows the progress page. After navigation the handler scrolls to the highlighted discussion and
 * reports scrollbar visibility to the parent section. Page clicks come back through the helper's
 * Notify and open discussions, images or attachments.
 */
using Eto.Forms;
using Eto.Wpf.Forms.Menu;
using Prilatix;
using RenlaVio;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using RenlaVio.v2.Controls.Detail;
using Prilatix.Utils;
using RenlaVio.v2.Views;
using RenlaVio.v2.Services;

namespace RenlaVio.Win.Controls
{
	public class DiscussionBrowserHandler : Eto.Wpf.Forms.WpfFrameworkElement<Microsoft.Web.WebView2.Wpf.WebView2, v2.Controls.DiscussionBrowser, Eto.Forms.Control.ICallback>, v2.Controls.DiscussionBrowser.IHandler, IDetailScrollable
	{
		/// <summary>
		/// Exposed to page script as "mdevice" in OnLoad; it is created in Initialize, and its
		/// events are subscribed in OnLoad and removed in OnUnLoad.
		/// </summary>
		ObjectForScriptingHelper? objectForScripting = null;
		CoreWebView2Environment _enviroment;
		/// <summary>
		/// The pending creation task is kept so that OnLoad and LoadContent can await the same
		/// environment, even when Initialize has not yet resumed and _enviroment is still unset.
		/// </summary>
		Task<CoreWebView2Environment> _enviromentTask;
		/// <summary>
		/// Created on the first context menu, reused for later ones, and reset to null on unload.
		/// </summary>
		private CoreWebView2ContextMenuItem? selectAllMenuItem = null;

		private IAuthenticationService authenticationService;

		/// <summary>
		/// Progress template with the accent colour filled in; it is shown whenever Discussions is
		/// null or empty.
		/// </summary>
		string? progressContent = null;


		private List<Prilatix.Discussion>? _discussions;

		/// <summary>
		/// The setter reloads the view on every assignment, including null and the same list again.
		/// </summary>
		public List<Prilatix.Discussion>? Discussions
		{
			get => _discussions; set
			{
				_discussions = value;
				LoadContent();
			}
		}

		private int _highlightedDiscussionId;
		/// <summary>
		/// Each assignment schedules a scroll to that discussion; 0 means no discussion is
		/// highlighted.
		/// </summary>
		public int HighlightedDiscussionId
		{
			get => _highlightedDiscussionId; set
			{
				_highlightedDiscussionId = value;
				HighlightDiscussion();
			}
		}

		public bool ShowLinks { get; set; }

		public override Eto.Drawing.Color BackgroundColor { get; set; }

		protected override bool DisposeControl => true;

		private bool _scrollbarVisible;
		/// <summary>
		/// Reset to false at the start of each load and recomputed after navigation from the
		/// script-reported document height.
		/// </summary>
		public bool ScrollbarVisible
		{
			get => _scrollbarVisible;
			set => _scrollbarVisible = value;
		}

		protected override Microsoft.Web.WebView2.Wpf.WebView2 CreateControl()
		{
			return new Microsoft.Web.WebView2.Wpf.WebView2();
		}

		TaskRunner<bool> refreshRunner;

		/// <summary>
		/// Because this is async void, the caller continues at the first await, before the
		/// environment exists.
		/// </summary>
		protected override async void Initialize()
		{
			base.Initialize();

			refreshRunner = new TaskRunner<bool>();
			progressContent = Prilatix.RequestDiscussionManager.LoadFileContent("progress.html");
			// The "$accentColor" placeholder becomes the accent colour's hex string (the false
			// argument is passed to ToHex unchanged).
			progressContent = progressContent.Replace("$accentColor", PrilatixColors.AccentColor.ToHex(false));

			authenticationService = new AuthenticationService();
			objectForScripting = new ObjectForScriptingHelper();
			Control.DefaultBackgroundColor = System.Drawing.Color.Transparent;
			PrilatixApplication.SetDpiScale(Control);

			string userDataFolder = System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PRILATIX Desktop client"), "WpfWebView2");

			CoreWebView2EnvironmentOptions options = new("–incognito ", null, null, false);
			// A null browser folder makes WebView2 use the installed runtime; the profile data
			// goes under the roaming application data folder.
			_enviromentTask = Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
			_enviroment = await _enviromentTask;

			// Failures here are ignored; OnLoad and LoadContent call EnsureCoreWebView2Async again
			// with the same environment.
			try
			{
				await Control.EnsureCoreWebView2Async(_enviroment);
			}
			catch (COMException)
			{
			}
			catch (InvalidOperationException)
			{
			}
		}

		public override async void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			Control.CoreWebView2InitializationCompleted += Control_CoreWebView2InitializationCompleted;
			Control.NavigationCompleted += Control_NavigationCompleted;
			Control.NavigationStarting += Control_NavigationStarting;
			Control.IsVisibleChanged += Control_IsVisibleChanged;

			if (objectForScripting != null)
			{
				objectForScripting.OpenFile += ObjectForScripting_OpenFile;
				objectForScripting.OpenDiscussion += ObjectForScripting_OpenDiscussion;
			}

			try
			{
				// Host objects, filters and core events need CoreWebView2, so they are attached
				// only after this await and only if it is non-null.
				await Control.EnsureCoreWebView2Async(await _enviromentTask);

				if (Control.CoreWebView2 != null)
				{
					Control.CoreWebView2.AddHostObjectToScript("mdevice", objectForScripting);
					// Every request whose URL starts with the server's protocol prefix is routed
					// through CoreWebView2_WebResourceRequested, which adds the authorization
					// header.
					Control.CoreWebView2.AddWebResourceRequestedFilter(Connection.GetServerProtocol(PrilatixApp.Config.Server) + "*", CoreWebView2WebResourceContext.All);
					Control.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
					Control.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
				}
			}
			catch (COMException)
			{
			}
			catch (InvalidOperationException)
			{
			}
		}

		/// <summary>
		/// Replaces the default menu with at most two entries: the built-in command item with id
		/// 50140, if present, and a custom item that runs the page's selectAll().
		/// </summary>
		private void CoreWebView2_ContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
		{

			var copyMenu = e.MenuItems.FirstOrDefault(arg =>
					arg.Kind == CoreWebView2ContextMenuItemKind.Command &&
					arg.CommandId == 50140);

			// The matching item is looked up before Clear so that it can be added back after the
			// list is emptied.
			e.MenuItems.Clear();

			if (copyMenu != null)
			{
				e.MenuItems.Add(copyMenu);
			}

			if (selectAllMenuItem == null)
			{
				selectAllMenuItem = Control.CoreWebView2.Environment.CreateContextMenuItem(Language.Translate("select_all"), null, CoreWebView2ContextMenuItemKind.Command);
				selectAllMenuItem.CustomItemSelected += SelectAllMenuItem_CustomItemSelected;
			}

			e.MenuItems.Add(selectAllMenuItem);
		}

		private async void SelectAllMenuItem_CustomItemSelected(object? sender, object e)
		{
			await Control.ExecuteScriptAsync("selectAll();");
		}


		/// <summary>
		/// Reverses OnLoad. It also removes NewWindowRequested, which is subscribed in the
		/// initialization-completed handler, and ignores any failure while removing the host
		/// object.
		/// </summary>
		public override void OnUnLoad(EventArgs e)
		{
			Control.CoreWebView2InitializationCompleted -= Control_CoreWebView2InitializationCompleted;
			Control.NavigationCompleted -= Control_NavigationCompleted;
			Control.NavigationStarting -= Control_NavigationStarting;
			Control.IsVisibleChanged -= Control_IsVisibleChanged;

			if (objectForScripting != null)
			{
				objectForScripting.OpenFile -= ObjectForScripting_OpenFile;
				objectForScripting.OpenDiscussion -= ObjectForScripting_OpenDiscussion;
			}

			if (Control.CoreWebView2 != null)
			{
				Control.CoreWebView2.WebResourceRequested -= CoreWebView2_WebResourceRequested;
				Control.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
				Control.CoreWebView2.ContextMenuRequested -= CoreWebView2_ContextMenuRequested;
				try
				{
					Control.CoreWebView2.RemoveHostObjectFromScript("mdevice");
				}
				catch
				{
				}
			}
			
			if (selectAllMenuItem != null)
            {
				selectAllMenuItem.CustomItemSelected -= SelectAllMenuItem_CustomItemSelected;
				// Cleared so that the next load builds a fresh item and subscribes to it again.
				selectAllMenuItem = null;
			}

			base.OnUnLoad(e);
		}

		private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			
		}

		private void ObjectForScripting_OpenDiscussion(object? sender, string e)
		{
			// The message looks like "openDiscussion:42"; the remaining "42" is compared with each
			// discussion id's string form.
			string id = e.Replace("openDiscussion:", "");
			var dis = Discussions.FirstOrDefault(arg => arg.id.ToString() == id);

			if (dis != null)
			{
				// The related request is loaded before the discussion is opened, and the
				// navigation service is created on first use.
				dis.Request = PrilatixRepository.GetItem<Prilatix.Request>(dis.requestId);

				if (navigationService == null)
				{
					navigationService = new v2.Services.NavigationService();
				}
				navigationService.OpenObject(dis, true);
			}
		}

		/// <summary>
		/// Waits for the core, then renders the list or shows the progress page. Any exception is
		/// swallowed, so a failed load leaves the previous page in place.
		/// </summary>
		private async void LoadContent()
		{
			try
			{
				ScrollbarVisible = false;
				await Control.EnsureCoreWebView2Async(await _enviromentTask);

				if (Discussions != null && Discussions.Count > 0)
				{
					ReloadDiscsussions();
				}
				else
				{
					Control.CoreWebView2.NavigateToString(progressContent);
					// When the progress page replaces a list, the last generated HTML file is
					// deleted; a failed delete keeps the path for the next attempt.
					if (!string.IsNullOrEmpty(lastFileName))
					{
						try
						{
							File.Delete(lastFileName);
							lastFileName = "";
						}
						catch { }
					}
				}

				Control.CoreWebView2.CloseDefaultDownloadDialog();
			}
			catch (COMException)
			{
			}
			catch
			{

			}
		}

		/// <summary>
		/// CancelTask runs before the new task is created, so an earlier run that is still
		/// generating sees its token cancelled and does not navigate.
		/// </summary>
		private async void ReloadDiscsussions()
		{
			refreshRunner.CancelTask();
			await refreshRunner.RunSingleTask(ReloadDiscsussionsInternal(refreshRunner.CancellationToken));
		}

		private async Task<bool> ReloadDiscsussionsInternal(CancellationToken token)
		{
			string html = "";
			// GenerateHtml runs on a thread-pool thread and reads Discussions and ShowLinks at
			// that moment.
			await System.Threading.Tasks.Task.Run(() => {
				html = DiscussionManager.GenerateHtml(Discussions, ShowLinks);
			});

			// Returns false without navigating, so HTML from a superseded list never replaces
			// newer content.
			if (token.IsCancellationRequested)
			{
				return false;
			}

			NavigateToStringWorkaround(html);

			return true;
		}

		private string? lastFileName;
		private v2.Services.INavigationService navigationService;

		/// <summary>
		/// Writes the HTML to a new GUID-named file in the app-data cache folder, deletes the
		/// previously written file, remembers the new path and navigates to it. A delete that fails
		/// leaves that file on disk until ClearDirectory runs.
		/// </summary>
		private void NavigateToStringWorkaround(string content)
		{
			var guid = Guid.NewGuid();

			string filePath = System.IO.Path.Combine(PrilatixApp.AppDataPath, "PRILATIX 3");
			filePath = System.IO.Path.Combine(filePath, "cache");
			filePath = System.IO.Path.Combine(filePath, "discussion");
			Directory.CreateDirectory(filePath);

			// Building a Uri from the absolute path and then reading LocalPath gives an OS path
			// that both File.WriteAllText and Navigate use.
			var uri = new Uri($"{filePath}/{guid}.html");

			File.WriteAllText(uri.LocalPath, content);

			if (!string.IsNullOrEmpty(lastFileName))
			{
				try
				{
					File.Delete(lastFileName);
					lastFileName = "";
				}
				catch { }
			}

			lastFileName = uri.LocalPath;

			Control.CoreWebView2.Navigate(uri.LocalPath);
		}

		/// <summary>
		/// Deletes every file in the discussion cache folder; any error, such as a missing folder,
		/// is ignored.
		/// </summary>
		public static void ClearDirectory()
		{
			try
			{
				string filePath = System.IO.Path.Combine(System.IO.Path.Combine(PrilatixApp.AppDataPath, "PRILATIX 3"), "cache", "discussion");
				foreach (string file in Directory.GetFiles(filePath))
				{
					File.Delete(file);
				}
			}
			catch { }
		}

		private async void Control_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			// The progress page has nothing to highlight or scroll.
			if (Discussions == null || Discussions.Count == 0) return;

			HighlightDiscussion();

			if (Control.CoreWebView2 != null)
			{
				try
				{
					// After a 50 ms pause, scrollbarVisible() returns the document height as JSON,
					// for example "1200", which Convert.ToInt32 parses. The result is compared
					// with the control's ActualHeight on the UI thread and passed to the parent
					// DiscussionSection. A non-numeric result or a missing parent is swallowed by
					// the catch.
					await System.Threading.Tasks.Task.Delay(50);

					await Control.EnsureCoreWebView2Async(_enviroment);
					string? docheight = await Control.ExecuteScriptAsync("scrollbarVisible();");
					int scrollHeight = Convert.ToInt32(docheight);
					Eto.Forms.Application.Instance.Invoke(() =>
					{
						ScrollbarVisible = scrollHeight > Control.ActualHeight;
						Widget.FindParent<DiscussionSection>().SetScrollableIcons(ScrollbarVisible);
					});
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Waits 500 ms, then calls the page's scrollTo(id). It runs both from the property setter
		/// and after each navigation, so it can run twice for one change.
		/// </summary>
		private async void HighlightDiscussion()
		{
			if (Control.CoreWebView2 != null)
			{
				if (HighlightedDiscussionId != 0)
				{
					await System.Threading.Tasks.Task.Delay(500);

					try
					{
						await Control.EnsureCoreWebView2Async(_enviroment);
						await Control.ExecuteScriptAsync("scrollTo(" + HighlightedDiscussionId.ToString() + ");");
					}
					catch (COMException)
					{
					}
					catch (InvalidOperationException)
					{
					}
				}
			}
		}

		private void Control_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
		{
			// Context menus stay enabled because ContextMenuRequested filters them; dev tools are
			// disabled. A failed initialization only logs the exception.
			if (e.IsSuccess && Control.CoreWebView2 != null)
			{
				Control.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
				Control.CoreWebView2.Settings.AreDevToolsEnabled = false;

				// The handler marks popup requests handled so no new window opens.
				Control.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

				LoadContent();
			}
			else
			{
				if (e.InitializationException != null)
					PrilatixLogger.LogErrorToFile(e.InitializationException.Message + "\n" + e.InitializationException.StackTrace);
			}
		}

		private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
		{
			e.Handled = true;
		}

		/// <summary>
		/// Async void: a deferral holds the request until the header is set after the await.
		/// </summary>
		private async void CoreWebView2_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
		{
			// The using declaration disposes the deferral when the method ends, which releases the
			// request.
			using var deferral = e.GetDeferral();
			bool isApiTokenValid = await authenticationService.CheckApiToken(Connection.Client.AccessToken);

			// An invalid token is renewed from the configured refresh token. An
			// UnauthorizedAccessException logs the user out, and other errors are logged. The
			// header is set in every case with whatever token the client then holds.
			if (!isApiTokenValid)
			{
				try
				{
					(string message, string pwHash, string accessToken) = authenticationService.RenewTokenAsync(Prilatix.PrilatixApp.Config.RefreshToken);
					Connection.Client.AccessToken = accessToken;
				}
				catch (UnauthorizedAccessException)
				{
					Prilatix.Login.Logout();
				}
				catch (Exception ex)
				{
					PrilatixLogger.Log("DiscussionBrowserHandler", $"Login failed ({ex.Message})", "", true, "", false);
				}
			}

			e.Request.Headers.SetHeader("Authorization", "apitoken " + Connection.Client.AccessToken);
		}

		// Verhindert das öffnen von externen Links in der Webview
		private void Control_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
		{
			string origin = Connection.GetServerProtocol(PrilatixApp.Config.Server) + "api/filemanager/file/";

			// File-manager URLs load in the view with the authorization header. Other http or
			// https URLs open through the application and are cancelled here. Local cache files
			// pass through unchanged, and "about:blank#blocked" is always cancelled.
			if (e.Uri.StartsWith(origin))
			{
				e.Cancel = false;
				e.RequestHeaders.SetHeader("Authorization", "apitoken " + Connection.Client.AccessToken);
			}
			else if (e.Uri.StartsWith("http"))
			{
				((Eto.Forms.Application)RenlaVio.PrilatixApplication.PrilatixInstance).Open(e.Uri);
				e.Cancel = true;
			}

			if (e.Uri.StartsWith("about:blank#blocked"))
			{
				e.Cancel = true;
			}
		}

		/// <summary>
		/// The script call is not awaited and does nothing until the core exists; ScrollToTop works
		/// the same way.
		/// </summary>
		public void ScrollToBottom()
		{
			if (Control.CoreWebView2 != null)
			{
				Control.ExecuteScriptAsync("scrollTo2('bottom');");
			}
		}

		public void ScrollToTop()
		{
			if (Control.CoreWebView2 != null)
			{
				Control.ExecuteScriptAsync("scrollTo2('top');");
			}
		}

		/// <summary>
		/// The message format is "openFileN:&lt;discussionId&gt;;&lt;hash&gt;"; for example,
		/// "openFile2:17;abc" gives id 17, hash "abc" and image-browser mode. An image in that mode
		/// opens in the image browser when a suitable window exists. "openFile3" downloads and
		/// reveals the file, and everything else falls back to opening it.
		/// </summary>
		private void ObjectForScripting_OpenFile(object sender, String e)
		{
			bool imageBrowser = e.StartsWith("openFile2:");

			string resultString = e.Replace("openFile:", "").Replace("openFile2:", "").Replace("openFile3:", "");

			string[] splitted = resultString.Split(";");

			int id = Convert.ToInt32(splitted[0]);

			string hash = splitted[1];

			var discussion = Discussions.FirstOrDefault(arg => arg.id == id);
			var attachment = discussion.files.FirstOrDefault(arg => arg.hash == hash);

			if (imageBrowser)
			{
				if (attachment.IsImage)
				{
					if (OpenImageBrowser(discussion.files, attachment))
					{
						return;
					}
				}
			}


			if (e.StartsWith("openFile3:"))
			{
				DownloadFile(attachment);
			}
			else
			{
				OpenFile(attachment);
			}
		}

		/// <summary>
		/// The caption comes from the first discussion whose Request is loaded. The method returns
		/// false when the parent window is neither the main form nor a detail form, so the caller
		/// opens the file instead.
		/// </summary>
		private bool OpenImageBrowser(List<Attachment> attachments, Attachment attachment)
		{
			var discussion = Discussions.FirstOrDefault(arg => arg.Request != null);
			string details = discussion != null ? $"{discussion.Request.Header} - {Language.Translate("req_discussion_section")}" : "";

			if (Widget.ParentWindow is PrilatixForm2 mainForm)
			{
				mainForm.ShowImageBrowser(attachments, attachment, false, false, details);
				return true;
			}
			else if (Widget.ParentWindow is DetailForm detailForm)
			{
				detailForm.ShowImageBrowser(attachments, attachment, false, false, details);
				return true;
			}

			return false;

		}

		/// <summary>
		/// Downloads through Attachment.DownloadFile and opens the attachment's downloadPath with
		/// the application.
		/// </summary>
		private async void OpenFile(Attachment attachment)
		{
			string hash = attachment.hash;
			var fileBits = await Attachment.DownloadFile(attachment);

			// hash could change if the download takes long and the user already opened a second diskussion
			if (fileBits != null && hash == attachment.hash)
			{
				RenlaVio.PrilatixApplication.PrilatixInstance.OpenFile(attachment.downloadPath);
			}
		}

		private async void DownloadFile(Attachment attachment)
		{
			string hash = attachment.hash;
			var fileBits = await Attachment.DownloadFile(attachment);

			// hash could change if the download takes long and the user already opened a second diskussion
			if (fileBits != null && hash == attachment.hash)
			{
				// A path such as "…\<hash>\report.pdf" contains "\<hash>\", so the bytes are
				// written to a new name from GetDownloadFileName before the file is shown.
				if (!string.IsNullOrEmpty(attachment.downloadPath) && attachment.downloadPath.Contains("\\" + attachment.hash + "\\"))
				{
					attachment.downloadPath = Attachment.GetDownloadFileName(attachment.filename);
					File.WriteAllBytes(attachment.downloadPath, fileBits);
				}

				RenlaVio.PrilatixApplication.PrilatixInstance.ShowFile(attachment.downloadPath);
			}
		}

		/// <summary>
		/// WebView2 host objects must be COM-visible. Notify is called from page script; "openFile"
		/// also matches "openFile2" and "openFile3", and both events are raised on the UI thread
		/// through Invoke.
		/// </summary>
		[ComVisible(true)]
		public class ObjectForScriptingHelper
		{
			public event EventHandler<string> OpenFile;
			public event EventHandler<string> OpenDiscussion;

			public void Notify(string message)
			{
				if (message.StartsWith("openFile"))
				{
					Eto.Forms.Application.Instance.Invoke(delegate
					{
						OpenFile?.Invoke(this, message);
					});
				}
				if (message.StartsWith("openDiscussion"))
				{
					Eto.Forms.Application.Instance.Invoke(delegate
					{
						OpenDiscussion?.Invoke(this, message);
					});
				}
			}
		}
	}
}
