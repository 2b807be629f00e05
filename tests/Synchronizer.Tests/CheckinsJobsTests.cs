/*
 * Integration tests of check-in scanning, run through two routes. The first drives the web host's
 * Checkins endpoints: configuration, TFS repository profiles, the encrypted endpoints the Jira
 * add-on calls, and browsing a server's collections, projects and git repositories. The second
 * builds the program's wiring in this process and runs the scanning, repository, project-name and
 * mail workers against the SQLite database. InProcessProgram takes the database registration once
 * per process, then resolves services and runs one worker at a time until a condition holds or 20
 * seconds pass. Within each test the steps run in a fixed order, because later requests reuse
 * guids returned by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZaldaLor.Synchronizer.Common.Workers;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain.scan;
using ZaldaLor.Synchronizer.Services;

namespace Synchronizer.Tests
{
    /// <summary>Check-in scanning: configuration, the TFS repository actions and the endpoints the Jira add-on calls.</summary>
    [Collection("web host")]
    public class CheckinsJobsTests
    {
        private readonly WebHostFixture host;

        public CheckinsJobsTests(WebHostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Form fields for a TFVC repository on the fixture's TFS server (project Alpha, start
        /// revision 4), followed by any extra fields such as guid and repoGuid.
        /// </summary>
        private (string Name, string Value)[] Repository(string jiraUrl, params (string Name, string Value)[] more) => new[]
        {
            ("tfsurl", host.Tfs.TfsUrl), ("tfsuser", "ada"), ("tfspassword", "secret"), ("tfsdomain", ""), ("tfsfolder", "$/"),
            ("tfscoll", "DefaultCollection"), ("tfsproject", "Alpha"), ("git", "false"), ("tfsstartrev", "4"), ("tfsscansize", "100"),
            ("tfsmaxfiles", "100"), ("tfshosted", "false")
        }.Concat(more).ToArray();

        /// <summary>The add-on's side of the exchange: the request encrypted with the key of the shared password.</summary>
        private static string Encrypt(string password, string plaintext)
        {
            var crypto = new CryptoService();
            // The key is derived from the shared password with the same arguments Decrypt uses, so
            // both sides agree on it.
            var encoded = crypto.Encode(crypto.GenerateKey(password, 16), plaintext);
            // The request body uses lower-case ciphertext and iv fields, while the answers Decrypt
            // reads use capitalized names.
            return JsonConvert.SerializeObject(new { ciphertext = encoded.Ciphertext, iv = encoded.Iv });
        }

        private static string Decrypt(string password, string response)
        {
            var crypto = new CryptoService();
            var answer = JObject.Parse(response);
            // The answer can only be read with a key derived from the same password it was
            // encrypted under.
            return crypto.Decode(crypto.GenerateKey(password, 16), new Encoded { Ciphertext = (string)answer["Ciphertext"], Iv = (string)answer["Iv"] });
        }

        [Fact]
        public void Configuration_repository_and_the_add_on_endpoints()
        {
            var session = host.SignIn();
            var jiraUrl = "http://jira.checkins.test";
            // The URL is given with a trailing slash here.
            var added = JObject.Parse(session.PostText("Checkins/AddNewConfig", ("jiraurl", jiraUrl + "/"), ("password", "shared"), ("copySyncProfileMode", "None")));
            Assert.True((bool)added["success"], added.ToString());
            var guid = (string)added["guid"];
            // A second configuration for the same Jira URL, this time without the slash, is
            // expected to be refused.
            Assert.False((bool)JObject.Parse(session.PostText("Checkins/AddNewConfig", ("jiraurl", jiraUrl), ("password", "x")))["success"]);

            var test = JObject.Parse(session.PostText("Checkins/TestNewTfsProfile", Repository(jiraUrl)));
            Assert.True((bool)test["success"], test.ToString());
            // The test of the new profile reports a max of 4 from the fixture's server.
            Assert.Equal(4, (int)test["info"]["max"]);
            // A fresh session that has not signed in gets no success JSON from the same request.
            Assert.DoesNotContain("\"success\"", new WebSession(host.BaseUrl).PostText("Checkins/TestNewTfsProfile", Repository(jiraUrl)));

            // The config guid ties the new repository to the configuration created above.
            var repo = JObject.Parse(session.PostText("Checkins/AddNewTfsProfile", Repository(jiraUrl, ("guid", guid))));
            Assert.True((bool)repo["success"], repo.ToString());
            var repositories = JObject.Parse(session.PostText("Checkins/GetRepositoriesAuthorized", ("jiraurl", jiraUrl)));
            // Single also asserts that exactly one repository is listed for this Jira URL.
            var repoGuid = (string)repositories["data"].Single()["guid"];
            // Opening Config with a known Jira URL redirects to that configuration's Index page,
            // so the URL is encoded into the query.
            Assert.Contains("Checkins/Index/" + guid, session.Get("Checkins/Config?jiraUrl=" + WebUtility.UrlEncode(jiraUrl)).Headers.Location.OriginalString);
            Assert.Contains(host.Tfs.TfsUrl, session.GetText("Checkins/Index/" + guid));
            Assert.Contains(jiraUrl, session.GetText("Checkins/Index"));
            var existing = JObject.Parse(session.PostText("Checkins/TestExistingTfsProfile", ("guid", guid), ("repoGuid", repoGuid)));
            Assert.Equal(4, (int)existing["info"]["max"]);

            // The add-on: a connection test, a rescan of changeset 2 (it names ALPHA-7; ALPHA-70 is no hit), then the changesets of ALPHA-7.
            var echo = session.PostText("Checkins/TestConnection", ("jira", jiraUrl), ("data", Encrypt("shared", "hello")));
            // The echo's answer reports the single repository added above.
            Assert.Equal(1, (int)JObject.Parse(Decrypt("shared", echo))["repoCount"]);
            // The rescan request carries the repository guid and changeset "2" inside the
            // encrypted payload.
            var rescan = session.PostText("Checkins/Rescan", ("jira", jiraUrl), ("data", Encrypt("shared", JsonConvert.SerializeObject(new { repoGuid, changeset = "2" }))));
            Assert.True((bool)JObject.Parse(Decrypt("shared", rescan))["success"]);
            var changesets = JObject.Parse(Decrypt("shared", session.PostText("Checkins/GetIssueChangesets", ("jira", jiraUrl), ("data", Encrypt("shared", "ALPHA-7")))));
            var changeset = changesets["Data"].Single();
            Assert.Equal("2", (string)changeset["ChangesetId"]);
            // The stored changeset for ALPHA-7 lists two changes.
            Assert.Equal(2, (int)changeset["Changes"]["Count"]);
            Assert.Empty(JObject.Parse(Decrypt("shared", session.PostText("Checkins/GetIssueChangesets", ("jira", jiraUrl), ("data", Encrypt("shared", "ALPHA-70")))))["Data"]);

            // Through a synchronized work item: no synchronization profile joins this Jira and TFS, so none.
            var associated = session.PostText("Checkins/GetIssueAssociatedChangesets", ("jira", jiraUrl), ("data", Encrypt("shared", "ALPHA-7")));
            // The encrypted answer decrypts, but its Data list is empty.
            Assert.Empty(JObject.Parse(Decrypt("shared", associated))["Data"]);

            // A wrong password: mostly refused (400); when the padding happens to fit, the answer is under the configured key.
            var wrong = session.PostText("Checkins/GetIssueChangesets", ("jira", jiraUrl), ("data", Encrypt("guessed", "ALPHA-7")));
            // The raw response must not contain the changeset comment in clear text.
            Assert.DoesNotContain("start-up crash", wrong);
            string readable;
            // Decrypting with the guessed key may throw; that case counts as an empty, unreadable
            // answer.
            try { readable = Decrypt("guessed", wrong); } catch (Exception) { readable = ""; }
            Assert.DoesNotContain("start-up crash", readable);

            // The Authorized endpoints take plain form fields from the signed-in session, with no
            // encryption.
            var authorized = JObject.Parse(session.PostText("Checkins/GetIssueChangesetsAuthorized", ("jiraurl", jiraUrl), ("issues", "ALPHA-7")));
            Assert.Equal("ALPHA-7 fix the start-up crash", (string)authorized["data"]["Data"].Single()["Comment"]);
            var issues = JObject.Parse(session.PostText("Checkins/GetChangesetIssuesAuthorized", ("jiraurl", jiraUrl), ("repoguid", repoGuid), ("changeset", "2")));
            // The reverse lookup: from changeset 2 of the repository back to the issue keys it
            // names.
            Assert.Contains("ALPHA-7", issues["data"].Select(i => (string)i));

            // The teardown runs in order: disable, update, clear, delete the repository, update
            // the config, delete the config.
            Assert.True((bool)JObject.Parse(session.PostText("Checkins/EnableDisableTfsProfile", ("guid", guid), ("repoGuid", repoGuid), ("enabled", "false")))["success"]);
            Assert.True((bool)JObject.Parse(session.PostText("Checkins/UpdateTfsProfile", Repository(jiraUrl, ("guid", guid), ("repoGuid", repoGuid))))["success"]);
            Assert.True((bool)JObject.Parse(session.PostText("Checkins/ClearTfsProfile", ("guid", guid), ("repoGuid", repoGuid)))["success"]);
            // After the clear, the stored changesets are gone, so ALPHA-7 has no hits.
            Assert.Empty(JObject.Parse(session.PostText("Checkins/GetIssueChangesetsAuthorized", ("jiraurl", jiraUrl), ("issues", "ALPHA-7")))["data"]["Data"]);
            Assert.True((bool)JObject.Parse(session.PostText("Checkins/DeleteTfsProfile", ("guid", guid), ("repoGuid", repoGuid)))["success"]);
            // An empty password is accepted when updating the configuration.
            Assert.True((bool)JObject.Parse(session.PostText("Checkins/UpdateConfig", ("guid", guid), ("jiraurl", jiraUrl), ("password", "")))["success"]);
            Assert.True((bool)JObject.Parse(session.PostText("Checkins/DeleteConfig", ("guid", guid)))["success"]);
            // Once deleted, the configuration no longer appears on the Index page.
            Assert.DoesNotContain(jiraUrl, session.GetText("Checkins/Index"));
        }

        [Fact]
        public void Collections_projects_and_git_repositories_of_a_server()
        {
            var session = host.SignIn();
            // These endpoints use username and password, unlike the tfsuser and tfspassword fields
            // of repository profiles.
            var server = new[] { ("tfsurl", host.Tfs.TfsUrl), ("tfshosted", "false"), ("username", "ada"), ("password", "secret"), ("tfsdomain", "") };
            var collections = JObject.Parse(session.PostText("Checkins/FetchProjectCollections", server));
            Assert.Equal("DefaultCollection", (string)collections["list"].Single()["Value"]);
            // Projects are looked up under collectionName, while git repositories below use
            // collection.
            var projects = JObject.Parse(session.PostText("Checkins/FetchProjectNames", server.Concat(new[] { ("collectionName", "DefaultCollection") }).ToArray()));
            // The list starts with an empty entry before the project names.
            Assert.Equal(new[] { "", "Alpha", "Beta" }, projects["list"].Select(p => (string)p["Value"]));
            var repositories = JObject.Parse(session.PostText("Checkins/FetchGitRepositories", server.Concat(new[] { ("collection", "DefaultCollection") }).ToArray()));
            Assert.Equal("alpha-service", (string)repositories["list"].Single()["Name"]);
        }
    }

    /// <summary>
    /// The program's wiring in this process (RootDependencyResolver as Application_Start builds it) over the test
    /// database registration of App.config: a SQLite file in a temp folder, one per test process.
    /// </summary>
    public static class InProcessProgram
    {
        /// <summary>
        /// Once System.Web's configuration is in use (any test may touch it), Mono no longer reads this process's
        /// App.config, which holds the database registration.
        /// </summary>
        private static void TakeDatabaseRegistration()
        {
            // A new GUID in the name gives each process its own database folder.
            var folder = Path.Combine(Path.GetTempPath(), "zaldalor-inprocess-" + Guid.NewGuid().ToString("N"));
            // DataDirectory is set before anything reads the database registration, and
            // CreateResolver checks it to see whether setup has already run.
            AppDomain.CurrentDomain.SetData("DataDirectory", folder);
            // The application root as the web host gives it (HttpRuntime.AppDomainAppPath).
            AppDomain.CurrentDomain.SetData(".appPath", folder + Path.DirectorySeparatorChar);
            Directory.CreateDirectory(folder);
            // If a test has used System.Web already, this process's configuration is put back while the database
            // registration is taken (Entity Framework keeps it from its first use), then System.Web's again.
            object webConfiguration = null;
            // ChangeConfigurationSystem is non-public, so it is reached by reflection; it returns
            // the configuration system it replaced, which is kept so it can be put back.
            var change = typeof(System.Configuration.ConfigurationManager).GetMethod("ChangeConfigurationSystem", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // A missing connection string means System.Web's configuration is active instead of
            // this process's App.config.
            if (System.Configuration.ConfigurationManager.ConnectionStrings["SyncProfileContextConnection"] == null)
            {
                // The non-public client configuration system is created with nonPublic set to
                // true, then installed in place of the web one.
                var client = Activator.CreateInstance(typeof(System.Configuration.ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem", true), true);
                webConfiguration = change.Invoke(null, new[] { client });
            }
            try
            {
                // Entity Framework may have read the configuration already (under System.Web's): read again.
                var appConfig = typeof(System.Data.Entity.DbContext).Assembly.GetType("System.Data.Entity.Internal.AppConfig", true);
                // Replacing Entity Framework's cached default AppConfig with a new instance makes
                // it read the registration again; the null-conditional skips this if the field is
                // absent.
                appConfig.GetField("_defaultInstance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?
                    .SetValue(null, Activator.CreateInstance(appConfig, true));
                // Opening a context and running a count makes Entity Framework take the
                // registration now, while the process configuration is still in place.
                using (var context = DbContextProvider.GetContext())
                {
                    context.Configs.Count();
                }
            }
            catch (Exception e)
            {
                // A failure here is only written to the error output; tests that need the database
                // then fail on their own.
                Console.Error.WriteLine("In-process program: the database registration could not be taken: " + e.Message);
            }
            finally
            {
                // System.Web's configuration is put back only if it was swapped out above.
                if (webConfiguration != null)
                {
                    change.Invoke(null, new[] { webConfiguration });
                }
            }
        }

        public static object CreateResolver()
        {
            // The lock and the DataDirectory check together make the registration run once per
            // process, even when test classes start in parallel.
            lock (typeof(InProcessProgram))
            {
                if (AppDomain.CurrentDomain.GetData("DataDirectory") == null)
                {
                    TakeDatabaseRegistration();
                }
            }
            // Creating the folder again does no harm if it exists, and restores it if it was
            // removed since setup.
            Directory.CreateDirectory((string)AppDomain.CurrentDomain.GetData("DataDirectory"));
            return DatabaseFixture.Wire();
        }

        /// <summary>
        /// The resolver is typed as object, so GetService is found and called by reflection.
        /// </summary>
        public static T Get<T>(object resolver) => (T)resolver.GetType().GetMethod("GetService").Invoke(resolver, new object[] { typeof(T) });

        public static IEnumerable<object> GetAll<T>(object resolver) =>
            (IEnumerable<object>)resolver.GetType().GetMethod("GetServices").Invoke(resolver, new object[] { typeof(T) });

        /// <summary>Runs the worker of that type as Application_Start does, until the condition holds (or 20 s pass).</summary>
        public static void RunWorkerUntil<TWorker>(object resolver, Func<bool> done)
        {
            // Single also asserts that exactly one registered worker has this type.
            var worker = GetAll<IWorker>(resolver).OfType<TWorker>().Cast<IWorker>().Single();
            using (var stop = new CancellationTokenSource())
            {
                worker.Run(stop.Token);
                var deadline = DateTime.UtcNow.AddSeconds(20);
                // Polls every 200 ms until the condition holds or 20 seconds pass; it returns
                // either way, so the assertions that follow report a miss.
                while (!done() && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }
                // Cancelling the token stops the worker before the next one is started on the same
                // database.
                stop.Cancel();
            }
        }
    }

    /// <summary>Tests that build the program's wiring in this process run one at a time (the wiring sets static state).</summary>
    [CollectionDefinition("in-process program")]
    public class InProcessProgramCollection
    {
    }

    /// <summary>The check-in workers: TFVC changesets and git pushes naming Jira keys, commit details, project names.</summary>
    [Collection("database")]
    public sealed class CheckinsWorkersTests : IDisposable
    {
        private readonly TfsStandInFixture tfs = new TfsStandInFixture();

        public void Dispose() => tfs.Dispose();

        /// <summary>
        /// With git set, the profile points at the alpha-service repository of project Alpha; every
        /// profile starts at revision 1.
        /// </summary>
        private TfsRepository Repository(bool git, bool allRepositories = false) => new TfsRepository
        {
            Guid = Guid.NewGuid(), Url = tfs.TfsUrl, UserName = "ada", Password = "secret", Domain = "", Folder = "$/",
            Collection = "DefaultCollection", TfsProject = "Alpha", GitRepo = git, GitRepoName = git ? "alpha-service" : null,
            GitProject = git ? "Alpha" : null, StartRevision = 1, ScanSize = 100, MaxScannedFiles = 100, AllRepositories = allRepositories
        };

        [Fact]
        public void Workers_store_changesets_commits_and_project_names()
        {
            var resolver = InProcessProgram.CreateResolver();
            var service = (CheckinsScanningService)InProcessProgram.Get<ICheckinsScanningService>(resolver);
            // A unique Jira URL keeps this run's data apart from other tests that share the
            // database.
            var jiraUrl = "http://jira.workers-" + Guid.NewGuid().ToString("N") + ".test";
            var config = service.Add(new JiraCheckinsScanConfig { JiraUrl = jiraUrl, CryptoKey = new CryptoService().GenerateKey("p", 16) }).ToString();
            var tfvc = Repository(git: false);
            var git = Repository(git: true);
            service.AddTfsRepo(config, tfvc);
            service.AddTfsRepo(config, git);
            // A third git profile with AllRepositories set is added on top of the two
            // single-repository profiles.
            service.AddTfsRepo(config, Repository(git: true, allRepositories: true));

            List<string> Hits(string key)
            {
                // The result is converted into a JObject so its data.Data list of changeset ids
                // can be read.
                var found = Newtonsoft.Json.Linq.JObject.FromObject(service.GetChangesetsForIssues(jiraUrl, key, false, CancellationToken.None).Result);
                return found["data"]["Data"].Select(c => (string)c["ChangesetId"]).ToList();
            }

            // TFVC changesets are stored as scanned; git pushes only queue their commits.
            int Queued()
            {
                using (var context = DbContextProvider.GetContext())
                    return context.GitCommitIndexItems.Count(i => i.TfsRepository.Guid == git.Guid && !i.CommitDetailsFetched);
            }
            // The scanning worker runs until ALPHA-7 has a hit and two git commits are queued.
            InProcessProgram.RunWorkerUntil<ZaldaLor.Synchronizer.Services.Workers.CheckinsScanningWorker>(resolver, () => Hits("ALPHA-7").Count > 0 && Queued() == 2);
            Assert.Equal(new[] { "2" }, Hits("ALPHA-7"));
            using (var context = DbContextProvider.GetContext())
            {
                // After the TFVC scan, the last scanned revision is 4.
                Assert.Equal(4, context.Repositories.Find(tfvc.Guid).LastScannedRevision);
            }
            // The git commits are still queued, with details not yet fetched.
            Assert.Equal(2, Queued());

            // The commit details name ALPHA-7 too.
            InProcessProgram.RunWorkerUntil<ZaldaLor.Synchronizer.Services.Workers.RepositoryScanningWorker>(resolver, () => Hits("ALPHA-7").Count > 1);
            // After the repository worker fetches commit details, a git commit is listed before
            // changeset 2.
            Assert.Equal(new[] { "4b825dc642cb6eb9a060e54bf8d69288fbee4904", "2" }, Hits("ALPHA-7").Take(2));

            // The project-names worker runs until any project row has been stored.
            InProcessProgram.RunWorkerUntil<ZaldaLor.Synchronizer.Services.Workers.RepositoryProjectsUpdateWorker>(resolver, () =>
            {
                using (var context = DbContextProvider.GetContext()) return context.RepositoryProject.Any();
            });
            using (var context = DbContextProvider.GetContext())
            {
                Assert.Equal("Alpha", context.RepositoryProject.Single(p => p.RepoId == "c3d4e5f6-a7b8-4c9d-8e0f-2a3b4c5d6e7f").ProjectName);
            }
        }
    }

    /// <summary>
    /// Mail notifications: the program's log (its LogServiceAppender, as App_Data/config.Release.log4net sets it up)
    /// feeds the worker, which mails the digest through the SMTP settings stored in the database.
    /// </summary>
    [Collection("database")]
    public sealed class MailNotificationJobTests : IDisposable
    {
        /// <summary>
        /// The SMTP server's listening port is read back from smtp.Port when the settings are
        /// saved.
        /// </summary>
        private readonly SmtpServer.Server smtp = new SmtpServer.Server(0, null);

        public MailNotificationJobTests()
        {
            smtp.Start();
        }

        public void Dispose() => smtp.Dispose();

        [Fact]
        public void Worker_mails_each_identical_error_once()
        {
            var resolver = InProcessProgram.CreateResolver();
            // The appender writes into the log folder under DataDirectory, with the same pattern
            // layout the worker reads.
            var appender = new LogServiceAppender
            {
                File = Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory"), "log", "synchronizer.log"),
                Layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception")
            };
            appender.ActivateOptions();
            // BasicConfigurator attaches the appender to the root logger, so the logger below
            // feeds it.
            log4net.Config.BasicConfigurator.Configure(appender);
            // The SMTP settings are stored in the database, where the worker reads them, pointing
            // at the local server's port.
            new ZaldaLor.Synchronizer.Tfs4jira2.Repositories.SmtpConfigurationRepository().Save(new ZaldaLor.Synchronizer.Domain.Entity.SmtpConfiguration
            {
                FromEmailAddress = "synchronizer@example.test", ToEmailAddress = "admins@example.test", HostName = "127.0.0.1",
                Port = smtp.Port, UserName = "notifier", Password = "secret", EmailSubjectPrefix = "[TEST]", UseSSL = false,
                TimeoutInSeconds = 10, IsEnabled = true
            });
            var log = log4net.LogManager.GetLogger(typeof(CheckinsScanningService));
            // A unique marker makes these log lines recognizable among anything else in the log.
            var marker = Guid.NewGuid().ToString("N");

            // The two errors differ only in their step number; the Info line must not be mailed.
            log.Error("Scan failed for repository " + marker + " at step 1");
            log.Error("Scan failed for repository " + marker + " at step 2");
            log.Info("Scan finished " + marker);
            InProcessProgram.RunWorkerUntil<ZaldaLor.Synchronizer.Services.Workers.MailNotificationWorker>(resolver, () => smtp.Mails.Count > 0);
            var first = smtp.Mails.Single();
            Assert.Equal("notifier", first.User);
            Assert.Equal(new[] { "admins@example.test" }, first.To);
            Assert.Contains("Subject: [TEST] ", first.Data);
            Assert.Contains("Scan failed for repository " + marker + " at step 1", first.Data);
            Assert.DoesNotContain("Scan finished", first.Data);
            // The digest cell shows a count of 2, one for each of the two errors.
            Assert.Contains(">2</td>", first.Data);

            // The same error again (numbers aside) is not mailed again within the interval; a new one is.
            log.Error("Scan failed for repository " + marker + " at step 3");
            log.Warn("Repository " + marker + " is unreachable");
            // The worker runs again until a second mail arrives.
            InProcessProgram.RunWorkerUntil<ZaldaLor.Synchronizer.Services.Workers.MailNotificationWorker>(resolver, () => smtp.Mails.Count > 1);
            var second = smtp.Mails.Last();
            Assert.Contains("Repository " + marker + " is unreachable", second.Data);
            // The step 3 error matches the earlier one apart from its number, so only the warning
            // goes into the second mail.
            Assert.DoesNotContain("Scan failed", second.Data);
        }
    }
}
