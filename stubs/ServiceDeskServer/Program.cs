// Stands in for the service-desk server that the program signs in to: its REST API and push
// socket over HTTPS on 127.0.0.1, answered from the data file beside it (data.json).
// Start: ServiceDeskServer [port] (8443 if none); sign in from the program with 127.0.0.1:port.
using System;
using System.IO;

namespace ServiceDeskServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8443;
            var data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");
            using var server = new DeskServer(data);
            server.Start(port);
            Console.WriteLine("Service-desk server on https://127.0.0.1:" + server.Port + " (data: " + data + "); Ctrl+C ends it.");
            server.WaitForShutdown();
        }
    }
}
