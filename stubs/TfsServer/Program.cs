// Stands in for a TFS / Azure DevOps server (none can be had here): entry point of the console program.
// Usage: TfsServer.exe PORT [DATA_FILE]   (listens on http://127.0.0.1:PORT/, seeded from tfsserver.json beside it)
using System;
using System.Threading;

namespace TfsServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: TfsServer.exe PORT [DATA_FILE]");
                return 2;
            }

            using (var server = new TfsStandIn(port, args.Length > 1 ? args[1] : TfsStandIn.DefaultDataFile))
            {
                server.Start();
                Console.WriteLine($"TFS stand-in listening on {server.BaseUrl} (collection {server.CollectionUrl}); Ctrl-C stops it.");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }

            return 0;
        }
    }
}
