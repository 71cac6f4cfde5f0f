using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaVio.Win
{
    /// <summary>
    /// Keeps one running instance per name. The first instance owns a named mutex and listens on a
    /// named pipe; a later instance hands its command-line arguments over the pipe and is told to
    /// exit.
    /// </summary>
    public class SingletonApplicationEnforcer
    {
        readonly Action<IEnumerable<string>> processArgsFunc;
        readonly string applicationId;
        Mutex mutex;

        public SingletonApplicationEnforcer(Action<IEnumerable<string>> processArgsFunc, string applicationId)
        {
            this.processArgsFunc = processArgsFunc;
            this.applicationId = applicationId;
        }

        string PipeName => applicationId + "-" + Environment.UserName;

        /// <summary>
        /// True when another instance is already running; the arguments of this process have then
        /// been handed to it. False when this process is the first: it starts listening for the
        /// arguments of later instances.
        /// </summary>
        public bool ShouldApplicationExit()
        {
            mutex = new Mutex(true, "Local\\" + PipeName, out bool createdNew);
            if (!createdNew)
            {
                SendArgs(Environment.GetCommandLineArgs());
                return true;
            }
            Task.Factory.StartNew(Listen, TaskCreationOptions.LongRunning);
            return false;
        }

        void SendArgs(string[] commandLine)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    client.Connect(3000);
                    using (var writer = new StreamWriter(client))
                    {
                        // The first item is the program itself.
                        for (int i = 1; i < commandLine.Length; i++)
                            writer.WriteLine(commandLine[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                Prilatix.PrilatixLogger.LogErrorToFile(ex.Message);
            }
        }

        void Listen()
        {
            while (true)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In))
                    {
                        server.WaitForConnection();
                        var args = new List<string>();
                        using (var reader = new StreamReader(server))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                                args.Add(line);
                        }
                        var app = Eto.Forms.Application.Instance;
                        if (app != null)
                            app.AsyncInvoke(() => processArgsFunc(args));
                        else
                            processArgsFunc(args);
                    }
                }
                catch (Exception ex)
                {
                    Prilatix.PrilatixLogger.LogErrorToFile(ex.Message);
                }
            }
        }
    }
}
