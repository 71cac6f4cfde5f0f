/*
 * Keeps one shared WebSocket4Net client to the configured server and turns its JSON messages into
 * data syncs, lock events and stored status. Init builds the client when none exists or the
 * configured address changed, then opens it on a background task. Init also starts a one-minute
 * timer that calls Init again whenever the client is missing or neither open nor connecting. On
 * open, the access token is checked or renewed and sent in an authentication message, and that
 * token is then attached to every Send. The static fields are shared by callers, the task, the
 * timer and the socket callbacks.
 */
using Prilatix;
using static Prilatix.Connection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using WebSocket4Net;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using SuperSocket.ClientEngine;
using Eto.Forms;
using System.Net;
using System.Web;
using System.Net.Security;
using System.Security.Authentication;
using System.Diagnostics.CodeAnalysis;
using System.Timers;

namespace RenlaVio
{
    /// <summary>
    /// All state is static, so the whole process shares one connection, one timer and one set of
    /// event handlers.
    /// </summary>
    public class WebSocket
    {
        /// <summary>
        /// Set true only by WebSocket_Opened, after the authentication message is sent. Errors,
        /// closes, Stop and a failed login check in Init clear it. Send refuses while it is false.
        /// </summary>
        public static bool isConnected = false;

        /// <summary>
        /// Blocks a second Open while one is in flight. It is set right after Open and cleared by
        /// Opened, Closed, Stop and the not-logged-in path of Init.
        /// </summary>
        private static bool isConnecting = false;
        /// <summary>
        /// Created by the first Init that passes the debug check. Stop disposes it and sets it to
        /// null, so the next Init creates a fresh one.
        /// </summary>
        private static Timer reconnectTimer;

        /// <summary>
        /// Address the current client was built for. Init compares it with the configured address
        /// to decide whether to build a new client.
        /// </summary>
        private static string uri = "";
        /// <summary>
        /// Token sent in the last authentication message. Send requires it to be non-empty, and
        /// Closed clears it.
        /// </summary>
        private static string registeredToken = "";

        private static WebSocket4Net.WebSocket webSocket;

        /// <summary>
        /// Raised with the current client as sender, both for socket messages and for
        /// HandleFormMessage. The sender can be null when HandleFormMessage runs with no client.
        /// </summary>
        public static EventHandler<TakeLockResponse> TakeLockEvent;
        public static EventHandler<LockConfirmationResponse> LockConfirmation;
        public static EventHandler<LockPermissionResponse> LockPermission;
        public static EventHandler<string> OnMessageReceived;
        /// <summary>
        /// Raised with true when the socket opens and after every received message, whether parsed
        /// or not. Raised with false on an error or a close.
        /// </summary>
        public static EventHandler<bool> StateChanged;        

        /// <summary>
        /// After Stop, the timer and the client are both null and uri is empty, so a later Init
        /// starts the timer again and builds a new client.
        /// </summary>
        public static void Stop()
        {
            isConnected = false;
            isConnecting = false;
            uri = "";

            reconnectTimer?.Stop();
            reconnectTimer?.Close();
            reconnectTimer = null;

            PrilatixWebSocket?.Close();
            PrilatixWebSocket?.Dispose();
            PrilatixWebSocket = null;
        }

        /// <summary>
        /// Does nothing at all in debug mode, not even start the timer. Otherwise the timer fires
        /// every 60000 ms (one minute), and the connection work runs on a thread-pool task. Init
        /// therefore returns before the socket is open, and exceptions thrown inside the task never
        /// reach the caller.
        /// </summary>
        public static void Init()
        {
            if (PrilatixTray.DebugMode)
                return;

            if (reconnectTimer == null)
            {
                reconnectTimer = new Timer() { Interval = 60000, AutoReset = true };
                reconnectTimer.Elapsed += ReconnectTimer_Elapsed;
                reconnectTimer.Enabled = true;
            }

            Task.Factory.StartNew(() =>
            {
                PrilatixLogger.LogWebsocketToFile("Trying connect to WebSocket, phase 1");

                // Connecting requires the config, a user, a non-blank server and the "logged"
                // preference set to true. If any is missing, the client reference is dropped and
                // both flags are cleared. The next timer tick then finds no client and runs Init
                // again.
                if (PrilatixApp.Config == null || PrilatixApp.Config.User == null || string.IsNullOrWhiteSpace(PrilatixApp.Config.Server) || Preferences.GetBoolean("PRILATIX", "logged") == false)
                {
                    PrilatixLogger.LogWebsocketToFile("Unable to connect. No logged user detected.");
                    PrilatixWebSocket = null;
                    isConnected = false;
                    isConnecting = false;
                    return;
                }

                // A new client is built when there is none, or when the configured WebsocketServer
                // is non-empty and differs from uri. Example: a client built for address A with
                // the config now at B gets rebuilt for B. If the config is empty, the client for A
                // is kept.
                if (webSocket == null || (uri != PrilatixApp.Config.WebsocketServer && string.IsNullOrEmpty(PrilatixApp.Config.WebsocketServer) == false))
                {
                    PrilatixLogger.LogWebsocketToFile("Trying connect to WebSocket, phase 2");

                    uri = PrilatixApp.Config.WebsocketServer;

                    // Only the address carries information. The other arguments are empty strings,
                    // nulls or None values.
                    webSocket = new WebSocket4Net.WebSocket(uri, "", (List<KeyValuePair<string, string>>)null, (List<KeyValuePair<string, string>>)null,
                        "", "", WebSocket4Net.WebSocketVersion.None, (System.Net.EndPoint)null, System.Security.Authentication.SslProtocols.None);

                    // Limits secure connections to TLS 1.0, 1.1 and 1.2.
                    webSocket.Security.EnabledSslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

                    // Handlers are attached when each client is created, so a rebuilt client gets
                    // its own set.
                    webSocket.Opened += WebSocket_Opened;
                    webSocket.Error += WebSocket_Error;
                    webSocket.Closed += WebSocket_Closed;
                    webSocket.MessageReceived += WebSocket_MessageReceived;
                }
                else
                {
                    PrilatixLogger.LogWebsocketToFile("(skipped) Trying connect to WebSocket, phase 2 uri: " + uri + "; PrilatixApp.Config.WebsocketServer: " + PrilatixApp.Config.WebsocketServer);
                }

                // Opens only when neither connected nor connecting, so repeated Init calls while a
                // connection is open or pending do not call Open again.
                if (isConnected == false && isConnecting == false)
                {
                    PrilatixLogger.LogWebsocketToFile("Trying connect to WebSocket, phase 3");

                    webSocket.Open();
                    isConnecting = true;
                }
                else
                {
                    PrilatixLogger.LogWebsocketToFile("(skipped) Trying connect to WebSocket, phase 3 isConnected: " + isConnected + "; isConnecting: " + isConnecting);
                }
            });
        }

        /// <summary>
        /// Runs on a timer thread every minute. Init is called when the client is missing (for
        /// example after Closed set it to null) or in any state other than Open or Connecting.
        /// </summary>
        private static void ReconnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            PrilatixLogger.LogWebsocketToFile("Checking WebSocket state: " + (webSocket == null ? "null" : webSocket.State.ToString()));

            if (webSocket == null || (webSocket.State != WebSocketState.Open && webSocket.State != WebSocketState.Connecting))
            {
                try
                {
                    // The catch covers only the synchronous part of Init. Failures inside its task
                    // stay on that task.
                    Init();
                }
                catch (Exception ex)
                {
                    PrilatixLogger.LogWebsocketToFile("WebSocket error: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Plain alias of the webSocket field. Handlers, Stop and Init's login check all write
        /// through it.
        /// </summary>
        public static WebSocket4Net.WebSocket PrilatixWebSocket
        {
            get
            {
                return webSocket;
            }
            set
            {
                webSocket = value;
            }
        }

        /// <summary>
        /// Message of the most recent socket error. It is cleared when the socket opens and after
        /// each received message.
        /// </summary>
        public static string LastError { get; set; }

        /// <summary>
        /// This is async void and runs from the socket's Opened callback, which nothing awaits, so
        /// an exception after the await reaches no caller. The token is checked first and renewed
        /// with the refresh token if rejected. This way the authentication message carries the
        /// token Client holds at that point.
        /// </summary>
        private async static void WebSocket_Opened(object sender, EventArgs e)
        {
            PrilatixLogger.LogInfoToFile("Websocket connected");
            PrilatixLogger.LogWebsocketToFile("Websocket connected");

            IAuthenticationService authenticationService = new AuthenticationService();

            if (!await authenticationService.CheckApiToken(Client.AccessToken))
            {
                (_, _, string token) = authenticationService.RenewTokenAsync(PrilatixApp.Config.RefreshToken);
                // Client.AccessToken is replaced before sending, so the socket registers the same
                // token that Client now holds.
                Client.AccessToken = token;
            }

            // registeredToken is set inside the initializer. Because the type is "authentication",
            // the ShouldSerialize methods drop token and appType, giving
            // {"type":"authentication","data":{"token":"<token>"},"isDesktopApp":true,"sender":<user
            // id>}. The flags change only after Send returns.
            PrilatixWebSocket.Send(JsonConvert.SerializeObject(new WebSocketJson() { type = "authentication", data = new WebSocketJson.Token() { token = registeredToken = Client.AccessToken } }));

            isConnected = true;
            isConnecting = false;

            LastError = "";
            StateChanged?.Invoke(PrilatixWebSocket, true);
        }

        /// <summary>
        /// Records the exception message and clears isConnected, so Send refuses until Opened runs
        /// again. The client reference stays, and the timer decides from its State whether to
        /// reconnect.
        /// </summary>
        private static void WebSocket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            PrilatixLogger.LogWebsocketToFile("Websocket error - " + LastError);

            LastError = e.Exception.Message;
            isConnected = false;
            StateChanged?.Invoke(PrilatixWebSocket, false);
        }

        /// <summary>
        /// Drops the client so the next Init or timer tick builds a new one, and clears the token
        /// so Send refuses. StateChanged therefore gets a null sender here.
        /// </summary>
        private static void WebSocket_Closed(object sender, EventArgs e)
        {
            PrilatixLogger.LogWebsocketToFile("Websocket disconnected");
            PrilatixLogger.LogInfoToFile("Websocket disconnected");

            PrilatixWebSocket = null;
            isConnected = false;
            isConnecting = false;
            registeredToken = "";
            StateChanged?.Invoke(PrilatixWebSocket, false);
        }


        /// <summary>
        /// OnMessageReceived subscribers get the raw text before it is parsed and dispatched.
        /// </summary>
        private static void WebSocket_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            PrilatixLogger.LogWebsocketToFile("Websocket message received - " + e.Message);

            OnMessageReceived?.Invoke(PrilatixWebSocket, e.Message);
            MessageReceived(e.Message);
        }

        /// <summary>
        /// Public, so other code can feed a JSON string through the same dispatch. Each branch
        /// parses the text a second time into its own response type, and a parse failure quietly
        /// skips that branch. Whatever the outcome, even for unparseable text or an unknown type,
        /// the method ends by clearing LastError and reporting the connection as up.
        /// </summary>
        public static void MessageReceived(string message)
        {
            WebSocketResponse response = null;

            try
            {
                response = JsonConvert.DeserializeObject<WebSocketResponse>(message);
            }
            catch { }

            if (response != null)
            {
                if (response.type.StartsWith("mdeviceSync/"))
                {
                    // Strips the prefix and passes the rest to a partial sync, so
                    // "mdeviceSync/contacts" becomes "contacts", while "mdeviceSync/draft" is
                    // ignored. Replace removes every occurrence, not only the leading one.
                    string syncTask = response.type.Replace("mdeviceSync/", "");

                    if (syncTask != "draft")
                        CdeskSync.PartialSync(syncTask);
                }
                else
                {
                    switch (response.type)
                    {
                        case "authentication":
                            AuthResponse auth = null;

                            try
                            {
                                auth = JsonConvert.DeserializeObject<AuthResponse>(message);
                            }
                            catch { }

                            // A reply without an authorized field deserializes as false, so it
                            // closes the socket just like a refusal. The Closed handler then
                            // resets the state.
                            if (auth == null || auth.authorized == false)
                                PrilatixWebSocket.Close();

                            break;

                        case "fetchData":
                            // Starts the sync without a task name, unlike the mdeviceSync/ branch.
                            CdeskSync.Start();
                            break;

                        case "takeRecordLock":
                            TakeLockResponse takeLock = null;

                            try
                            {
                                takeLock = JsonConvert.DeserializeObject<TakeLockResponse>(message);
                            }
                            catch { }

                            if (takeLock == null)
                                break;

                            TakeLockEvent?.Invoke(PrilatixWebSocket, takeLock);
                            break;

                        case "recordLockConfirmation":
                            LockConfirmationResponse lockConfirmation = null;

                            try
                            {
                                lockConfirmation = JsonConvert.DeserializeObject<LockConfirmationResponse>(message);
                            }
                            catch { }

                            if (lockConfirmation == null)
                                break;

                            LockConfirmation?.Invoke(PrilatixWebSocket, lockConfirmation);
                            break;

                        case "requestLockPermission":
                            LockPermissionResponse lockPermission = null;

                            try
                            {
                                lockPermission = JsonConvert.DeserializeObject<LockPermissionResponse>(message);
                            }
                            catch { }

                            if (lockPermission == null)
                                break;

                            LockPermission?.Invoke(PrilatixWebSocket, lockPermission);
                            break;

                        case "messageProcessing/count":
                            MsgProcessingResponse messageProcessingCount = null;

                            try
                            {
                                messageProcessingCount = JsonConvert.DeserializeObject<MsgProcessingResponse>(message);

                                // The count is saved as text under setting id 21000 before the
                                // form is told. If deserialization returns null, the property
                                // access throws inside this try, so nothing is saved, and the null
                                // check below ends the case.
                                DbSetting setting = new DbSetting() { id = 21000, value = messageProcessingCount.messageCount.ToString() };

                                PrilatixRepository.SaveItem(setting, true, true);
                            }
                            catch { }

                            if (messageProcessingCount == null)
                                break;

                            // The form is updated only when one exists. Any exception it throws is
                            // swallowed, so handling carries on.
                            if (PrilatixApplication.PrilatixInstance?.Form != null)
                            {
                                try
                                {
                                    PrilatixApplication.PrilatixInstance?.Form.SetMessageProcessingCount(messageProcessingCount.messageCount);
                                }
                                catch (Exception ex)
                                {

                                }
                            }
                            break;

                        case "extsysExchange":
                            try
                            {
                                // Each message replaces the stored state. A parse failure sets it
                                // to null, so readers never see an older state as current.
                                ExchangeState = JsonConvert.DeserializeObject<ExtSysResponse>(message);
                            }
                            catch
                            {
                                ExchangeState = null;
                            }

                            break;

                        case "extsysDoas":
                            try
                            {
                                DoasState = JsonConvert.DeserializeObject<ExtSysResponse>(message);
                            }
                            catch
                            {
                                DoasState = null;
                            }
                            break;
                    }
                }
            }

            // Reached for every message, so any traffic marks the connection as healthy in
            // LastError, StateChanged and the tray.
            LastError = "";
            StateChanged?.Invoke(PrilatixWebSocket, true);

            if (PrilatixTray.Static != null)
                PrilatixTray.Static.WebSocketState = true;
        }

        /// <summary>
        /// Same dispatch as MessageReceived for the three lock types and the processing count, for
        /// text that comes from somewhere other than the socket. It does no syncing, authentication
        /// handling, setting storage or state reporting. Unknown types and parse failures are
        /// ignored.
        /// </summary>
        public static void HandleFormMessage(string message)
        {
            WebSocketResponse response = null;

            try
            {
                response = JsonConvert.DeserializeObject<WebSocketResponse>(message);
            }
            catch { }

            if (response != null)
            {
                switch (response.type)
                {
                    case "takeRecordLock":
                        TakeLockResponse takeLock = null;

                        try
                        {
                            takeLock = JsonConvert.DeserializeObject<TakeLockResponse>(message);
                        }
                        catch { }

                        if (takeLock == null)
                            break;

                        TakeLockEvent?.Invoke(PrilatixWebSocket, takeLock);
                        break;

                    case "recordLockConfirmation":
                        LockConfirmationResponse lockConfirmation = null;

                        try
                        {
                            lockConfirmation = JsonConvert.DeserializeObject<LockConfirmationResponse>(message);
                        }
                        catch { }

                        if (lockConfirmation == null)
                            break;

                        LockConfirmation?.Invoke(PrilatixWebSocket, lockConfirmation);
                        break;

                    case "requestLockPermission":
                        LockPermissionResponse lockPermission = null;

                        try
                        {
                            lockPermission = JsonConvert.DeserializeObject<LockPermissionResponse>(message);
                        }
                        catch { }

                        if (lockPermission == null)
                            break;

                        LockPermission?.Invoke(PrilatixWebSocket, lockPermission);
                        break;

                    case "messageProcessing/count":
                        MsgProcessingResponse messageProcessingCount = null;

                        try
                        {
                            messageProcessingCount = JsonConvert.DeserializeObject<MsgProcessingResponse>(message);
                        }
                        catch { }

                        if (messageProcessingCount != null)
                        {
                            if (PrilatixApplication.PrilatixInstance?.Form != null)
                            {
                                try
                                {
                                    PrilatixApplication.PrilatixInstance?.Form.SetMessageProcessingCount(messageProcessingCount.messageCount);
                                }
                                catch (Exception ex)
                                {

                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Latest extsysExchange and extsysDoas payloads. They are replaced on each such message
        /// and are null before the first one or after a parse failure.
        /// </summary>
        public static ExtSysResponse ExchangeState { get; set; }
        public static ExtSysResponse DoasState { get; set; }

        /// <summary>
        /// Returns false without sending in debug mode. It also returns false, with an error box,
        /// when the socket is not connected or not yet authenticated. Example:
        /// Send(APP_TYPE.COMMUNICATOR, "takeRecordLock", new TakeRecordLock { _lock = 5, message =
        /// "m" }) writes
        /// {"appType":2,"type":"takeRecordLock","data":{"lock":5,"message":"m"},"isDesktopApp":true,"token":"&lt;token&gt;","sender":&lt;user
        /// id&gt;}. Serialization or send errors are logged and give false.
        /// </summary>
        public static bool Send(APP_TYPE app, string type, WebSocketJson.Base data)
        {
            if (PrilatixTray.DebugMode)
                return false;

            if (isConnected == false || string.IsNullOrEmpty(registeredToken) == true)
            {
                MessageBox.Show("Websocket is not connected.", MessageBoxType.Error);
                return false;
            }

            try
            {
                PrilatixWebSocket.Send(JsonConvert.SerializeObject(new WebSocketJson() { appType = (short)app, type = type, data = data, token = registeredToken }));

                return true;
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex);
                return false;
            }
        }        

        #region Classes

        /// <summary>
        /// Numeric values travel as appType. Send casts the value to short, and the envelope widens
        /// it to int.
        /// </summary>
        public enum APP_TYPE : short
        {
            /// <summary>Základní aplikace</summary>
            APP = 1,
            /// <summary>Komunikátor</summary>
            COMMUNICATOR = 2,
            /// <summary>Web</summary>
            WEB = 3,
            /// <summary>CMonitor</summary>
            CMONITOR = 4
        }

        /// <summary>
        /// Class for automatic json serialization
        /// </summary>
        public class WebSocketJson
        {
            public int appType { get; set; }

            /// <summary>
            /// Message type
            /// </summary>
            public string type { get; set; }
            /// <summary>
            /// Message content
            /// </summary>
            public Base data { get; set; }

            /// <summary>
            /// Always true
            /// </summary>
            public bool isDesktopApp
            {
                get { return true; }
            }

            /// <summary>
            /// Authentication token
            /// </summary>
            public string token { get; set; }

            /// <summary>
            /// ID of the logged user
            /// </summary>
            public int sender
            {
                // Read when the message is serialized, so it reflects the user logged in at that
                // moment, and it throws if Config or User is null then.
                get { return PrilatixApp.Config.User.id; }
            }

            /// <summary>
            /// Json.NET calls a ShouldSerialize method named after a property to decide whether to
            /// write it, so the suffix must match the property name exactly. Authentication
            /// messages carry the token in data instead.
            /// </summary>
            public bool ShouldSerializetoken()
            {
                return type != "authentication";
            }

            public bool ShouldSerializeappType()
            {
                return type != "authentication";
            }

            #region Sent messages

            /// <summary>
            /// Empty base so data can hold any message type. The serializer writes the properties
            /// of the object's actual type, not just those of Base.
            /// </summary>
            public class Base
            {
                public Base() { }
            }

            /// <summary>
            /// Authentication message
            /// </summary>
            public class Token : Base
            {
                public string token { get; set; }
            }

            public class TakeRecordLock : Base
            {
                /// <summary>
                /// lock is a C# keyword, so the property is named _lock and the attribute restores
                /// the JSON name "lock".
                /// </summary>
                [JsonProperty("lock")]
                public int _lock { get; set; }
                public string message { get; set; }
            }

            public class LockConfirmation : Base
            {
                public int lockId { get; set; }
                public string message { get; set; }
                public bool confirmed { get; set; }
            }

            #endregion
        }

        /// <summary>
        /// Class for auto json deserialization
        /// </summary>
        public class WebSocketResponse
        {
            /// <summary>
            /// Message type received from the server
            /// </summary>
            public string type { get; set; }

            /// <summary>
            /// Whether the message was sent to all or is just for this app
            /// </summary>
            public bool isBroadcast { get; set; }
        }

        public class AuthResponse : WebSocketResponse
        {
            /// <summary>
            /// False if authorization failed, true or not present otherwise
            /// </summary>
            public bool authorized { get; set; }
        }

        public class MsgProcessingResponse : WebSocketResponse
        {
            public int messageCount { get; set; }
        }

        public class ExtSysResponse : WebSocketResponse
        {
            public string data { get; set; }
            public Content content { get; set; }

            public class Content
            {
                public int id { get; set; }
                public int idMaintUser { get; set; }
                /// <summary>
                /// A checkDate that the serializer cannot read as a date fails the whole parse,
                /// which leaves the stored state null.
                /// </summary>
                public DateTime checkDate { get; set; }
                public bool state { get; set; }
            }
        }

        /// <summary>
        /// TakeLockResponse class for auto json deserialization
        /// </summary>
        public class TakeLockResponse : WebSocketResponse
        {
            /// <summary>
            /// Fields arrive under args in the message. A message without args deserializes with
            /// args null and still raises the event.
            /// </summary>
            public Args args { get; set; }

            public class Args
            {
                /// <summary>
                /// Server side request id
                ///</summary> 
                public int id { get; set; }
                /// <summary>
                /// Table ID
                ///</summary> 
                public int tableId { get; set; }
                /// <summary>
                /// Record ID
                ///</summary> 
                public int recordId { get; set; }
                /// <summary>
                /// User ID
                ///</summary> 
                public int userId { get; set; }
                /// <summary>
                /// User full name
                ///</summary> 
                public string userName { get; set; }
                /// <summary>
                /// Lock-taking message
                ///</summary> 
                public string message { get; set; }
            }
        }

        /// <summary>
        /// RecordLockConfirmationResponse class for auto json deserialization
        /// </summary>
        public class LockConfirmationResponse : WebSocketResponse
        {
            public Args args { get; set; }

            public class Args
            {
                /// <summary>
                /// Lock result
                ///</summary> 
                public bool confirmed { get; set; }
                /// <summary>
                /// Lock-confirmation message
                ///</summary> 
                public string message { get; set; }
                /// <summary>
                /// Lock ID
                ///</summary> 
                public int lockId { get; set; }
                
            }
        }

        public class LockPermissionResponse : WebSocketResponse
        {
            /// <summary>
            /// recordId here is a string combining table and record, unlike the integer ids in
            /// TakeLockResponse.
            /// </summary>
            public Args args { get; set; }

            public class Args
            {
                /// <summary>
                /// Server side request lock ID
                ///</summary> 
                public int id { get; set; }
                /// <summary>
                /// Concat tableId and recordId in the format Table_X_Record_Y
                ///</summary> 
                public string recordId { get; set; }
                /// <summary>
                /// User ID
                ///</summary> 
                public int userId { get; set; }
                /// <summary>
                /// User name
                ///</summary> 
                public string userName { get; set; }
                /// <summary>
                /// Lock request message    
                ///</summary> 
                public string message { get; set; }
            }
        }

        #endregion
    }
}
