// Stand-in for an Active Directory domain controller (used only for local runs and tests): the users and groups of one
// domain, served as HTTP/JSON on 127.0.0.1 with Basic authentication by sAMAccountName, DOMAIN\sAMAccountName or
// userPrincipalName. The root entry may be read anonymously, as a directory's rootDSE; binds and searches need
// credentials of an enabled account.
//   GET /                         the root: defaultNamingContext, domain (NetBIOS name), dnsDomain
//   GET /bind                     checks the credentials sent; answers the bound account's entry
//   GET /users?attribute=&value=  the user entries whose attribute equals the value (case-insensitive)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DirectoryServer
{
    /// <summary>
    /// Loads a JSON seed of users and groups once, then accepts GET requests on a background
    /// listener thread and hands each one to the thread pool. Dispatch routes the root, /bind and
    /// /users paths, and Authenticate checks Basic credentials against the seeded accounts. Entry
    /// builds an account's answer without its password and with a computed distinguishedName and
    /// memberOf. Failures become DirectoryError statuses written back as a JSON message. Start must
    /// run before requests are served, and Dispose stops the listener.
    /// </summary>
    public class Server : IDisposable
    {
        // userAccountControl bit of a disabled account.
        private const int AccountDisabled = 2;

        private readonly HttpListener listener = new HttpListener();
        private readonly JObject seed;
        private Thread thread;

        public string BaseUrl { get; }

        public string Domain => (string)seed["domain"];

        public string NamingContext => string.Join(",", ((string)seed["dnsDomain"]).Split('.').Select(part => "DC=" + part));

        public Server(int port, string seedPath)
        {
            seed = JObject.Parse(File.ReadAllText(seedPath));
            BaseUrl = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "Directory stand-in" };
            thread.Start();
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            JToken answer;
            try
            {
                answer = Dispatch(context.Request);
            }
            catch (DirectoryError e)
            {
                status = e.Status;
                answer = new JObject { ["message"] = e.Message };
            }
            catch (Exception e)
            {
                status = 500;
                answer = new JObject { ["message"] = e.ToString() };
            }
            try
            {
                var response = context.Response;
                response.StatusCode = status;
                if (status == 401) response.AddHeader("WWW-Authenticate", "Basic realm=\"" + Domain + "\"");
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                response.ContentType = "application/json;charset=UTF-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (HttpListenerException)
            {
                // the client went away
            }
        }

        private JToken Dispatch(HttpListenerRequest request)
        {
            if (request.HttpMethod != "GET") throw new DirectoryError(405, "Only GET is served");
            string path = request.Url.AbsolutePath.TrimEnd('/');
            switch (path)
            {
                case "":
                    return new JObject { ["defaultNamingContext"] = NamingContext, ["domain"] = Domain, ["dnsDomain"] = seed["dnsDomain"] };
                case "/bind":
                    return Entry(Authenticate(request));
                case "/users":
                    Authenticate(request);
                    string attribute = request.QueryString["attribute"];
                    string value = request.QueryString["value"];
                    if (string.IsNullOrEmpty(attribute) || value == null) throw new DirectoryError(400, "attribute and value are required");
                    return new JArray(Users.Select(Entry).Where(entry => Matches(entry, attribute, value)));
            }
            throw new DirectoryError(404, "No such object: " + request.Url.AbsolutePath);
        }

        private IEnumerable<JObject> Users => seed["users"].Cast<JObject>();

        /// <summary>Basic credentials of an enabled account; anything else answers 401.</summary>
        private JObject Authenticate(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                throw new DirectoryError(401, "Credentials are required");
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                throw new DirectoryError(401, "Malformed Basic authentication header");
            }
            int colon = decoded.IndexOf(':');
            string name = colon < 0 ? decoded : decoded.Substring(0, colon);
            string password = colon < 0 ? "" : decoded.Substring(colon + 1);
            var user = Users.FirstOrDefault(u => IsNamed(u, name));
            if (user == null || password.Length == 0 || (string)user["password"] != password || (((int?)user["userAccountControl"] ?? 0) & AccountDisabled) != 0)
                throw new DirectoryError(401, "The user name or password is incorrect");
            return user;
        }

        private bool IsNamed(JObject user, string name)
        {
            int slash = name.IndexOf('\\');
            if (slash >= 0)
            {
                string domain = name.Substring(0, slash);
                if (!string.Equals(domain, Domain, StringComparison.OrdinalIgnoreCase) && !string.Equals(domain, (string)seed["dnsDomain"], StringComparison.OrdinalIgnoreCase)) return false;
                name = name.Substring(slash + 1);
            }
            return string.Equals((string)user["sAMAccountName"], name, StringComparison.OrdinalIgnoreCase)
                   || slash < 0 && string.Equals((string)user["userPrincipalName"], name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The user's attributes as the directory shows them: no password, with its DN and group DNs.</summary>
        private JObject Entry(JObject user)
        {
            var entry = (JObject)user.DeepClone();
            entry.Remove("password");
            entry["distinguishedName"] = Dn((string)user["cn"]);
            entry["memberOf"] = new JArray(seed["groups"]
                .Where(g => g["members"].Any(m => string.Equals((string)m, (string)user["sAMAccountName"], StringComparison.OrdinalIgnoreCase)))
                .Select(g => Dn((string)g["cn"])));
            return entry;
        }

        /// <summary>
        /// Every user and group DN is put under the fixed CN=Users container, whereas a real domain
        /// lets objects sit in any organizational unit. For example, dnsDomain a.b and cn Jo give
        /// CN=Jo,CN=Users,DC=a,DC=b.
        /// </summary>
        private string Dn(string cn) => "CN=" + cn + ",CN=Users," + NamingContext;

        private static bool Matches(JObject entry, string attribute, string value)
        {
            var property = entry.Properties().FirstOrDefault(p => string.Equals(p.Name, attribute, StringComparison.OrdinalIgnoreCase));
            if (property == null) return false;
            var values = property.Value is JArray array ? array.ToList() : new List<JToken> { property.Value };
            return values.Any(v => string.Equals(v.ToString(), value, StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }
    }

    public class DirectoryError : Exception
    {
        public int Status { get; }

        public DirectoryError(int status, string message) : base(message)
        {
            Status = status;
        }
    }
}
