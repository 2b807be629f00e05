// Stand-in for the outside services the synchronizer calls at fixed addresses (used only for local runs and tests):
// the cloud licence check (rest/synchronizer/v2, always refuses), the cloud migration service
// (rest/selfhosted/migration/...), the product analytics collector (POST .../events, gzip JSON) and Google Analytics
// (POST .../collect, form data). HttpListener on 127.0.0.1; everything received is kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServices
{
    public class Server : IDisposable
    {
        private static readonly string[] CommandTypes = { "ECHO", "SEND_ALL_PROFILES", "GET_MIGRATED_PROFILES" };
        private const string Migration = "(?:/.*)?/rest/selfhosted/migration/";

        private readonly HttpListener listener = new HttpListener();
        private readonly List<(string method, Regex path, Func<HttpListenerRequest, Match, byte[], (int, JToken)> handler)> routes =
            new List<(string, Regex, Func<HttpListenerRequest, Match, byte[], (int, JToken)>)>();
        private readonly object gate = new object();
        private readonly List<JObject> commands = new List<JObject>();
        private readonly Dictionary<string, JArray> migratedProfiles = new Dictionary<string, JArray>();
        /// <summary>Everything received, by kind: licence, entry, command, echo, profiles, acknowledge, error, batches, events, collect.</summary>
        private readonly Dictionary<string, List<JObject>> received = new Dictionary<string, List<JObject>>();
        private Thread thread;

        public string BaseUrl { get; }


        public Server(int port, string dataPath = null)
        {
            BaseUrl = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(BaseUrl + "/");
            if (dataPath != null && File.Exists(dataPath))
            {
                var data = JObject.Parse(File.ReadAllText(dataPath));
                foreach (var command in data["commands"] ?? new JArray())
                    Queue((string)command["commandType"], (string)command["migrationId"], (string)command["synchronizerId"]);
                foreach (var migration in (JObject)data["migratedProfiles"] ?? new JObject())
                    SetMigratedProfiles(migration.Key, (JArray)migration.Value);
            }

            Route("GET", "(?:/.*)?/rest/synchronizer/v2", LicenceCheck);
            Route("PUT", Migration + "(?<sid>[^/]+)/entry", Entry);
            Route("GET", Migration + "(?<sid>[^/]+)/command", NextCommand);
            Route("GET", Migration + "command/echo", Echo);
            Route("POST", Migration + "command/profiles", Profiles);
            Route("GET", Migration + "command/(?<sid>[^/]+)/migrated-profiles", MigratedProfiles);
            Route("PUT", Migration + "(?<sid>[^/]+)/profile/(?<pid>[^/]+)/acknowledge", Acknowledge);
            Route("POST", Migration + "error", Error);
            Route("POST", "(?:/.*)?/events", AnalyticsEvents);
            // Only POST is routed for collect, so a hit sent as a GET query string gets 405 here,
            // while the Universal Analytics collect endpoint also accepts GET.
            Route("POST", "(?:/.*)?/collect", GoogleAnalyticsHit);
        }

        /// <summary>Queues a migration command; without a synchronizer id the first synchronizer that polls takes it.</summary>
        public void Queue(string commandType, string migrationId, string synchronizerId = null)
        {
            if (!CommandTypes.Contains(commandType) || string.IsNullOrEmpty(migrationId))
                throw new ArgumentException($"Not a migration command: '{commandType}' for migration '{migrationId}'.");
            lock (gate)
                commands.Add(new JObject { ["migrationId"] = migrationId, ["commandType"] = commandType, ["synchronizerId"] = synchronizerId });
        }

        /// <summary>The profile configurations GET_MIGRATED_PROFILES hands back for a migration.</summary>
        public void SetMigratedProfiles(string migrationId, JArray profiles)
        {
            lock (gate)
                migratedProfiles[migrationId] = profiles;
        }

        /// <summary>What was received of one kind so far (a copy).</summary>
        public IReadOnlyList<JObject> Kept(string kind)
        {
            lock (gate)
                return received.TryGetValue(kind, out var list) ? list.ToList() : new List<JObject>();
        }

        private void Keep(string kind, JObject what)
        {
            if (!received.TryGetValue(kind, out var list))
                received[kind] = list = new List<JObject>();
            list.Add(what);
        }

        private void Route(string method, string pattern, Func<HttpListenerRequest, Match, byte[], (int, JToken)> handler)
        {
            routes.Add((method, new Regex("^" + pattern + "/?$", RegexOptions.IgnoreCase), handler));
        }

        /// <summary>
        /// The licence check for Jira Cloud: Basic authentication required, the answer is always "not granted".
        /// </summary>
        private (int, JToken) LicenceCheck(HttpListenerRequest request, Match route, byte[] body)
        {
            if (!(request.Headers["Authorization"] ?? "").StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return (401, Errors("Authentication required."));
            Keep("licence", new JObject { ["myVersion"] = request.QueryString["myVersion"], ["url"] = request.QueryString["url"] });
            return (200, new JObject { ["granted"] = false, ["isEvaluation"] = false });
        }

        /// <summary>Registers a synchronizer for migration; 202 as the caller expects.</summary>
        private (int, JToken) Entry(HttpListenerRequest request, Match route, byte[] body)
        {
            var token = MigrationToken(request);
            var entry = new JObject { ["synchronizerId"] = route.Groups["sid"].Value, ["jiraCloudUrl"] = token["jiraCloudUrl"] };
            Keep("entry", entry);
            return (202, entry);
        }

        /// <summary>
        /// Hands out the first command queued for this synchronizer (or for any), once; 204 when there is none.
        /// </summary>
        private (int, JToken) NextCommand(HttpListenerRequest request, Match route, byte[] body)
        {
            MigrationToken(request);
            string synchronizerId = route.Groups["sid"].Value;
            var command = commands.FirstOrDefault(c => (string)c["synchronizerId"] == null
                                                       || string.Equals((string)c["synchronizerId"], synchronizerId, StringComparison.OrdinalIgnoreCase));
            if (command == null)
                return (204, null);
            commands.Remove(command);
            Keep("command", new JObject { ["synchronizerId"] = synchronizerId, ["migrationId"] = command["migrationId"], ["commandType"] = command["commandType"] });
            return (200, new JObject { ["migrationId"] = command["migrationId"], ["commandType"] = command["commandType"] });
        }

        private (int, JToken) Echo(HttpListenerRequest request, Match route, byte[] body)
        {
            MigrationToken(request);
            var echo = MigrationHeaders(request, true);
            Keep("echo", echo);
            return (200, echo);
        }

        /// <summary>Keeps the profiles a synchronizer sends for a migration (SEND_ALL_PROFILES).</summary>
        private (int, JToken) Profiles(HttpListenerRequest request, Match route, byte[] body)
        {
            MigrationToken(request);
            var sent = MigrationHeaders(request, true);
            sent["profiles"] = Json(body) as JArray ?? throw new Reply(400, Errors("A list of profile configurations is expected."));
            Keep("profiles", sent);
            return (200, new JObject { ["migrationId"] = sent["migrationId"], ["received"] = ((JArray)sent["profiles"]).Count });
        }

        /// <summary>
        /// The profile configurations of a migration: those given by the data file or a test, else the profiles last
        /// sent under that migration, moved to the Jira Cloud site named in the migration token.
        /// </summary>
        private (int, JToken) MigratedProfiles(HttpListenerRequest request, Match route, byte[] body)
        {
            var token = MigrationToken(request);
            string migrationId = (string)MigrationHeaders(request, false)["migrationId"];
            if (migratedProfiles.TryGetValue(migrationId, out var given))
                return (200, given);
            var sent = received.TryGetValue("profiles", out var list) ? list.LastOrDefault(p => (string)p["migrationId"] == migrationId) : null;
            var profiles = (JArray)sent?["profiles"].DeepClone() ?? new JArray();
            foreach (var profile in profiles.OfType<JObject>())
            {
                var jira = profile["jiraConfiguration"] as JObject ?? new JObject();
                jira["url"] = ((string)token["jiraCloudUrl"]).TrimEnd('/');
                jira["isCloud"] = true;
                profile["jiraConfiguration"] = jira;
            }
            return (200, profiles);
        }

        private (int, JToken) Acknowledge(HttpListenerRequest request, Match route, byte[] body)
        {
            MigrationToken(request);
            var acknowledgement = MigrationHeaders(request, true);
            acknowledgement["profileId"] = route.Groups["pid"].Value;
            acknowledgement["success"] = Json(body)["success"] ?? throw new Reply(400, Errors("'success' is missing."));
            Keep("acknowledge", acknowledgement);
            return (200, acknowledgement);
        }

        private (int, JToken) Error(HttpListenerRequest request, Match route, byte[] body)
        {
            MigrationToken(request);
            var error = MigrationHeaders(request, true);
            error["message"] = Json(body)["message"];
            Keep("error", error);
            return (200, error);
        }

        /// <summary>The product analytics collector: a gzip-compressed JSON array of events; each batch and event is kept.</summary>
        private (int, JToken) AnalyticsEvents(HttpListenerRequest request, Match route, byte[] body)
        {
            if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            {
                using (var gzip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
                using (var plain = new MemoryStream())
                {
                    gzip.CopyTo(plain);
                    body = plain.ToArray();
                }
            }
            var events = Json(body) as JArray ?? throw new Reply(400, Errors("A list of events is expected."));
            Keep("batches", new JObject { ["contentEncoding"] = request.Headers["Content-Encoding"], ["count"] = events.Count });
            foreach (var analyticsEvent in events.OfType<JObject>())
                Keep("events", analyticsEvent);
            return (200, new JObject { ["received"] = events.Count });
        }

        /// <summary>Google Analytics collect: the posted form fields are kept as one hit.</summary>
        private (int, JToken) GoogleAnalyticsHit(HttpListenerRequest request, Match route, byte[] body)
        {
            var hit = new JObject();
            foreach (var pair in Encoding.UTF8.GetString(body).Split('&').Where(p => p.Length > 0))
            {
                int equals = pair.IndexOf('=');
                string key = Uri.UnescapeDataString((equals < 0 ? pair : pair.Substring(0, equals)).Replace('+', ' '));
                hit[key] = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
            }
            Keep("collect", hit);
            return (200, null);
        }

        /// <summary>
        /// The migration token sent as "Bearer": a JWT whose payload names the Jira Cloud site and has not expired;
        /// otherwise 403, as the cloud service answers an invalid token.
        /// </summary>
        private static JObject MigrationToken(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            string[] parts = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim().Split('.') : new string[0];
            try
            {
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))));
                if ((string)claims["jiraCloudUrl"] != null && (long)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                    return claims;
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is JsonException || e is ArgumentException || e is InvalidCastException)
            {
            }
            throw new Reply(403, Errors("Migration token is invalid or has expired."));
        }

        private static JObject MigrationHeaders(HttpListenerRequest request, bool withSynchronizer)
        {
            string migrationId = request.Headers["X-MIGRATION-ID"];
            string synchronizerId = request.Headers["X-MIGRATION-SYNCHRONIZER-ID"];
            if (migrationId == null || (withSynchronizer && synchronizerId == null))
                throw new Reply(400, Errors("X-MIGRATION-ID and X-MIGRATION-SYNCHRONIZER-ID headers are required."));
            var headers = new JObject { ["migrationId"] = migrationId };
            if (withSynchronizer)
                headers["synchronizerId"] = synchronizerId;
            return headers;
        }

        private static JToken Json(byte[] body)
        {
            try
            {
                return body.Length == 0 ? new JObject() : JToken.Parse(Encoding.UTF8.GetString(body));
            }
            catch (JsonException e)
            {
                throw new Reply(400, Errors("Malformed JSON: " + e.Message));
            }
        }

        private static JObject Errors(string message) => new JObject { ["errorMessages"] = new JArray(message), ["errors"] = new JObject() };

        public void Start()
        {
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "Cloud services stand-in" };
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
            var request = context.Request;
            int status;
            JToken json;
            try
            {
                byte[] body;
                using (var memory = new MemoryStream())
                {
                    request.InputStream.CopyTo(memory);
                    body = memory.ToArray();
                }
                string path = request.Url.AbsolutePath;
                var route = routes.Select(r => (r.method, r.handler, match: r.path.Match(path))).Where(r => r.match.Success).ToList();
                var handler = route.FirstOrDefault(r => string.Equals(r.method, request.HttpMethod, StringComparison.OrdinalIgnoreCase));
                if (handler.handler == null)
                    (status, json) = route.Count > 0 ? (405, Errors("Method not allowed")) : (404, Errors("Not found: " + path));
                else
                    lock (gate)
                        (status, json) = handler.handler(request, handler.match, body);
            }
            catch (Reply reply)
            {
                (status, json) = (reply.Status, reply.Json);
            }
            catch (Exception e)
            {
                (status, json) = (500, Errors(e.ToString()));
            }
            try
            {
                var response = context.Response;
                response.StatusCode = status;
                byte[] bytes = json == null ? new byte[0] : Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
                if (bytes.Length > 0) response.ContentType = "application/json;charset=UTF-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                // the client went away, or the listener already answered (411 for a body without a length)
            }
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        /// <summary>An error answer, thrown to leave a handler early.</summary>
        private class Reply : Exception
        {
            public readonly int Status;
            public readonly JToken Json;

            public Reply(int status, JToken json)
            {
                Status = status;
                Json = json;
            }
        }
    }
}
