// Stand-in for a Jira server (used only for local runs and tests): entry point.
// Usage: JiraServer.exe <port> [seed.json]  (listens on http://127.0.0.1:<port>/, seeded from jira-seed.json beside it)
using System;
using System.IO;
using System.Threading;

namespace JiraServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: JiraServer <port> [seed.json]");
                return 2;
            }
            string seed = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jira-seed.json");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (var server = new Server(port, seed))
            {
                server.Start();
                Console.WriteLine("Jira stand-in listening on " + server.BaseUrl + "/");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
