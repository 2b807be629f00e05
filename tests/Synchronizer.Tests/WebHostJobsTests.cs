/*
 * Exercises the running web host over HTTP. Each test signs in through WebHostFixture.SignIn and
 * calls the MVC routes with the session cookie; where needed, it also calls the REST API with a
 * bearer token read from Account/ApiToken. The answers are checked as text or parsed JSON, and the
 * logging test also reads the files the host writes in its site folder. Every test of the
 * collection runs against the same host, so tests that change the log level or sync profiles put
 * them back in finally blocks. The mail test deletes its SMTP configuration at its end.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Synchronizer.Tests
{
    /// <summary>Home, logging, support package, settings and the API test routes, through the program as the web host runs it.</summary>
    [Collection("web host")]
    public class WebHostJobsTests
    {
        private readonly WebHostFixture host;

        public WebHostJobsTests(WebHostFixture host)
        {
            this.host = host;
        }

        /// <summary>A REST API client with the signed-in user's token.</summary>
        private HttpClient ApiClient(WebSession session)
        {
            // A plain HttpClient without cookies, so the API sees only the bearer token.
            var api = new HttpClient { BaseAddress = new Uri(host.BaseUrl) };
            // The body of Account/ApiToken, read as text, is the token.
            api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.GetText("Account/ApiToken"));
            return api;
        }

        [Fact]
        public void Home_offers_the_log_tools_only_when_signed_in_and_about_names_the_version()
        {
            // An anonymous session must be offered only the sign-in link, not the support-package
            // export.
            var anonymous = new WebSession(host.BaseUrl).GetText("Home/Index");
            Assert.Contains("href=\"/Account/LogOn\"", anonymous);
            Assert.DoesNotContain("ExportSupportPackage", anonymous);

            var session = host.SignIn();
            Assert.Contains("href=\"/Home/ExportSupportPackage\"", session.GetText("Home/Index"));
            // The About page must show the version and build number from the same BuildInfo that
            // the test assembly references.
            Assert.Contains($"version {ZaldaLor.Synchronizer.BuildInfo.Version} ({ZaldaLor.Synchronizer.BuildInfo.BuildNumber})",
                session.GetText("Home/About"));
        }

        [Fact]
        public void Log_level_is_rewritten_in_the_log4net_file_with_a_backup()
        {
            var session = host.SignIn();
            // The log4net file the host uses, inside the copied site's App_Data.
            var file = Path.Combine(host.Site, "App_Data", "config.Release.log4net");
            Assert.Equal("INFO", (string)JObject.Parse(session.GetText("Home/GetLogLevel"))["level"]["Name"]);

            // Setting DEBUG rewrites levelMin in the file and keeps the previous file as .bak,
            // which still holds INFO.
            Assert.Equal("{\"success\":true}", session.PostText("Home/SetLogLevel", ("level", "DEBUG")));
            try
            {
                Assert.Contains("<levelMin value=\"DEBUG\" />", File.ReadAllText(file));
                Assert.Contains("<levelMin value=\"INFO\" />", File.ReadAllText(file + ".bak"));
                var level = JObject.Parse(session.GetText("Home/GetLogLevel"));
                Assert.Equal("DEBUG", (string)level["level"]["Name"]);
                // Only DEBUG and INFO are offered, so WARN is refused with a message instead of
                // being applied.
                Assert.Equal(new[] { "DEBUG", "INFO" }, level["levels"].Select(l => (string)l["Name"]));
                Assert.Contains("Level WARN not available", session.PostText("Home/SetLogLevel", ("level", "WARN")));
            }
            finally
            {
                // The level is always put back to INFO, so later tests see the default level.
                session.PostText("Home/SetLogLevel", ("level", "INFO"));
            }

            // The log read back must contain the start-up line, and its path must be the copy's
            // App_Data/log.
            var log = JObject.Parse(session.GetText("Home/Log"));
            Assert.Contains(log["log"], line => ((string)line).Contains($"Starting Synchronizer version: {ZaldaLor.Synchronizer.BuildInfo.Version}"));
            Assert.Equal(Path.Combine(host.Site, "App_Data", "log"), ((string)log["logPath"]).TrimEnd('/'));
        }

        [Fact]
        public void Mail_settings_send_a_test_mail_and_the_digest_whose_stored_events_are_listed_and_removed()
        {
            var session = host.SignIn();
            Assert.Contains("GetLoggingEvents", session.GetText("LoggingEvents/Index"));
            // Port 0 lets the SMTP server pick its own port, which is then read back through
            // smtp.Port.
            using (var smtp = new SmtpServer.Server(0, null))
            {
                smtp.Start();
                var form = new[] { ("HostName", ""), ("Name", "Alerts"), ("Port", smtp.Port.ToString()), ("UserName", "notifier"), ("Password", "smtp-secret"),
                    ("FromEmailAddress", "synchronizer@example.test"), ("ToEmailAddress", "admins@example.test"), ("TimeoutInSeconds", "10"), ("IsEnabled", "true") };
                // The first save, with an empty HostName, fails validation. The form array is then
                // patched in place and posted again.
                Assert.Contains("HostName - This field is required", session.PostText("Settings/SaveSmtpConfiguration", form));
                form[0] = ("HostName", "127.0.0.1");
                // The id of the saved configuration is kept for the delete at the end.
                var id = (string)JObject.Parse(session.PostText("Settings/SaveSmtpConfiguration", form))["configuration"]["Id"];
                // The saved password must not come back in the GET answer.
                Assert.DoesNotContain("smtp-secret", session.GetText("Settings/GetSmtpConfiguration"));

                Assert.Equal("{\"success\":true}", session.PostText("Settings/SendTestMail"));
                Assert.Contains("This is a test email sent by Synchronizer", smtp.Mails.Single().Data);

                var api = ApiClient(session);
                // A random number tags this error, so its mail and its stored event can be told
                // apart from earlier ones.
                var error = new Random().Next(1000, 9999);
                api.GetAsync($"api/test/throw/{error}").Wait();
                // The error reaches the digest mail asynchronously, so up to 100 seconds are
                // allowed.
                Assert.True(WebHostFixture.WaitFor(() => smtp.Mails.Any(mail => mail.Data.Contains($"Test error #{error}")), 100));

                var rows = JObject.Parse(session.GetText("LoggingEvents/GetLoggingEvents"))["rows"].Select(r => (string)r["Id"]).ToList();
                // At least two events are needed: one is deleted on its own, and the rest are
                // deleted in one request.
                Assert.True(rows.Count >= 2);
                session.PostText("LoggingEvents/DeleteLoggingEvent", ("id", rows[0]));
                // After the first is deleted, the remaining ids must be the rest of the list in
                // the same order.
                Assert.Equal(rows.Skip(1), JObject.Parse(session.GetText("LoggingEvents/GetLoggingEvents"))["rows"].Select(r => (string)r["Id"]));
                // Several ids are sent as repeated "ids" form fields.
                session.PostText("LoggingEvents/DeleteLoggingEvents", rows.Skip(1).Select(r => ("ids", r)).ToArray());
                Assert.Empty(JObject.Parse(session.GetText("LoggingEvents/GetLoggingEvents"))["rows"]);

                // A port just found free has no listener, so the next test mail must fail with
                // "Connection refused".
                form[2] = ("Port", WebHostFixture.FreePort().ToString());
                session.PostText("Settings/SaveSmtpConfiguration", form);
                Assert.Contains("Connection refused", session.PostText("Settings/SendTestMail"));
                Assert.Equal("{\"success\":true}", session.PostText("Settings/DeleteSmtpConfiguration", ("id", id)));
                // After the delete, the configuration reads back as null.
                Assert.Equal("{\"success\":true,\"configuration\":null}", session.GetText("Settings/GetSmtpConfiguration"));
            }
        }

        [Fact]
        public void Support_package_holds_the_profiles_without_passwords_and_the_log()
        {
            var session = host.SignIn();
            // Step 0 creates a draft profile. Its guid is used for the update and for the delete
            // in finally.
            var guid = (string)JObject.Parse(session.PostText("Tfs/AddNewDraftSyncProfile", ("name", "Support sync"), ("profilewizardstep", "0")))["guid"];
            try
            {
                // A hosted profile pointing at the in-process Jira and TFS servers, with a
                // password for each side.
                var saved = session.PostText("Tfs/UpdateDraftSyncProfile", ("guid", guid), ("name", "Support sync"),
                    ("jiraurl", host.JiraUrl), ("jirauser", "admin"), ("jirapassword", "jira-secret-1"), ("jiraproject", "SW"),
                    ("tfsurl", host.Tfs.TfsUrl), ("tfsuser", "ada"), ("tfspassword", "tfs-secret-2"), ("hostedtfs", "true"),
                    ("tfscollectionid", "DefaultCollection"), ("tfsproject", "Alpha"));
                Assert.Contains("\"success\":true", saved);

                var response = session.Get("Home/ExportSupportPackage");
                Assert.Equal("application/zip", response.Content.Headers.ContentType.MediaType);
                using (var zip = new ZipArchive(response.Content.ReadAsStreamAsync().Result))
                {
                    // The zip's entries sit under a folder named after the download's file name:
                    // "support-files-" followed by digits and dashes.
                    var folder = Regex.Match(response.Content.Headers.ContentDisposition.FileName, @"support-files-[\d-]+").Value;
                    var configuration = new StreamReader(zip.GetEntry(folder + "/configuration.json").Open()).ReadToEnd();
                    var profile = JObject.Parse(configuration)["profiles"].Single(p => (string)p["guid"] == guid);
                    Assert.Equal(host.JiraUrl, (string)profile["jiraUrl"]);
                    Assert.Equal("Alpha", (string)profile["tfsProject"]);
                    // Both passwords set above contain "secret", so this proves that neither was
                    // exported.
                    Assert.DoesNotContain("secret", configuration);
                    // The package must also hold a non-empty synchronizer.log.
                    Assert.Contains(zip.Entries, e => e.FullName == folder + "/synchronizer.log" && e.Length > 0);
                }
            }
            finally
            {
                session.PostText("Tfs/DeleteSyncProfile", ("guid", guid));
            }
        }

        [Fact]
        public void Analytics_consent_starts_from_web_config_and_is_changed_in_settings()
        {
            var session = host.SignIn();
            // The Settings page must render before the application settings are read.
            Assert.Contains("<h2>Settings</h2>", session.GetText("Settings/Index"));

            // The site's Web.config says analyticsOn=true; the start-up copied it into the fresh database.
            Assert.Equal("{\"isAnalyticsOn\":true}", session.GetText("Tfs/GetApplicationSettings"));

            // Setting false answers with the new value, which is then read back unchanged.
            Assert.Contains("\"isAnalyticsOn\":false", session.PostText("Tfs/SetApplicationSettings", ("isAnalyticsOn", "false")));
            Assert.Equal("{\"isAnalyticsOn\":false}", session.GetText("Tfs/GetApplicationSettings"));
        }

        [Fact]
        public void Api_error_is_answered_by_the_global_handler_and_logged_once_by_the_filter()
        {
            var session = host.SignIn();
            var api = ApiClient(session);

            // A random id tags this request, so exactly its log line can be found among earlier
            // ones.
            var id = new Random().Next(1000, 9999);
            var answer = api.GetAsync($"api/test/throw/{id}").Result;
            Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
            // The global handler answers 500, with the exception message as JSON.
            Assert.Equal($"{{\"message\":\"Test error #{id}\"}}", answer.Content.ReadAsStringAsync().Result);

            var log = JObject.Parse(session.GetText("Home/Log"))["log"].Select(l => (string)l).ToList();
            // Single with a predicate requires exactly one matching log line, so the error is
            // logged once.
            Assert.Single(log, l => l.Contains($"TestController - Fatal error requesting GET {host.BaseUrl}api/test/throw/{id}"));
        }
    }
}
