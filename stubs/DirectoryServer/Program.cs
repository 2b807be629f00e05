// Stand-in for an Active Directory domain controller (used only for local runs and tests): entry point.
// Usage: DirectoryServer.exe <port> [seed.json]  (listens on http://127.0.0.1:<port>/, seeded from directory-seed.json beside it)
using System;
using System.IO;
using System.Threading;

namespace DirectoryServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: DirectoryServer <port> [seed.json]");
                return 2;
            }
            string seed = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory-seed.json");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (var server = new Server(port, seed))
            {
                server.Start();
                Console.WriteLine("Directory stand-in listening on " + server.BaseUrl + "/");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
