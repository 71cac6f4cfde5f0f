/*
 * Runs the sign-in window. It prefills server and username from saved preferences, offers
 * autocompletion from a JSON map of servers to usernames, and reloads the login connectors
 * whenever the server field loses focus. LoginAction authenticates and, when the service asks for
 * a second factor, gets a code from a dialog. It then downloads the configuration, persists the
 * credentials and hands control to the tray clients. Widgets are created lazily by their
 * properties, so the constructor's first reads build and wire each control, and the shared
 * savedCreds map is loaded in OnShown and written back by SaveData.
 */
using Prilatix;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Application = Eto.Forms.Application;
using Button = Eto.Forms.Button;
using CheckBox = Eto.Forms.CheckBox;
using ImageView = Eto.Forms.ImageView;
using TextArea = Eto.Forms.TextArea;
using TextBox = Eto.Forms.TextBox;

namespace RenlaVio
{
	public partial class LoginForm : Form
	{
		public bool IsClosed { get; set; } = false;
		/// <summary>
		/// Detaches the handlers that the lazy Server and ComboBox getters attached, so a closed
		/// form no longer reacts to focus or language events; IsClosed stays true from here on.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			IsClosed = true;
			Server.LostFocus -= _Server_LostFocus;
			ComboBox.SelectedKeyChanged -= ComboBox_SelectedKeyChanged;
			base.OnClosed(e);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);

			try
			{
				// Malformed JSON lands in the catch and a stored "null" yields null; both cases
				// leave an empty map, so later lookups and SaveData always get a non-null
				// dictionary.
				savedCreds = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(Preferences.GetString("", "savedCredentials"));

				if(savedCreds == null)
					savedCreds = new Dictionary<string, List<string>>();
			}
			catch
			{
				savedCreds = new Dictionary<string, List<string>>();
			}

			// Offers each previously used server as a completion; the keys are lowercase because
			// SaveData stores them that way.
			Server.Suggestions = savedCreds.Select(arg => arg.Key).ToList();
			BringToFront();
		}

		private void ComboBox_SelectedKeyChanged(object sender, EventArgs e)
		{
			SetLang();
		}

		/// <summary>
		/// The lookup lowercases the text to match SaveData's keys. The last username in the list
		/// is the most recent login, so it is prefilled. Connectors are then reloaded for whatever
		/// server is now entered.
		/// </summary>
		private void _Server_LostFocus(object sender, EventArgs e)
		{
			if(savedCreds != null && savedCreds.TryGetValue(Server.Text.ToLower(), out var strings))
			{
				Username.Suggestions = strings;
				Username.Text = strings.LastOrDefault();
			}
			else
			{
				// Clears suggestions left from another server; the username text itself is left as
				// typed.
				Username.Suggestions = new List<string>();
			}

			LoadConnectors();
		}

		/// <summary>
		/// Shows the connector dropdown only when the server returns more than one usable
		/// connector; with none or one it stays hidden, which makes SelectedConnId null. Only
		/// connectors with an empty code or the code "ldap" are kept, a missing id becomes 0, and
		/// the list is ordered by id, so ids 3 and 1 appear as 1 then 3, with 1 preselected.
		/// </summary>
		private async void LoadConnectors()
		{
			if(string.IsNullOrEmpty(Server.Text))
			{
				connectorBackground.Visible = false;
				Connector.Visible = false;
				return;
			}

			if(Connection.ValidateServer(Server.Text))
			{
				List<InovaObject> items = null;
				// The background task reads this copy of the server text rather than the control.
				var text = Server.Text;

				await Task.Run(() => items = Login.GetConnectors(text)?.Where(arg =>
					string.IsNullOrEmpty(arg.code) || arg.code == "ldap").Select(arg => new InovaObject
					{
						id = arg.id ?? 0,
						value = arg.name
					}).OrderBy(arg => arg.id).ToList());

				// A null fetch result, a server that fails validation, or a single connector all
				// fall through to the hiding code below.
				if(items != null && items.Count > 1)
				{
					Connector.Items.Clear();
					var _items = items.Select(
						arg => new ListItem
						{
							Key = arg.id.ToString(),
							Text = arg.value
						});
					Connector.Items.AddRange(_items);
					Connector.SelectedIndex = 0;
					connectorBackground.Visible = true;
					Connector.Visible = true;
					return;
				}
			}

			connectorBackground.Visible = false;
			Connector.Visible = false;
		}

		/// <summary>
		/// Copies all inputs into locals before the first await, so later steps use what was
		/// submitted even if the fields change meanwhile. refreshToken and apiToken come either
		/// from the normal response or from the two-factor exchange. Each failure before SaveData
		/// hides the progress bar and returns, so preferences are written only after authentication
		/// and the config download succeed.
		/// </summary>
		private async void LoginAction()
		{
			try
			{
				var server = Server.Text;
				var username = Username.Text;
				var password = Password.Text;
				var selectedConnId = SelectedConnId;

				string refreshToken, apiToken;
				try
				{
					ProgressBar.Visible = true;
					// The chosen language is applied before authenticating, so it stays in effect
					// even if the login then fails.
					Language.Set(ComboBox.SelectedKey);
					var authenticationResponse = await authenticationService.AuthenticateAsync(server, username, password, selectedConnId);
					var accessToken = authenticationResponse.accessToken;
					refreshToken = authenticationResponse.refreshToken;
					apiToken = authenticationResponse.token;
				}
				catch(AuthenticationService.TFAException tfaException)
				{
					// A required second factor arrives as this exception; the dialog is made as
					// wide as the progress bar and shown at offset (0, 5) from it.
					var tfaDialog = new TFADialog
					{
						Size = new Size(ProgressBar.Width, 35)
					};

					tfaDialog.ShowRelativeTo(ProgressBar, new Point(0, 5));

					// Code stays null when the dialog closes without OK, for example after it
					// loses activation; that case and an empty entry both end the attempt without
					// a message.
					var code = tfaDialog.Code;

					if(string.IsNullOrEmpty(code))
					{
						ProgressBar.Visible = false;
						return;
					}

					try
					{
						(string accessToken, string refreshToken, string apiToken) tuple =
							await authenticationService.PostTwoFactorCode(tfaException.Response, server, code);
						refreshToken = tuple.refreshToken;
						apiToken = tuple.apiToken;
					}
					catch(Exception ex)
					{
						handle_exception(ex);
						return;
					}
				}
				catch(Exception ex)
				{
					handle_exception(ex);
					return;
				}

				PrilatixApp.Config = new DbConfig(server, username, password, selectedConnId, refreshToken);
				Connection.Client.AccessToken = apiToken;

				try
				{
					await Login.DownloadConfigAsync(true);
				}
				catch(Exception ex)
				{
					// When the download fails, the session is logged out and any logout error is
					// swallowed, so the user sees only the download error, prefixed "Downloading
					// config - ", and SaveData is skipped.
					try
					{
						Login.Logout();
					}
					catch
					{
						// ignored
					}

					handle_exception(new Exception("Downloading config - " + ex.Message));
					return;
				}

				SaveData(server, username, password, refreshToken, selectedConnId);

				// Creates the installation GUID setting only if it is missing, so an existing
				// value survives later logins.
				if(PrilatixRepository.GetItem<DbSetting>(installationGuidSettingId) == null)
					PrilatixRepository.SaveItem(new DbSetting
					{
						id = installationGuidSettingId,
						value = Guid.NewGuid().ToString()
					}, false, true);

				// The form closes first; the tray menu is rebuilt only after both clients have
				// logged in, and the progress bar is then hidden on the closed form.
				Close();
				tray.DisposeMenuItems();
				await tray.FormClient.Login();
				await tray.DaemonClient.Login();
				tray.SetMenu(true);
				ProgressBar.Visible = false;
			}
			catch(Exception ex)
			{
				// Unexpected errors are only logged, so the user sees nothing beyond the progress
				// bar disappearing.
				ProgressBar.Visible = false;
				PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name,
					ex, "", false);
			}
		}

		private void SaveData(string server, string username, string password, string refreshToken, int? connId)
		{
			server = server.ToLower();
			Preferences.SetString("", "server", server.ToLower().Replace(" ", "").Replace("https://", "").Replace("http://", ""));
			Preferences.SetString("", "username", username.ToLower());
			Preferences.SetString("", "password", Login.Encrypt(password));
			Preferences.SetString("", "refreshToken", Login.Encrypt2(refreshToken));

			// Writing an empty string clears a connector left from an earlier login when this one
			// used none.
			if(connId != null)
				Preferences.SetString("", "connector", connId.ToString());
			else
				Preferences.SetString("", "connector", "");

			if(!savedCreds.ContainsKey(server))
			{
				savedCreds.Add(server, new List<string> { username });
			}
			else
			{
				if(savedCreds[server] == null)
				{
					savedCreds[server] = new List<string>();
				}

				// Usernames keep their case here. A repeat login moves the name to the end, so
				// ["a","b"] becomes ["b","a"] after logging in as "a", and "a" is prefilled next
				// time.
				if(!savedCreds[server].Contains(username))
				{
					savedCreds[server].Add(username);
				}
				else
				{
					savedCreds[server].Remove(username);
					savedCreds[server].Add(username);
				}
			}

			Preferences.SetString("", "savedCredentials", JsonConvert.SerializeObject(savedCreds));
		}

		/// <summary>
		/// Each label sits in its own try, so a failed lookup keeps that label's current text and
		/// the remaining labels are still updated.
		/// </summary>
		private void SetLang()
		{
			try
			{
				usernameLbl.Text = Locales.GetStaticRes("username", ComboBox.SelectedKey);
			}
			catch
			{
				// ignored
			}

			try
			{
				passwordLbl.Text = Locales.GetStaticRes("password", ComboBox.SelectedKey);
			}
			catch
			{
				// ignored
			}

			try
			{
				langLbl.Text = Locales.GetStaticRes("language", ComboBox.SelectedKey);
			}
			catch
			{
				// ignored
			}

			try
			{
				login.Text = Locales.GetStaticRes("login", ComboBox.SelectedKey);
			}
			catch
			{
				// ignored
			}

			try
			{
				cancel.Text = Locales.GetStaticRes("cancel", ComboBox.SelectedKey);
			}
			catch
			{
				// ignored
			}
		}

		/// <summary>
		/// Text box that completes the typed prefix from Suggestions and moves focus on Enter.
		/// </summary>
		public class SuggestionBox : TextBox
		{
			public SuggestionBox()
			{
			}

			public List<string> Suggestions { get; set; }

			protected override void OnTextChanged(EventArgs e)
			{
				base.OnTextChanged(e);

				// Completes to the last suggestion that starts with the typed text
				// (case-sensitive) and selects the added tail, so the next keystroke replaces it.
				// With ["srv1","srv2"] and "sr" typed, the text becomes "srv2" and the selection
				// starts at 2.
				if(Suggestions != null && Text.Length > 0 && searchEnabled)
				{
					var suggestion = Suggestions.LastOrDefault(arg => !string.IsNullOrEmpty(arg) && arg.StartsWith(Text));

					if(!string.IsNullOrEmpty(suggestion))
					{
						var index = Text.Length;
						Text = suggestion;
						Selection = Eto.Forms.Range.FromLength(index, Text.Length);
					}
					else { lastIndex = -1; }
				}
			}

			private int lastIndex = -1;
			private bool searchEnabled = true;

			protected override void OnKeyDown(KeyEventArgs e)
			{
				base.OnKeyDown(e);

				// Deleting turns completion off until another key is pressed; otherwise removing
				// the selected tail would complete it again at once.
				if(e.Key == Keys.Backspace || e.Key == Keys.Delete)
				{
					if(!string.IsNullOrEmpty(SelectedText))
					{
						Text.Remove(Text.IndexOf(SelectedText));
					}

					searchEnabled = false;
				}
				else
				{
					searchEnabled = true;
				}
			}

			protected override void OnKeyUp(KeyEventArgs e)
			{
				base.OnKeyUp(e);

				// Enter moves to the next field instead of submitting; submitting is left to the
				// password box and the Login button.
				if(e.Key == Keys.Enter)
				{
					e.Handled = true;
					this.MoveFocus(MoveFocus.Next);
				}
			}
		}

		/// <summary>
		/// Shared failure path: hides the progress bar and shows the exception message in a message
		/// box.
		/// </summary>
		private void handle_exception(Exception e)
		{
			ProgressBar.Visible = false;
			MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxType.Information);
		}

		private const int dialogWidth = 320;
		private const int dialogHeight = 480;
		private const int fieldWidth = 200;
		private const int fieldHeight = 30;
		private const int labelWidth = 80;
		/// <summary>
		/// Id of the setting that holds the per-installation GUID written after a successful login.
		/// </summary>
		private const int installationGuidSettingId = 13;

		private PrilatixTray tray;
		private IAuthenticationService authenticationService;
		/// <summary>
		/// Maps a lowercased server to its usernames, most recent last; it is null until OnShown
		/// loads it.
		/// </summary>
		private Dictionary<string, List<string>> savedCreds;

		#region Widgets

		private DropDown _comboBox;
		private DropDown _connector;
		private PasswordBox _password;
		private Panel connectorBackground;
		private Button login;
		private Button cancel;
		private ProgressBar _progressBar;

		private readonly Label langLbl = new Label
		{
			Font = FormHelper.SansProRegular,
			Text = "Language",
			Width = labelWidth,
			TextColor = ColorHelper.CdeskDark,
			Wrap = WrapMode.Word
		};

		private readonly Label passwordLbl = new Label
		{
			Font = FormHelper.SansProRegular,
			Text = "Password",
			Width = labelWidth,
			TextColor = ColorHelper.CdeskDark,
			Wrap = WrapMode.Word
		};

		private readonly Label serverLbl = new Label
		{
			Font = FormHelper.SansProRegular,
			Text = "Server",
			Width = labelWidth,
			TextColor = ColorHelper.CdeskDark,
			Wrap = WrapMode.Word
		};

		private readonly Label usernameLbl = new Label
		{
			Font = FormHelper.SansProRegular,
			Text = "Username",
			Width = labelWidth,
			TextColor = ColorHelper.CdeskDark,
			Wrap = WrapMode.Word
		};

		private SuggestionBox _server;
		private SuggestionBox _username;

		/// <summary>
		/// Built on first read. SelectedKey is set before the handler is attached, so the initial
		/// language does not trigger SetLang; the constructor calls it explicitly.
		/// </summary>
		private DropDown ComboBox
		{
			get
			{
				if(_comboBox == null)
				{
					_comboBox = new DropDown
					{
						TextColor = PrilatixColors.Text1,
						Font = FormHelper.PoppinsRegular10,
						Tag = "Language",
						Style = "MaterialDesignFloatingHintComboBox"
					};
					_comboBox.Items.Add("Slovenčina", "sk");
					_comboBox.Items.Add("English", "en");
					_comboBox.Items.Add("Čeština", "cz");
					_comboBox.Items.Add("Polskie", "pl");
					_comboBox.Items.Add("Deutsch", "de");
					_comboBox.SelectedKey = Language.Get();
					_comboBox.SelectedKeyChanged += ComboBox_SelectedKeyChanged;
				}

				return _comboBox;
			}
		}

		private DropDown Connector => _connector ??= new DropDown
		{
			TextColor = PrilatixColors.Text1,
			Font = FormHelper.PoppinsRegular10,
			Tag = "Connector",
			Style = "MaterialDesignFloatingHintComboBox"
		};

		private PasswordBox Password
		{
			get
			{
				if(_password == null)
				{
					_password = new PasswordBox
					{
						Text = "",
						TextColor = PrilatixColors.Text1
					};

					// Enter in the password field starts a login, the same as the Login button.
					_password.KeyUp += delegate(object sender, KeyEventArgs e)
					{
						if(e.Key == Keys.Enter)
						{
							LoginAction();
						}
					};

					_password.Style = "plainEditable";
				}

				return _password;
			}
		}

		private ProgressBar ProgressBar => _progressBar ??= new ProgressBar
		{
			Indeterminate = true,
			Value = 0,
			Visible = false,
			Height = 4,
			Style = "MaterialDesignLinearProgressBar"
		};

		/// <summary>
		/// Null when the dropdown is hidden or its key is not a number; the login then goes ahead
		/// without a connector.
		/// </summary>
		private int? SelectedConnId
		{
			get
			{
				if(!Connector.Visible)
					return null;

				try
				{
					return Convert.ToInt32(Connector.SelectedKey);
				}
				catch
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Built on first read with the saved server text; its LostFocus handler drives the
		/// username suggestions and the connector reload.
		/// </summary>
		private SuggestionBox Server
		{
			get
			{
				if(_server == null)
				{
					_server = new SuggestionBox
					{
						Text = "",
						TextColor = PrilatixColors.Text1,
						Font = FormHelper.PoppinsRegular10
					};
					_server.MaterialDesignFilledTextBox("Server");
					_server.Text = Preferences.GetString("", "server");
					_server.LostFocus += _Server_LostFocus;
				}

				return _server;
			}
		}

		private SuggestionBox Username
		{
			get
			{
				if(_username == null)
				{
					_username = new SuggestionBox
					{
						Text = "",
						TextColor = PrilatixColors.Text1,
						Font = FormHelper.PoppinsRegular10
					};
					_username.MaterialDesignFilledTextBox("Username");
					_username.Text = Preferences.GetString("", "username");
				}

				return _username;
			}
		}

		#endregion

	}
}
