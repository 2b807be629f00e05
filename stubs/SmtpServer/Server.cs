// Stand-in for an SMTP mail server (used only for local runs and tests): TcpListener on 127.0.0.1 speaking the part
// of SMTP (RFC 5321) a mail client needs to hand over mail: EHLO/HELO, AUTH LOGIN and AUTH PLAIN (any credentials are
// accepted and noted), MAIL FROM, RCPT TO, DATA, RSET, NOOP, QUIT. There is no TLS: STARTTLS is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpServer
{
    /// <summary>One mail as received: envelope, the authenticated user (if any) and the message text (headers and body).</summary>
    public class ReceivedMail
    {
        public string From;
        public List<string> To = new List<string>();
        public string User;
        public string Data;
        public string FilePath;
        public DateTime ReceivedAt;
    }

    public class Server : IDisposable
    {
        private static readonly Encoding Ascii = new UTF8Encoding(false);

        private readonly TcpListener listener;
        private readonly string folder;
        private readonly List<ReceivedMail> mails = new List<ReceivedMail>();
        private Thread thread;
        private int count;

        public event Action<ReceivedMail> Received;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>The mails received so far, oldest first.</summary>
        public IList<ReceivedMail> Mails
        {
            get
            {
                lock (mails)
                {
                    return mails.ToList();
                }
            }
        }

        /// <param name="folder">where each mail is written as an .eml file; null keeps mails in memory only</param>
        public Server(int port, string folder)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.folder = folder;
        }

        public void Start()
        {
            if (folder != null) Directory.CreateDirectory(folder);
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "SMTP stand-in" };
            thread.Start();
        }

        private void Loop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                new Thread(() => Session(client)) { IsBackground = true, Name = "SMTP session" }.Start();
            }
        }

        private void Session(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Ascii))
            using (var writer = new StreamWriter(stream, Ascii) { NewLine = "\r\n", AutoFlush = true })
            {
                client.ReceiveTimeout = 60000;
                try
                {
                    Converse(reader, writer);
                }
                catch (IOException)
                {
                    // the client went away or fell silent
                }
            }
        }

        private void Converse(StreamReader reader, StreamWriter writer)
        {
            writer.WriteLine("220 127.0.0.1 SMTP stand-in ready");
            bool greeted = false;
            string user = null;
            ReceivedMail mail = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                string argument = line.Length > verb.Length ? line.Substring(verb.Length).Trim() : "";
                switch (verb)
                {
                    case "EHLO":
                        greeted = true;
                        mail = null;
                        writer.WriteLine("250-127.0.0.1 greets " + argument);
                        writer.WriteLine("250-AUTH LOGIN PLAIN");
                        writer.WriteLine("250 HELP");
                        break;
                    case "HELO":
                        greeted = true;
                        mail = null;
                        writer.WriteLine("250 127.0.0.1 greets " + argument);
                        break;
                    case "AUTH":
                        user = Authenticate(argument, reader, writer) ?? user;
                        break;
                    case "MAIL":
                        if (!greeted) writer.WriteLine("503 Send EHLO or HELO first");
                        else if (!argument.StartsWith("FROM:", StringComparison.OrdinalIgnoreCase)) writer.WriteLine("501 Syntax: MAIL FROM:<address>");
                        else
                        {
                            mail = new ReceivedMail { From = Address(argument.Substring(5)), User = user };
                            writer.WriteLine("250 OK");
                        }
                        break;
                    case "RCPT":
                        if (mail == null) writer.WriteLine("503 Send MAIL FROM first");
                        else if (!argument.StartsWith("TO:", StringComparison.OrdinalIgnoreCase)) writer.WriteLine("501 Syntax: RCPT TO:<address>");
                        else
                        {
                            // Every recipient is accepted with 250 at once; no address is checked
                            // for existence or deliverability, so the 550 a real server may give
                            // for an unknown mailbox never occurs here.
                            mail.To.Add(Address(argument.Substring(3)));
                            writer.WriteLine("250 OK");
                        }
                        break;
                    case "DATA":
                        if (mail == null || mail.To.Count == 0)
                        {
                            writer.WriteLine("503 Send MAIL FROM and RCPT TO first");
                            break;
                        }
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        mail.Data = ReadData(reader);
                        Keep(mail);
                        // The queue id in the reply is only the .eml file name without its
                        // extension, or, when mails are kept in memory only, the tick count of the
                        // receive time.
                        writer.WriteLine("250 OK: queued as " + Path.GetFileNameWithoutExtension(mail.FilePath ?? mail.ReceivedAt.Ticks.ToString()));
                        mail = null;
                        break;
                    case "RSET":
                        mail = null;
                        writer.WriteLine("250 OK");
                        break;
                    case "NOOP":
                        writer.WriteLine("250 OK");
                        break;
                    case "STARTTLS":
                        writer.WriteLine("454 TLS not available");
                        break;
                    case "QUIT":
                        writer.WriteLine("221 Bye");
                        return;
                    default:
                        // VRFY, which RFC 5321 counts among the commands a server implements, gets
                        // this 502 like any other verb not listed above.
                        writer.WriteLine("502 Command not implemented");
                        break;
                }
            }
        }

        /// <summary>AUTH LOGIN or AUTH PLAIN, with or without the initial response; answers the user name.</summary>
        private static string Authenticate(string argument, StreamReader reader, StreamWriter writer)
        {
            string[] parts = argument.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string mechanism = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
            string initial = parts.Length > 1 ? parts[1] : null;
            try
            {
                switch (mechanism)
                {
                    case "LOGIN":
                        string user = initial;
                        if (user == null)
                        {
                            writer.WriteLine("334 " + Convert.ToBase64String(Ascii.GetBytes("Username:")));
                            user = reader.ReadLine();
                        }
                        writer.WriteLine("334 " + Convert.ToBase64String(Ascii.GetBytes("Password:")));
                        // The password line is read and thrown away so the exchange stays in step;
                        // it is never checked, so this path always ends in 235, where a real RFC
                        // 5321 server can answer 535 on wrong credentials.
                        reader.ReadLine();
                        writer.WriteLine("235 Authentication successful");
                        return Ascii.GetString(Convert.FromBase64String(user));
                    case "PLAIN":
                        if (initial == null)
                        {
                            writer.WriteLine("334 ");
                            initial = reader.ReadLine();
                        }
                        // authorization identity \0 user \0 password
                        string[] fields = Ascii.GetString(Convert.FromBase64String(initial)).Split('\0');
                        writer.WriteLine("235 Authentication successful");
                        return fields.Length > 1 ? fields[1] : fields[0];
                }
            }
            catch (FormatException)
            {
                writer.WriteLine("501 Malformed base64");
                return null;
            }
            writer.WriteLine("504 Unrecognized authentication type");
            return null;
        }

        private static string Address(string path)
        {
            // "<a@b> SIZE=123" gives a@b
            string text = path.Trim();
            int open = text.IndexOf('<'), close = text.IndexOf('>');
            return open >= 0 && close > open ? text.Substring(open + 1, close - open - 1) : text.Split(' ')[0];
        }

        /// <summary>The message text up to the line holding a single dot, with dot-stuffing undone.</summary>
        private static string ReadData(StreamReader reader)
        {
            var data = new StringBuilder();
            string line;
            while ((line = reader.ReadLine()) != null && line != ".")
            {
                data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
            }
            if (line == null) throw new IOException("connection closed inside DATA");
            return data.ToString();
        }

        private void Keep(ReceivedMail mail)
        {
            mail.ReceivedAt = DateTime.UtcNow;
            if (folder != null)
            {
                int number = Interlocked.Increment(ref count);
                mail.FilePath = Path.Combine(folder, $"{mail.ReceivedAt:yyyyMMdd-HHmmss-fff}-{number}.eml");
                File.WriteAllText(mail.FilePath, mail.Data, Ascii);
            }
            lock (mails)
            {
                mails.Add(mail);
            }
            Received?.Invoke(mail);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
