using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZaldaLor.Synchronizer.Common.Workers;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain.scan;
using ZaldaLor.Synchronizer.Services;

namespace Synchronizer.Tests
{
    /// <summary>
    /// The program's wiring in this process (RootDependencyResolver as Application_Start builds it) over the test
    /// database registration of App.config: a SQLite file in a temp folder, one per test process.
    /// </summary>
    public static class InProcessProgram
    {
        private static readonly object Gate = new object();

        public static object CreateResolver()
        {
            lock (Gate)
            {
                if (AppDomain.CurrentDomain.GetData("DataDirectory") == null)
                {
                    var folder = Path.Combine(Path.GetTempPath(), "zaldalor-inprocess-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(folder);
                    AppDomain.CurrentDomain.SetData("DataDirectory", folder);
                    // The application root as the web host gives it (HttpRuntime.AppDomainAppPath).
                    AppDomain.CurrentDomain.SetData(".appPath", folder + Path.DirectorySeparatorChar);
                    // The database first: once the wiring touches System.Web's configuration, Mono reads settings
                    // from there and no longer from this process's App.config.
                    using (var context = DbContextProvider.GetContext())
                    {
                        context.Configs.Count();
                    }
                }
            }
            var program = typeof(DbContextProvider).Assembly;
            var resolver = Activator.CreateInstance(program.GetType("ZaldaLor.Synchronizer.IoC.RootDependencyResolver", true), true);
            // As Application_Start: the resolver also serves MVC's DependencyResolver.Current.
            var mvc = System.Reflection.Assembly.Load(program.GetReferencedAssemblies().First(a => a.Name == "System.Web.Mvc"));
            var resolverType = mvc.GetType("System.Web.Mvc.IDependencyResolver");
            mvc.GetType("System.Web.Mvc.DependencyResolver").GetMethod("SetResolver", new[] { resolverType }).Invoke(null, new[] { resolver });
            return resolver;
        }

        public static T Get<T>(object resolver) => (T)resolver.GetType().GetMethod("GetService").Invoke(resolver, new object[] { typeof(T) });

        public static IEnumerable<object> GetAll<T>(object resolver) =>
            (IEnumerable<object>)resolver.GetType().GetMethod("GetServices").Invoke(resolver, new object[] { typeof(T) });

        /// <summary>Runs the worker of that type as Application_Start does, until the condition holds (or 20 s pass).</summary>
        public static void RunWorkerUntil<TWorker>(object resolver, Func<bool> done)
        {
            var worker = GetAll<IWorker>(resolver).OfType<TWorker>().Cast<IWorker>().Single();
            using (var stop = new CancellationTokenSource())
            {
                worker.Run(stop.Token);
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (!done() && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }
                stop.Cancel();
            }
        }
    }

    /// <summary>The check-in workers: TFVC changesets and git pushes naming Jira keys, commit details, project names.</summary>
    public sealed class CheckinsWorkersTests : IDisposable
    {
        private readonly TfsStandInFixture tfs = new TfsStandInFixture();

        public void Dispose() => tfs.Dispose();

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
            var jiraUrl = "http://jira.workers-" + Guid.NewGuid().ToString("N") + ".test";
            var config = service.Add(new JiraCheckinsScanConfig { JiraUrl = jiraUrl, CryptoKey = new CryptoService().GenerateKey("p", 16) }).ToString();
            var tfvc = Repository(git: false);
            var git = Repository(git: true);
            service.AddTfsRepo(config, tfvc);
            service.AddTfsRepo(config, git);
            service.AddTfsRepo(config, Repository(git: true, allRepositories: true));

            List<string> Hits(string key)
            {
                var found = Newtonsoft.Json.Linq.JObject.FromObject(service.GetChangesetsForIssues(jiraUrl, key, false, CancellationToken.None).Result);
                return found["data"]["Data"].Select(c => (string)c["ChangesetId"]).ToList();
            }

            // TFVC changesets are stored as scanned; git pushes only queue their commits.
            int Queued()
            {
                using (var context = DbContextProvider.GetContext())
                    return context.GitCommitIndexItems.Count(i => i.TfsRepository.Guid == git.Guid && !i.CommitDetailsFetched);
            }
            InProcessProgram.RunWorkerUntil<ZaldaLor.Synchronizer.Services.Workers.CheckinsScanningWorker>(resolver, () => Hits("ALPHA-7").Count > 0 && Queued() == 2);
            Assert.Equal(new[] { "2" }, Hits("ALPHA-7"));
            using (var context = DbContextProvider.GetContext())
            {
                Assert.Equal(4, context.Repositories.Find(tfvc.Guid).LastScannedRevision);
            }
            Assert.Equal(2, Queued());

            // The commit details name ALPHA-7 too.
            InProcessProgram.RunWorkerUntil<ZaldaLor.Synchronizer.Services.Workers.RepositoryScanningWorker>(resolver, () => Hits("ALPHA-7").Count > 1);
            Assert.Equal(new[] { "4b825dc642cb6eb9a060e54bf8d69288fbee4904", "2" }, Hits("ALPHA-7").Take(2));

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
}
