// Starts the stand-in server (see StandInServer.cs): ServiceStandIn <port> [version] [api-key]
using System;
using System.Threading;

namespace ServiceStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            string version = args.Length > 1 ? args[1] : "1.00";
            string apiKey = args.Length > 2 ? args[2] : null;
            using (var server = new StandInServer(port, version, apiKey))
            {
                server.Start();
                Console.WriteLine($"Stand-in server on http://127.0.0.1:{port}/ (version {version})");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
