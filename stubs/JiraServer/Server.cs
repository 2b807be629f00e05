// Stand-in for a Jira server (used only for local runs and tests): HttpListener on 127.0.0.1, Basic authentication, routing.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JiraServer
{
    /// <summary>One incoming call as the handlers see it.</summary>
    public class Call
    {
        public HttpListenerRequest Request;
        public Match Route;
        public JObject User;
        public byte[] Body;
        public NameValueCollection Query => Request.QueryString;
        public string BaseUrl;

        public string this[string routeGroup] => Uri.UnescapeDataString(Route.Groups[routeGroup].Value);

        public JToken Json
        {
            get
            {
                if (Body.Length == 0) return new JObject();
                try
                {
                    return JToken.Parse(Encoding.UTF8.GetString(Body));
                }
                catch (JsonException e)
                {
                    throw new Reply(400, Server.Errors("Unexpected character in the JSON body: " + e.Message));
                }
            }
        }

        public int Int(string name, int fallback) => int.TryParse(Query[name], out int v) ? v : fallback;
    }

    /// <summary>An answer; thrown to leave a handler early (404, 400, ...).</summary>
    public class Reply : Exception
    {
        public int Status;
        public JToken Json;
        public byte[] Bytes;
        public string ContentType = "application/json;charset=UTF-8";

        public Reply(int status, JToken json = null)
        {
            Status = status;
            Json = json;
        }
    }

    public class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<(string method, Regex path, Func<Call, Reply> handler)> routes = new List<(string, Regex, Func<Call, Reply>)>();
        private Thread thread;

        public Store Store { get; }

        public string BaseUrl { get; }

        public Server(int port, string seedPath)
        {
            Store = Store.Load(seedPath);
            BaseUrl = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(BaseUrl + "/");
            Api.Register(this);
        }

        public void Route(string method, string pattern, Func<Call, Reply> handler)
        {
            routes.Add((method, new Regex("^" + pattern + "/?$", RegexOptions.IgnoreCase), handler));
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "Jira stand-in" };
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
            Reply reply;
            try
            {
                reply = Dispatch(context.Request);
            }
            catch (Reply r)
            {
                reply = r;
            }
            catch (FieldError e)
            {
                reply = new Reply(400, new JObject { ["errorMessages"] = new JArray(), ["errors"] = new JObject { [e.Field] = e.Message } });
            }
            catch (JqlError e)
            {
                reply = new Reply(400, Errors(e.Message));
            }
            catch (Exception e)
            {
                reply = new Reply(500, Errors(e.ToString()));
            }
            try
            {
                var response = context.Response;
                response.StatusCode = reply.Status;
                if (reply.Status == 401) response.AddHeader("WWW-Authenticate", "Basic realm=\"protected-area\"");
                // The node header always carries the fixed name node1, where a Jira Data Center
                // cluster names the node that actually answered.
                if ((bool?)Store.ServerInfo["dataCenter"] == true) response.AddHeader("X-ANODEID", "node1");
                byte[] bytes = reply.Bytes ?? (reply.Json == null ? new byte[0] : Encoding.UTF8.GetBytes(reply.Json.ToString(Formatting.None)));
                if (bytes.Length > 0) response.ContentType = reply.ContentType;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                // the client went away, or the listener already answered (411 for a body without a length)
            }
        }

        private Reply Dispatch(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            var user = Authenticate(request, path);
            foreach (var (method, pattern, handler) in routes)
            {
                var match = pattern.Match(path);
                if (!match.Success) continue;
                if (!string.Equals(method, request.HttpMethod, StringComparison.OrdinalIgnoreCase)) continue;
                var call = new Call { Request = request, Route = match, User = user, Body = body, BaseUrl = BaseUrl };
                lock (Store)
                {
                    return handler(call);
                }
            }
            bool known = routes.Any(r => r.path.IsMatch(path));
            return new Reply(known ? 405 : 404, Errors(known ? "Method not allowed" : "null for uri: " + request.Url));
        }

        /// <summary>
        /// Basic authentication by user name or e-mail address and password. Wrong credentials answer 401;
        /// only serverInfo may be read without any credentials, as Jira allows.
        /// </summary>
        private JObject Authenticate(HttpListenerRequest request, string path)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                if (path.EndsWith("/serverInfo", StringComparison.OrdinalIgnoreCase)) return null;
                throw new Reply(401, Errors("You are not authenticated. Authentication required to perform this operation."));
            }
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                throw new Reply(401, Errors("Malformed Basic authentication header."));
            }
            int colon = decoded.IndexOf(':');
            string name = colon < 0 ? decoded : decoded.Substring(0, colon);
            string password = colon < 0 ? "" : decoded.Substring(colon + 1);
            JObject user;
            lock (Store)
            {
                user = Store.Users.FirstOrDefault(u => string.Equals((string)u["name"], name, StringComparison.OrdinalIgnoreCase)
                                                       || string.Equals((string)u["emailAddress"], name, StringComparison.OrdinalIgnoreCase));
            }
            if (user == null || (string)user["password"] != password)
                throw new Reply(401, Errors("Login failed: wrong user name or password."));
            return user;
        }

        public static JObject Errors(params string[] messages) => new JObject { ["errorMessages"] = new JArray(messages), ["errors"] = new JObject() };

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }
    }
}
