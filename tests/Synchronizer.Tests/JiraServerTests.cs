using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive.PlatformServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Services;

namespace Synchronizer.Tests
{
    /// <summary>
    /// The Jira stand-in (stubs/JiraServer) on a free loopback port, called the way the project's Jira code calls Jira.
    /// The project's JsonService / RestClient / JqlQuery do not compile yet, so the calls go through the project's
    /// HttpClientFactory (001) and FormUpload (003) with the same URLs, bodies, expected codes and JQL text.
    /// </summary>
    public sealed class JiraServerTests : IDisposable
    {
        private readonly JiraServer.Server server;
        private readonly string jiraUrl;
        private readonly IHttpClientFactory httpClientFactory = NewHttpClientFactory();

        /// <summary>
        /// The project's HttpClientFactory with 001's ConfigService; that type (and IConfigService) also stands in the
        /// web assembly for now, so it is named through 001's assembly.
        /// </summary>
        private static IHttpClientFactory NewHttpClientFactory()
        {
            var factoryType = typeof(ZaldaLor.Synchronizer.Common.Http.HttpClientFactory);
            var config = Activator.CreateInstance(factoryType.Assembly.GetType("ZaldaLor.Synchronizer.Services.ConfigService"));
            return (IHttpClientFactory)Activator.CreateInstance(factoryType, new MemoryCacheFactory(new DefaultSystemClock()), new Md5HashService(), config);
        }

        public JiraServerTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new JiraServer.Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jira-seed.json"));
            server.Start();
            jiraUrl = server.BaseUrl;
        }

        public void Dispose()
        {
            server.Dispose();
            httpClientFactory.Dispose();
        }

        /// <summary>Basic authentication header as the project's BasicAuth writes it ("Basic base64(user:password)").</summary>
        private sealed class BasicHeader : IAuthentication
        {
            private readonly string authorization;

            public BasicHeader(string user, string password)
            {
                authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            }

            public void AddTo(WebClient webClient) => webClient.Headers.Add("Authorization", authorization);
            public void AddTo(HttpClient httpClient) => httpClient.DefaultRequestHeaders.Add("Authorization", authorization);
            public void AddTo(HttpClientHandler httpClientHandler) { }
            public void AddTo(HttpWebRequest httpWebRequest) => httpWebRequest.Headers.Add("Authorization", authorization);
            public string GetStringToHash() => authorization;
        }

        private readonly IAuthentication auth = new BasicHeader("admin", "admin");

        /// <summary>RestClient.RequestAsync + JsonService.JsonOp: relative resource, JSON body, expected codes, raw date strings.</summary>
        private JContainer Json(HttpMethod method, string url, object body, IAuthentication authentication, params HttpStatusCode[] expected)
        {
            var uri = new Uri(url);
            using (var request = new HttpRequestMessage(method, new Uri(uri.PathAndQuery, UriKind.Relative)))
            {
                if (method != HttpMethod.Get && body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                var client = httpClientFactory.Create(new Uri(uri.GetLeftPart(UriPartial.Authority)), authentication);
                var response = client.SendAsync(request).Result;
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Request failed - {response.StatusCode} ({response.ReasonPhrase}) - {response.Content.ReadAsStringAsync().Result}");
                if (!expected.Contains(response.StatusCode))
                    throw new HttpRequestException($"Unexpected status code - {response.StatusCode}");
                using (var reader = new JsonTextReader(new StreamReader(response.Content.ReadAsStreamAsync().Result)))
                    return new JsonSerializer { DateParseHandling = DateParseHandling.None }.Deserialize<JContainer>(reader);
            }
        }

        private string Ticks => "_=" + DateTime.Now.Ticks;

        [Fact]
        public void Issue_is_created_edited_transitioned_commented_attached_linked_found_by_jql_and_read_back_with_its_changelog()
        {
            string api = jiraUrl + "/rest/api/latest/";
            var created = Json(HttpMethod.Post, api + "issue?" + Ticks, new
            {
                fields = new Dictionary<string, object>
                {
                    ["project"] = new { key = "SW" }, ["issuetype"] = new { name = "Bug" }, ["summary"] = "Crash on save",
                    ["description"] = "Steps:\n1. save", ["customfield_10103"] = new { value = "Minor" }
                }
            }, auth, HttpStatusCode.Created);
            string key = created["key"].Value<string>();

            Json(HttpMethod.Put, api + "issue/" + key + "?" + Ticks, new
            {
                fields = new Dictionary<string, object> { ["summary"] = "Crash on save edited", ["customfield_10103"] = new { value = "Major" } }
            }, auth, HttpStatusCode.NoContent);

            var transitions = Json(HttpMethod.Get, api + "issue/" + key + "/transitions?expand=transitions.fields&" + Ticks, null, auth, HttpStatusCode.OK);
            var resolve = transitions["transitions"].First(t => t["to"]["name"].Value<string>() == "Resolved");
            Json(HttpMethod.Post, api + "issue/" + key + "/transitions", new { transition = new { id = resolve["id"].Value<string>() }, fields = new { resolution = new { name = "Fixed" } } },
                auth, HttpStatusCode.NoContent);

            Json(HttpMethod.Post, api + "issue/" + key + "/comment?" + Ticks, new Dictionary<string, string> { { "body", "Seen <b>twice</b>" } }, auth, HttpStatusCode.Created);

            string file = Path.Combine(Path.GetTempPath(), "jira-standin-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "log line");
            try
            {
                using (var response = FormUpload.multipartFormDataPost(api + "issue/" + key + "/attachments", r =>
                       {
                           auth.AddTo(r);
                           r.Headers["X-Atlassian-Token"] = "nocheck";
                       }, new Dictionary<string, string> { { "file", "file://" + file } }))
                {
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                }
            }
            finally
            {
                File.Delete(file);
            }

            Json(HttpMethod.Post, api + "issueLink", new { type = new { id = 10000 }, inwardIssue = new { key }, outwardIssue = new { key = "SW-2" } }, auth, HttpStatusCode.Created);

            // JqlQuery: "(" + the legacy filters as FieldConditionBuilder writes them + ")" + the issue type and project
            // appendix + the update window + ORDER BY.
            string newerThan = DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-dd HH\\:mm", CultureInfo.InvariantCulture);
            string jql = "(summary ~ 'edited' AND 'Severity' = 'Major') AND issuetype IN (\"Bug\", \"Task\") AND project = \"SW\" AND updated >= \"" + newerThan + "\" ORDER BY updated ASC";
            var found = Json(HttpMethod.Post, api + "search?" + Ticks, new { jql, startAt = 0, maxResults = 50 }, auth, HttpStatusCode.OK);
            Assert.Equal(1, found["total"].Value<int>());
            Assert.Equal(key, found["issues"][0]["key"].Value<string>());

            var issue = Json(HttpMethod.Get, api + "issue/" + key + "?expand=renderedFields,changelog&" + Ticks, null, auth, HttpStatusCode.OK);
            var changes = issue["changelog"]["histories"].SelectMany(h => h["items"]).ToList();
            Assert.Contains(changes, i => i["field"].Value<string>() == "summary" && i["toString"].Value<string>() == "Crash on save edited");
            Assert.Contains(changes, i => i["field"].Value<string>() == "Severity" && i["fromString"].Value<string>() == "Minor");
            Assert.Contains(changes, i => i["field"].Value<string>() == "status" && i["toString"].Value<string>() == "Resolved");
            Assert.Contains(changes, i => i["field"].Value<string>() == "Link" && i["toString"].Value<string>() == "This issue blocks SW-2");
            Assert.Equal("Fixed", issue["fields"]["resolution"]["name"].Value<string>());
            Assert.Equal("<p>Seen &lt;b&gt;twice&lt;/b&gt;</p>", issue["renderedFields"]["comment"]["comments"][0]["body"].Value<string>());
            Assert.Equal("SW-2", issue["fields"]["issuelinks"][0]["outwardIssue"]["key"].Value<string>());

            using (var webClient = new WebClient())
            {
                auth.AddTo(webClient);
                Assert.Equal("log line", webClient.DownloadString(issue["fields"]["attachment"][0]["content"].Value<string>()));
            }
        }

        [Fact]
        public void Licence_information_of_the_add_on_never_allows_the_synchronizer()
        {
            // JiraService.CheckLicenseForBtfJira: "allowed" false means LicenseError.Invalid.
            var data = Json(HttpMethod.Get, jiraUrl + "/rest/synchronizer-add-on/1.0/sync/v2/information?version=1.0", null, auth, HttpStatusCode.OK);

            Assert.False(data["error"].Value<bool>());
            Assert.False(data["allowed"].Value<bool>());
        }

        [Fact]
        public void Wrong_credentials_are_refused_and_a_jql_with_an_unknown_field_fails()
        {
            var wrong = Assert.Throws<HttpRequestException>(() =>
                Json(HttpMethod.Get, jiraUrl + "/rest/api/latest/myself", null, new BasicHeader("admin", "wrong"), HttpStatusCode.OK));
            Assert.Contains("Unauthorized", wrong.Message);

            // JiraService.TestJqlAsync turns this failure into a failed test result.
            var badJql = Assert.Throws<HttpRequestException>(() =>
                Json(HttpMethod.Post, jiraUrl + "/rest/api/latest/search", new { jql = "'No such field' = 'x'", maxResults = 1 }, auth, HttpStatusCode.OK));
            Assert.Contains("BadRequest", badJql.Message);
        }
    }
}
