// Stand-in for an SMTP mail server (used only for local runs and tests): entry point.
// Usage: SmtpServer.exe <port> [folder]  (listens on 127.0.0.1:<port>; each received mail is kept as an .eml file in
// folder, default ./mails beside the executable)
using System;
using System.IO;
using System.Threading;

namespace SmtpServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: SmtpServer <port> [folder]");
                return 2;
            }
            string folder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mails");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (var server = new Server(port, folder))
            {
                server.Received += mail => Console.WriteLine($"mail from {mail.From} to {string.Join(", ", mail.To)} kept as {mail.FilePath}");
                server.Start();
                Console.WriteLine($"SMTP stand-in listening on 127.0.0.1:{server.Port}, mails kept in {folder}");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
