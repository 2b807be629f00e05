// Stands in for a TFS / Azure DevOps server (none can be had here): the HTTP core. An HttpListener on 127.0.0.1, a
// route table that other files of this partial class fill (every instance method named Register*Routes is called at
// start), the collection/project prefix of each path, Basic credentials (checked against a user's password where the
// data file gives one, else accepted as given) and JSON replies. Every reply carries the X-TFS-ProcessId header; the
// home page under /tfs asks for Windows login (NTLM) as an on-premises server does, the root one is a cloud server's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TfsServer
{
    public partial class TfsStandIn : IDisposable
    {
        /// <summary>tfsserver.json beside the program (CodeBase, not Location: test runners run a shadow copy).</summary>
        public static string DefaultDataFile => Path.Combine(Path.GetDirectoryName(new Uri(typeof(TfsStandIn).Assembly.CodeBase).LocalPath), "tfsserver.json");

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Route> routes = new List<Route>();
        private readonly object gate = new object();
        private readonly string processId = Guid.NewGuid().ToString();
        private Thread loop;

        public TfsStandIn(int port, string dataFile = null)
        {
            Port = port;
            Data = JObject.Parse(File.ReadAllText(dataFile ?? DefaultDataFile));
            CollectionName = (string)Data["collection"]["name"];
            LoadState();
            foreach (var register in GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                         .Where(m => m.Name.StartsWith("Register") && m.Name.EndsWith("Routes") && m.GetParameters().Length == 0)
                         .OrderBy(m => m.Name, StringComparer.Ordinal))
            {
                register.Invoke(this, null);
            }

            listener.Prefixes.Add(BaseUrl);
        }

        public int Port { get; }

        /// <summary>The seed data as read from the data file; the state below is built from it and then lives in memory.</summary>
        public JObject Data { get; }

        public string CollectionName { get; }

        public string BaseUrl => $"http://127.0.0.1:{Port}/";

        public string CollectionUrl => BaseUrl + CollectionName;

        public void Start()
        {
            listener.Start();
            loop = new Thread(Listen) { IsBackground = true, Name = "TfsStandIn" };
            loop.Start();
        }

        public void Dispose()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }

            listener.Close();
        }

        /// <summary>Adds a route. The pattern is a regular expression over the path after the collection (and an
        /// optional leading project segment when the pattern starts with "{project}").</summary>
        protected void Map(string method, string pattern, Func<Request, object> handler)
        {
            bool withProject = pattern.StartsWith("{project}");
            if (withProject)
            {
                pattern = pattern.Substring("{project}".Length);
            }

            routes.Add(new Route(method, new Regex("^" + pattern + "/?$", RegexOptions.IgnoreCase), withProject, handler));
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                // Dispatch and every route handler run one request at a time under this lock,
                // whereas a real TFS server answers requests in parallel, so a slow handler here
                // holds up every other request.
                lock (gate)
                {
                    reply = Dispatch(context.Request);
                }
            }
            catch (ServerError e)
            {
                reply = Reply.Error(e.Status, e.Message);
            }
            catch (Exception e)
            {
                reply = Reply.Error(500, e.Message);
            }

            try
            {
                reply.Headers["X-TFS-ProcessId"] = processId;
                Write(context.Response, reply, context.Request.HttpMethod == "HEAD");
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
            {
            }
        }

        private Reply Dispatch(HttpListenerRequest http)
        {
            var path = Uri.UnescapeDataString(http.Url.AbsolutePath).TrimEnd('/');
            var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var onPremises = segments.Count > 0 && segments[0].Equals("tfs", StringComparison.OrdinalIgnoreCase);
            if (onPremises)
            {
                segments.RemoveAt(0);
            }

            var collectionGiven = segments.Count > 0 && segments[0].Equals(CollectionName, StringComparison.OrdinalIgnoreCase);
            if (collectionGiven)
            {
                segments.RemoveAt(0);
            }

            var apiIndex = segments.FindIndex(s => s.StartsWith("_"));
            if (apiIndex < 0)
            {
                // The server's home page: answers reachability checks without credentials (on premises: a login challenge).
                if (segments.Count == 0 && onPremises)
                {
                    var challenge = Reply.Error(401, "TF400813: The user is not authorized to access this resource.");
                    challenge.Headers["WWW-Authenticate"] = "Negotiate,NTLM";
                    return challenge;
                }

                return segments.Count == 0 ? new Reply(200, "text/html", Encoding.UTF8.GetBytes("<html><body>TFS stand-in</body></html>")) : Reply.Error(404, "Page not found.");
            }

            if (apiIndex > 1)
            {
                throw new ServerError(404, $"TF400813: The collection '{segments[0]}' was not found on this server.");
            }

            JObject project = null;
            if (apiIndex == 1)
            {
                project = FindProject(segments[0]);
                if (project == null && !collectionGiven)
                {
                    throw new ServerError(404, $"TF400813: The collection '{segments[0]}' was not found on this server.");
                }

                project = project ?? throw new ServerError(404, $"TF200016: The following project does not exist: {segments[0]}. Verify that the name of the project is correct and that the project exists on the specified server.");
            }

            var request = new Request(this, http, project, ReadBody(http));
            if (request.User == null)
            {
                var unauthorized = Reply.Error(401, "TF400813: The user is not authorized to access this resource.");
                unauthorized.Headers["WWW-Authenticate"] = "Basic realm=\"TfsStandIn\"";
                return unauthorized;
            }

            var rest = "/" + string.Join("/", segments.Skip(apiIndex));
            var knownPath = false;
            foreach (var route in routes)
            {
                if (project != null && !route.WithProject)
                {
                    continue;
                }

                var match = route.Pattern.Match(rest);
                if (!match.Success)
                {
                    continue;
                }

                knownPath = true;
                if (!route.Method.Equals(http.HttpMethod == "HEAD" ? "GET" : http.HttpMethod, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                request.Match = match;
                var result = route.Handler(request);
                return result as Reply ?? Reply.Json(200, result);
            }

            return knownPath ? Reply.Error(405, $"The method {http.HttpMethod} is not allowed on {rest}.") : Reply.Error(404, $"The resource {path} was not found.");
        }

        private static byte[] ReadBody(HttpListenerRequest http)
        {
            if (!http.HasEntityBody)
            {
                return new byte[0];
            }

            using (var memory = new MemoryStream())
            {
                http.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static void Write(HttpListenerResponse response, Reply reply, bool headersOnly)
        {
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType;
            foreach (var header in reply.Headers)
            {
                response.Headers[header.Key] = header.Value;
            }

            response.ContentLength64 = reply.Body.Length;
            if (!headersOnly)
            {
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }

            response.OutputStream.Close();
        }

        /// <summary>A project by name or id, or null.</summary>
        public JObject FindProject(string nameOrId)
        {
            return ((JArray)Data["projects"]).OfType<JObject>().FirstOrDefault(p =>
                string.Equals((string)p["name"], nameOrId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals((string)p["id"], nameOrId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The user the Basic credentials name (by unique name, account name or mail); with an empty or unknown
        /// user name (a personal access token) the first user of the data file.</summary>
        public JObject FindUserForCredentials(string userName)
        {
            var users = ((JArray)Data["users"]).OfType<JObject>().ToList();
            if (!string.IsNullOrEmpty(userName))
            {
                var account = userName.Contains("\\") ? userName.Substring(userName.IndexOf('\\') + 1) : userName;
                var match = users.FirstOrDefault(u =>
                    string.Equals((string)u["uniqueName"], userName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals((string)u["mailAddress"], userName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(((string)u["uniqueName"])?.Split('\\').Last(), account, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    return match;
                }
            }

            return users.First();
        }

        private sealed class Route
        {
            public Route(string method, Regex pattern, bool withProject, Func<Request, object> handler)
            {
                Method = method;
                Pattern = pattern;
                WithProject = withProject;
                Handler = handler;
            }

            public string Method { get; }

            public Regex Pattern { get; }

            /// <summary>Routes under a project also answer at collection level (the project then comes from the body or is none).</summary>
            public bool WithProject { get; }

            public Func<Request, object> Handler { get; }
        }
    }

    /// <summary>One request: its project (when the path names one), query, body and the user of its credentials.</summary>
    public class Request
    {
        public Request(TfsStandIn server, HttpListenerRequest http, JObject project, byte[] body)
        {
            Server = server;
            Http = http;
            Project = project;
            Body = body;
            var header = http.Headers["Authorization"];
            if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                var userName = decoded.Contains(":") ? decoded.Substring(0, decoded.IndexOf(':')) : decoded;
                User = server.FindUserForCredentials(userName);
                if (User?["password"] != null && (string)User["password"] != decoded.Substring(userName.Length).TrimStart(':'))
                {
                    User = null;
                }
            }
            else if (header != null)
            {
                // A header with any scheme other than Basic, such as Negotiate, NTLM or Bearer, is
                // taken as the first user of the data file with no handshake and no check, whereas
                // a real server runs the Windows login exchange or validates the token and answers
                // 401 when that fails.
                User = server.FindUserForCredentials(null);
            }
        }

        public TfsStandIn Server { get; }

        public HttpListenerRequest Http { get; }

        public JObject Project { get; }

        public byte[] Body { get; }

        public JObject User { get; }

        public Match Match { get; set; }

        public string this[string group] => Match.Groups[group].Success ? Match.Groups[group].Value : null;

        public string Query(string name) => Http.QueryString[name];

        public int? QueryInt(string name) => int.TryParse(Query(name), out var value) ? value : (int?)null;

        public bool QueryBool(string name) => "true".Equals(Query(name), StringComparison.OrdinalIgnoreCase);

        public string BodyText => Encoding.UTF8.GetString(Body);

        public JToken BodyJson => Body.Length == 0 ? null : JToken.Parse(BodyText, new JsonLoadSettings());

        /// <summary>"{collection}" or "{collection}/{project id}" as an absolute URL, for the url properties of replies.</summary>
        public string CollectionUrl => Server.CollectionUrl;

        public string ProjectUrl(JObject project) => Server.CollectionUrl + "/" + (string)project["id"];
    }

    public class Reply
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        public Reply(int status, string contentType, byte[] body)
        {
            Status = status;
            ContentType = contentType;
            Body = body;
        }

        public int Status { get; }

        public string ContentType { get; }

        public byte[] Body { get; }

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public static Reply Json(int status, object value)
        {
            var text = value == null ? string.Empty : JsonConvert.SerializeObject(value, Settings);
            return new Reply(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        public static Reply Error(int status, string message)
        {
            // Only two typeKey values appear here, chosen by the status alone, and typeName is
            // left out, whereas the JSON errors of a real TFS server carry a typeName and a
            // typeKey that name the specific exception, such as the one for a project that does
            // not exist.
            return Json(status, new JObject { ["$id"] = "1", ["message"] = message, ["typeKey"] = status == 404 ? "NotFoundException" : "ServerException", ["errorCode"] = 0 });
        }

        /// <summary>A list reply as the REST API sends it: {"count": n, "value": [...]}.</summary>
        public static JObject List(IEnumerable<JToken> items)
        {
            var array = new JArray(items);
            return new JObject { ["count"] = array.Count, ["value"] = array };
        }
    }

    /// <summary>Thrown by handlers to answer with an HTTP error and a message.</summary>
    public class ServerError : Exception
    {
        public ServerError(int status, string message) : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }
}
