using System;
using System.IO;
using RestSharp;

namespace Prilatix
{
    /// <summary>
    /// Error log of the client. Errors go into the PrilatixLog table, where the log list shows
    /// them; the *ToFile methods append plain lines to files in the data folder, which also works
    /// before a database is open.
    /// </summary>
    public static class PrilatixLogger
    {
        private static readonly object fileLock = new object();

        /// <summary>
        /// Unauthorized answers in a row; every answer that gets through resets it.
        /// </summary>
        public static int UnathorizedCount { get; set; }

        /// <summary>
        /// sendToServer marks the row for sending to the server; url and http describe a failed
        /// HTTP call.
        /// </summary>
        public static void Log(string method, string message, string text = "", bool sendToServer = true, string url = "", bool http = false)
        {
            var details = string.IsNullOrEmpty(url) ? text : url + "\n" + text;
            LogErrorToFile(method + ": " + message + (string.IsNullOrEmpty(details) ? "" : "\n" + details));
            try
            {
                PrilatixRepository.DbStatic.Insert(new PrilatixLog
                {
                    time = DateTime.Now,
                    message = method + ": " + message,
                    text = details,
                    http = http,
                    server_sync = sendToServer
                });
            }
            catch (Exception e)
            {
                LogErrorToFile(nameof(PrilatixLogger) + ": " + e.Message);
            }
        }

        public static void Log(string method, Exception e, string text = "", bool sendToServer = true)
        {
            Log(method, e?.Message, string.IsNullOrEmpty(text) ? e?.ToString() : text + "\n" + e, sendToServer);
        }

        /// <summary>
        /// Logs a failed call together with what the server answered.
        /// </summary>
        public static void LogHttp(string method, Exception e, IRestResponse response, string resource)
        {
            if (response != null && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                UnathorizedCount++;
            }
            var answer = response == null ? "" : (int)response.StatusCode + " " + response.StatusDescription + "\n" + Connection.GetContent(response);
            Log(method, e?.Message, answer + "\n" + e, true, resource, true);
        }

        public static void LogErrorToFile(string text)
        {
            WriteToFile("error.log", text);
        }

        public static void LogInfoToFile(string text)
        {
            WriteToFile("info.log", text);
        }

        public static void LogSyncToFile(string text)
        {
            WriteToFile("sync.log", text);
        }

        public static void LogWebsocketToFile(string text)
        {
            WriteToFile("websocket.log", text);
        }

        private static void WriteToFile(string name, string text)
        {
            try
            {
                var folder = PrilatixApp.AppDataPath;
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
                folder = Path.Combine(folder, "PRILATIX Desktop client", "logs");
                Directory.CreateDirectory(folder);
                lock (fileLock)
                {
                    File.AppendAllText(Path.Combine(folder, name), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
                }
            }
            catch
            {
                // A log that cannot be written is dropped.
            }
        }
    }
}
