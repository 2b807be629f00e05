// Stand-in for the outside services the synchronizer calls at fixed addresses (cloud licence check, cloud migration
// service, product analytics collector, Google Analytics collect), used only for local runs and tests: entry point.
// Usage: CloudServices.exe <port> [data.json]  (listens on http://127.0.0.1:<port>/, commands queued from
// cloud-services.json beside it)
using System;
using System.IO;
using System.Threading;

namespace CloudServices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: CloudServices <port> [data.json]");
                return 2;
            }
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloud-services.json");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (var server = new Server(port, data))
            {
                server.Start();
                Console.WriteLine("Cloud services stand-in listening on " + server.BaseUrl + "/");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
