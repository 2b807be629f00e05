/*
 * Stores the check-in scanning configurations in the database through contexts from
 * syncProfileService. Each configuration is keyed by a Jira URL and owns TFVC and Git repository
 * entries. The service also answers Jira requests for the changesets linked to issues. The
 * periodic entry points MaybeRunAll and FetchCommitDetailsForAllRepositories walk every
 * configuration: TFVC repositories are read in ScanSize windows starting at LastScannedRevision,
 * Git repositories go to the push scanner, and indexed Git commits without details are fetched in
 * parallel. Encrypted requests are decrypted with the configuration's CryptoKey, answered from
 * issue hits or from work items synced with the issue, trimmed by configurable limits and
 * encrypted again. Two lock objects serialize single-revision rescans and full scan passes, and
 * _lastScan throttles full passes to one per minute.
 */
using HtmlAgilityPack;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Analytics.Models;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain.scan;
using static ZaldaLor.Synchronizer.Exceptions.CheckinsExceptions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Models.Git;
using ZaldaLor.Synchronizer.Services.Checkins;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ZaldaLor.Synchronizer.Services
{
    using ChangesetsDictionary = Dictionary<long, TfsChangeSet>;
    using GitChangesetsDictionary = Dictionary<string, Dictionary<string, TfsChangeSet>>;

    /// <summary>
    /// Most public methods open their own database context and dispose it before returning. The
    /// scan passes are the exception: they share one context across all repositories of a pass.
    /// State shared between calls on one instance is limited to _lastScan and the two lock objects.
    /// </summary>
    public class CheckinsScanningService : ICheckinsScanningService
    {
        /// <summary>
        /// Config key for the most changesets RenderLimitedChangeSets puts in one response. It is
        /// read through configService.Get with CHANGE_SETS_COUNT_LIMIT_DEFAULT as the fallback
        /// value.
        /// </summary>
        private const string CHECKINS_COUNT_RESPONSE_LIMIT = "checkinsCountResponseLimit";
        /// <summary>
        /// Config key for the most file changes RenderChanges lists per changeset. It also falls
        /// back to CHANGE_SETS_COUNT_LIMIT_DEFAULT.
        /// </summary>
        private const string FILES_COUNT_LIMIT_PER_SINGLE_CHECKIN = "filesCountLimitPerSingleCheckin";
        /// <summary>
        /// Shared default for both limits above. With nothing configured, a response holds at most
        /// 100 changesets and each changeset lists at most 100 changes.
        /// </summary>
        private const int CHANGE_SETS_COUNT_LIMIT_DEFAULT = 100;

        private static readonly ILog Log = LogManager.GetLogger(typeof(CheckinsScanningService));
        private delegate IEnumerable<TfsChangeSet> LoadSets(TfsRepository repo);
        private readonly IJiraService jiraService;
        private readonly ISyncProfileService syncProfileService;
        private readonly ICryptoService cryptoService;
        private readonly ITfsGitClient tfsGitClient;
        private readonly ITfsConnectorFactory tfsConnectorFactory;
        /// <summary>
        /// LoadChangesetsAssociatedWithWorkItemSyncedWithIssue asks this field for the sync
        /// profiles that match a configuration. The constructor fills this field, not the public
        /// AssociatedCheckins property.
        /// </summary>
        private readonly AssociatedCheckins associatedCheckins;
        private readonly IConfigService configService;
        private readonly IAnalytics analytics;

        /// <summary>
        /// Supplies the server build version, the latest changeset id and ranges of changesets for
        /// TFVC repositories. It is set by the constructor and can be replaced through the setter.
        /// </summary>
        public ITfsService TfsService { get; set; }
        public ITfsGitScanningService TfsGitScanningService { get; set; }
        public AssociatedCheckins AssociatedCheckins { get; set; }
        public TfsProjectCollectionSourceFactory TfsProjectCollectionSourceFactory { get; }

        /* Intentionally called "lock" to be used for locking during db-accessing code */
        private readonly object _rescanRevisionLock = new object();
        /* Intentionally called "lock" to be used for locking during feed handling */
        private readonly object _runAllScanningLock = new object();

        /// <summary>
        /// Starts at DateTime.MinValue, so the first MaybeRunAll call always passes the one-minute
        /// throttle. It is read and written only while _runAllScanningLock is held.
        /// </summary>
        private DateTime _lastScan = DateTime.MinValue;

        /// <summary>
        /// Receives every enabled Git repository during a scan pass, together with the repository
        /// ids from GetGitRepoIds.
        /// </summary>
        private readonly IGitRepoPushScanner gitRepoPushScanner;

        /// <summary>
        /// Leaves every dependency and TfsProjectCollectionSourceFactory null. On an instance built
        /// this way, any method that reaches one of them throws NullReferenceException.
        /// </summary>
        public CheckinsScanningService()
        {
        }

        /// <summary>
        /// Every argument is checked, and a null one throws ArgumentNullException carrying that
        /// parameter's name. The connector factory arrives as the concrete TfsConnectorFactory but
        /// is stored behind the ITfsConnectorFactory interface.
        /// </summary>
        public CheckinsScanningService(
            ITfsService tfsService,
            IJiraService jiraService,
            ISyncProfileService syncProfileService,
            TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory,
            TfsConnectorFactory tfsConnectorFactory,
            AssociatedCheckins associatedCheckins,
            ICryptoService cryptoService,
            ITfsGitScanningService tfsGitScanningService,
            ITfsGitClient tfsGitClient,
            IConfigService configService,
            IAnalytics analytics,
            IGitRepoPushScanner gitRepoPushScanner
            )
        {
            TfsService = tfsService ?? throw new ArgumentNullException(nameof(tfsService));
            this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));
            this.syncProfileService = syncProfileService ?? throw new ArgumentNullException(nameof(syncProfileService));
            TfsProjectCollectionSourceFactory = tfsProjectCollectionSourceFactory ?? throw new ArgumentNullException(nameof(tfsProjectCollectionSourceFactory));
            this.associatedCheckins = associatedCheckins ?? throw new ArgumentNullException(nameof(associatedCheckins));
            this.cryptoService = cryptoService ?? throw new ArgumentNullException(nameof(cryptoService));
            TfsGitScanningService = tfsGitScanningService ?? throw new ArgumentNullException(nameof(tfsGitScanningService));
            this.tfsGitClient = tfsGitClient ?? throw new ArgumentNullException(nameof(tfsGitClient));
            this.tfsConnectorFactory = tfsConnectorFactory ?? throw new ArgumentNullException(nameof(tfsConnectorFactory));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this.analytics = analytics ?? throw new ArgumentNullException(nameof(analytics));
            this.gitRepoPushScanner = gitRepoPushScanner ?? throw new ArgumentNullException(nameof(gitRepoPushScanner));
        }

        /// <summary>
        /// Returns every configuration with RepoConfigs eagerly included. ToList runs the query
        /// before the context is disposed, so callers get fully loaded objects rather than a query
        /// bound to a closed context.
        /// </summary>
        public ICollection<JiraCheckinsScanConfig> GetAll()
        {
            using (var context = syncProfileService.GetContext())
            {
                return context.Configs
                    .Select(p => p)
                    .Include(p => p.RepoConfigs)
                    .ToList();
            }
        }

        /// <summary>
        /// Both flags must match exactly. For example, (true, false) returns enabled repositories
        /// that each point at a single Git repository or TFVC path, and leaves out enabled "all
        /// repositories" entries.
        /// </summary>
        public ICollection<TfsRepository> GetAllTfsRepositories(bool enabled, bool allRepositories)
        {
            using (var context = syncProfileService.GetContext())
            {
                return context.Repositories
                    .Where(repo => repo.Enabled == enabled && repo.AllRepositories == allRepositories)
                    .ToList();
            }
        }

        public virtual JiraCheckinsScanConfig FindForJiraUrl(string jiraUrl)
        {
            using (var context = syncProfileService.GetContext())
            {
                string normalizedUrl = Normalized(jiraUrl);
                return context.Configs
                    .Where(config => config.JiraUrl.Equals(normalizedUrl))
                    .Include(config => config.RepoConfigs).FirstOrDefault();
            }
        }

        /// <summary>
        /// Parses the string as a GUID and returns null when no configuration has it. RepoConfigs
        /// is not requested with Include here, unlike FindForJiraUrl.
        /// </summary>
        public JiraCheckinsScanConfig FindFor(string guid)
        {
            using (var context = syncProfileService.GetContext())
            {
                return GetInternal(guid, context);
            }
        }

        /// <summary>
        /// Shared lookup for the mutating methods. The entity it returns is tracked by the same
        /// context that the caller later saves, so changes to it are written by that SaveChanges.
        /// </summary>
        private static JiraCheckinsScanConfig GetInternal(string guid, SynchronizerDbContext context)
        {
            return context.Configs.Where(p => p.Guid.Equals(new Guid(guid))).FirstOrDefault();
        }

        /// <summary>
        /// Always assigns a fresh GUID, overwriting any Guid already set on the incoming object,
        /// and returns it. A null RepoConfigs becomes an empty list so later repository additions
        /// can append without a null check.
        /// </summary>
        public Guid Add(JiraCheckinsScanConfig config)
        {
            var gid = Guid.NewGuid();
            config.Guid = gid;
            if (config.RepoConfigs == null)
            {
                config.RepoConfigs = new List<TfsRepository>();
            }
            using (var context = syncProfileService.GetContext())
            {
                context.Configs.Add(config);
                context.SaveChanges();
            }
            return gid;
        }

        /// <summary>
        /// Copies only JiraUrl and, when updateCrypto is true, CryptoKey. The repository list is
        /// left alone. The URL is stored as given and is not normalized; FindForJiraUrl strips
        /// slashes only from the requested URL, so a stored trailing slash stops lookups from
        /// matching.
        /// </summary>
        public void Update(string guid, JiraCheckinsScanConfig config, bool updateCrypto)
        {
            using (var context = syncProfileService.GetContext())
            {
                var existing = GetInternal(guid, context);
                if (existing == null)
                {
                    // A missing configuration raises a plain Exception, while missing repositories
                    // elsewhere raise TfsRepositoryNotFoundException through NotFound.
                    throw new Exception("Not found");
                }
                existing.JiraUrl = config.JiraUrl;
                if (updateCrypto)
                {
                    existing.CryptoKey = config.CryptoKey;
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Removes the configuration row only. Deleting its repositories or their scanned data is
        /// left to the model's cascade rules, which are not set up here.
        /// </summary>
        public void Remove(Guid guid)
        {
            using (var context = syncProfileService.GetContext())
            {
                var item = GetInternal(guid.ToString(), context);
                if (item == null)
                {
                    throw new Exception("Not found");
                }
                context.Configs.Remove(item);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// A new repository starts scanning from StartRevision, with LastScanUtc set one minute in
        /// the past in local time, and is always enabled. Validate runs before anything is added,
        /// so if it throws, nothing reaches the context.
        /// </summary>
        public void AddTfsRepo(string scanConfigGuid, TfsRepository repository)
        {
            using (var context = syncProfileService.GetContext())
            {
                var item = GetInternal(scanConfigGuid, context);
                if (item == null)
                {
                    throw new Exception("Not found");
                }
                if (item.RepoConfigs == null)
                {
                    item.RepoConfigs = new List<TfsRepository>();
                }
                repository.LastScannedRevision = repository.StartRevision;
                repository.LastScanUtc = DateTime.Now.AddMinutes(-1);
                repository.Enabled = true;
                repository.Validate();
                item.RepoConfigs.Add(repository);
                // The repository is both linked to the configuration and added to the Repositories
                // set, so one SaveChanges writes the row and its link.
                context.Repositories.Add(repository);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Builds a repository entry from an existing sync profile. For Git, the profile's
        /// TfsProject id is resolved to a project through a connector built from that profile. For
        /// TFVC the project stays null. Both values, together with the collection source factory,
        /// go to the TfsRepository constructor.
        /// </summary>
        public void AddTfsRepoCopiedFrom(JiraCheckinsScanConfig config, SyncProfile syncProfile, bool isGit)
        {
            using (var context = syncProfileService.GetContext())
            {
                var item = GetInternal(config.Guid.ToString(), context);
                if (item == null)
                {
                    throw new Exception("Not found");
                }
                if (item.RepoConfigs == null)
                {
                    item.RepoConfigs = new List<TfsRepository>();
                }
                IProject project = null;
                if (isGit)
                {
                    project = tfsConnectorFactory
                        .CreateTfsConnector(new SynchronizationProfile(syncProfile), configService)
                        .GetProjectsSource()
                        .GetProjectById(syncProfile.TfsProject);
                }
                var repo = new TfsRepository(syncProfile, isGit, project, TfsProjectCollectionSourceFactory);
                context.Repositories.Add(repo);
                item.RepoConfigs.Add(repo);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Repositories are matched on Guid.ToString(), which gives the lowercase hyphenated form.
        /// An argument such as "ABCDEF00-…" in capitals, or without hyphens, is not found and
        /// raises TfsRepositoryNotFoundException.
        /// </summary>
        public void UpdateTfsRepo(string scanConfigGuid, string repositoryGuid, TfsRepository updateData)
        {
            using (var context = syncProfileService.GetContext())
            {
                var item = GetInternal(scanConfigGuid, context);
                if (item == null)
                {
                    throw new Exception("Not found");
                }
                // object.Equals tolerates a null repositoryGuid: it simply finds nothing instead
                // of throwing.
                var repoConfig = item.RepoConfigs.Find(r => object.Equals(r.Guid.ToString(), repositoryGuid));
                if (repoConfig == null)
                {
                    throw NotFound(repositoryGuid);
                }
                // Validation runs after the new values are applied but before SaveChanges. If
                // Validate throws, the save is skipped and the stored row keeps its old values.
                repoConfig.UpdateWith(updateData);
                repoConfig.Validate();
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Returns the tracked entity after its context has been disposed, so only already loaded
        /// properties are dependable on the result.
        /// </summary>
        public TfsRepository GetTfsRepo(string scanConfigGuid, string repositoryGuid)
        {
            using (var context = syncProfileService.GetContext())
            {
                var item = GetInternal(scanConfigGuid, context);
                if (item == null)
                {
                    throw new Exception("Not found");
                }
                var repoConfig = item.RepoConfigs.Find(r => object.Equals(r.Guid.ToString(), repositoryGuid));
                if (repoConfig == null)
                {
                    throw NotFound(repositoryGuid);
                }
                return repoConfig;
            }
        }

        /// <summary>
        /// The repository GUID comes from the "repoGuid" form field. ClearTfsRepo runs first, in
        /// its own context, and saves the removal of the repository's changesets, hits and commit
        /// index rows. Only then is the repository row removed here, so dependent rows are gone
        /// before their parent.
        /// </summary>
        public void DeleteTfsRepo(JiraCheckinsScanConfig config, HttpRequestBase request)
        {
            using (var context = syncProfileService.GetContext())
            {
                var item = GetInternal(config.Guid.ToString(), context);
                if (item == null)
                {
                    throw new Exception("Not found");
                }
                String repoGuid = request.Form["repoGuid"];
                var repoConfig = item.RepoConfigs.Find(r => r.Guid.ToString().Equals(repoGuid));
                if (repoConfig == null)
                {
                    throw NotFound(repoGuid);
                }
                ClearTfsRepo(config, repoGuid);
                item.RepoConfigs.Remove(repoConfig);
                context.Repositories.Remove(repoConfig);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Disabling a repository also clears IsCloneInProgress, so a half-finished clone does not
        /// stay flagged while the repository is off. Enabling leaves the flag unchanged.
        /// </summary>
        public void SetTfsRepoEnabled(JiraCheckinsScanConfig config, string guid, bool enabled)
        {
            using (var context = syncProfileService.GetContext())
            {
                var item = GetInternal(config.Guid.ToString(), context);
                if (item == null)
                {
                    throw new Exception("Not found");
                }
                var repoConfig = item.RepoConfigs.Find(r => r.Guid.ToString().Equals(guid));
                if (repoConfig == null)
                {
                    throw NotFound(guid);
                }
                repoConfig.Enabled = enabled;
                if (!repoConfig.Enabled)
                {
                    repoConfig.IsCloneInProgress = false;
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes everything scanned for one repository and resets its scan position, so the next
        /// pass starts over from StartRevision.
        /// </summary>
        public void ClearTfsRepo(JiraCheckinsScanConfig config, String guid)
        {
            using (var context = syncProfileService.GetContext())
            {
                // Automatic change detection is switched off so the large RemoveRange calls do not
                // rescan the whole change tracker on every operation. DetectChanges is called by
                // hand before saving to make up for it.
                context.Configuration.AutoDetectChangesEnabled = false;
                var item = GetInternal(config.Guid.ToString(), context);

                if (item == null)
                {
                    throw new Exception("Not found");
                }
                var repo = item.RepoConfigs.Find(r => r.Guid.ToString().Equals(guid));
                if (repo == null)
                {
                    throw NotFound(guid);
                }
                // Changesets, issue hits, project hits and Git commit index items are matched by
                // the repository GUID and all removed in the same save.
                context.ChangeSets.RemoveRange(context.ChangeSets.Where(cs => cs.TfsRepository.Guid == repo.Guid));
                context.IssueHits.RemoveRange(context.IssueHits.Where(hit => hit.RepositoryGuid == repo.Guid));
                context.ProjectHits.RemoveRange(context.ProjectHits.Where(hit => hit.RepositoryGuid == repo.Guid));
                context.GitCommitIndexItems.RemoveRange(context.GitCommitIndexItems.Where(indexItem => indexItem.TfsRepository.Guid == repo.Guid));
                // Reset scan markers: TFVC scanning resumes at StartRevision, and LastScanUtc uses
                // local time one minute back, as in AddTfsRepo. Oldest and latest scanned item
                // times both become the current UTC time, describing an empty range.
                repo.LastScannedRevision = repo.StartRevision;
                repo.LastScanUtc = DateTime.Now.AddMinutes(-1);
                repo.OldestScannedItemUtc = DateTime.UtcNow;
                repo.LatestScannedItemUtc = repo.OldestScannedItemUtc;
                repo.IsCloneInProgress = false;
                // Without this call the property changes on repo above would go unnoticed and
                // would not be saved, because automatic detection is off in this context.
                context.ChangeTracker.DetectChanges();
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Finds the repository named by the "repoGuid" form field inside a short-lived context,
        /// then tests it after that context is disposed.
        /// </summary>
        public object TestTfsRepo(JiraCheckinsScanConfig config, HttpRequestBase request)
        {
            TfsRepository repo;
            using (var context = syncProfileService.GetContext())
            {

                var item = GetInternal(config.Guid.ToString(), context);

                if (item == null)
                {
                    throw new Exception("Not found");
                }
                String repoGuid = request.Form["repoGuid"];
                repo = item.RepoConfigs.Find(r => r.Guid.ToString().Equals(repoGuid));
                if (repo == null)
                {
                    throw NotFound(repoGuid);
                }
            }
            return TestTfsRepo(repo);
        }

        
        /// <summary>
        /// Both branches first resolve the collection key, so an unknown collection throws before
        /// anything is contacted. For Git it reports how many repositories and branches are
        /// visible. For an "all repositories" entry, branches are not fetched and totalCount is 0.
        /// For TFVC it reports the valid changeset range from 1 to the latest id on the server.
        /// </summary>
        public object TestTfsRepo(TfsRepository repo)
        {
            var tfsCollectionKey = GetTfsCollectionKey(repo);
            if (repo.GitRepo)
            {
                var repos = GetGitRepoIds(repo);
                var branches = repo.AllRepositories ? Enumerable.Empty<Branch>() : tfsGitClient.FetchBranchList(repo, repos);
                return new
                {
                    success = true,
                    gitRepoTotalCount = repos.Count(),
                    totalCount = branches.Count(),
                    isGit = true
                };
            }
            else
            {
                var latestInRepo = TfsService.GetLatestChangesetId(repo, tfsCollectionKey);
                return new
                {
                    success = true,
                    min = 1,
                    max = latestInRepo,
                    isGit = false
                };
            }
        }

        /// <summary>
        /// Unencrypted variant that takes the Jira URL and a comma-separated list of issue keys
        /// directly and returns the rendered changesets in plain form.
        /// </summary>
        public async Task<object> GetChangesetsForIssues(string jiraUrl, string issueKeys, bool onlyAssociatedThroughSyncedWorkItem, CancellationToken cancellationToken)
        {
            JiraCheckinsScanConfig config = FindForJiraUrl(jiraUrl);
            if (config == null)
            {
                throw ConfigNotFound(jiraUrl);
            }

            var changesets = await LoadChangesetsForIssues(issueKeys, config, onlyAssociatedThroughSyncedWorkItem, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            var data = RenderLimitedChangeSets(config.RepoConfigs, changesets);
            return new
            {
                success = true,
                data
            };
        }

        /// <summary>
        /// Lists each configured repository's GUID, URL, Git flag and display name. A null
        /// RepoConfigs yields an empty list rather than an error.
        /// </summary>
        public object GetRepositories(string jiraUrl)
        {
            JiraCheckinsScanConfig config = FindForJiraUrl(jiraUrl);
            if (config == null)
            {
                throw ConfigNotFound(jiraUrl);
            }

            var data = new List<object>();
            if (config.RepoConfigs != null)
            {
                foreach (var repo in config.RepoConfigs)
                {
                    data.Add(new
                    {
                        guid = repo.Guid,
                        url = repo.Url,
                        isGit = repo.GitRepo,
                        displayName = repo.DisplayName,
                    });
                }
            }
            return new
            {
                success = true,
                data
            };
        }

        /// <summary>
        /// Reads one changeset straight from the server without purging or saving, through
        /// RescanRevision with purgeAndSave false. It returns the issue keys of that object's
        /// IssueHits. The changeset text must parse as an int, and the revision must already be
        /// within LastScannedRevision.
        /// </summary>
        public object GetIssuesForChangesets(string jiraUrl, Guid repoGuid, string changeset)
        {
            JiraCheckinsScanConfig config = FindForJiraUrl(jiraUrl);
            if (config == null)
            {
                throw ConfigNotFound(jiraUrl);
            }

            var chset = RescanRevision(repoGuid, changeset, purgeAndSave: false, gitFetch: false);
            // data is null both when no changeset came back and when the built changeset has no
            // IssueHits collection.
            var issueKeys = chset != null && chset.IssueHits != null
                ? chset.IssueHits.Select(hit => hit.IssueKey).ToList()
                : null;

            return new
            {
                success = true,
                data = issueKeys,
            };
        }

        /// <summary>
        /// Encrypted endpoint that returns every changeset found through issue hits.
        /// </summary>
        public async Task<object> GetChangesetsForIssues(HttpRequestBase request, ICryptoService cryptoService, CancellationToken cancellationToken)
        {
            return await GetChangesetsForIssues(request, cryptoService, onlyAssociated: false, cancellationToken: cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Encrypted endpoint limited to changesets linked to the work item that is synced with the
        /// issue.
        /// </summary>
        public async Task<object> GetChangesetsAssociatedForIssues(HttpRequestBase request, ICryptoService cryptoService, CancellationToken cancellationToken)
        {
            return await GetChangesetsForIssues(request, cryptoService, onlyAssociated: true, cancellationToken: cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Decrypts the "data" field and sends it back encrypted, together with the configuration's
        /// URL and repository count. This lets Jira check that both sides use the same key.
        /// </summary>
        public object TestConnectionFromJira(HttpRequestBase request, ICryptoService cryptoService)
        {
            JiraCheckinsScanConfig config = GetCheckinsConfigForJiraUrl(request.Form["jira"]);
            string requestData = request.Form["data"];
            string data = DecodeRequestData(requestData, config.CryptoKey);
            return EncodeResponse(config, new
            {
                echo = data,
                jiraUrl = config.JiraUrl,
                repoCount = config.RepoConfigs.Count
            }, cryptoService);
        }

        /// <summary>
        /// The decrypted payload is a JSON object with "repoGuid" and "changeset". That changeset
        /// is deleted and then read and stored again from the server. A repoGuid that is not a GUID
        /// makes the Guid constructor throw before any rescan.
        /// </summary>
        public object RescanRevision(HttpRequestBase request, ICryptoService cryptoService)
        {
            JiraCheckinsScanConfig config = GetCheckinsConfigForJiraUrl(request.Form["jira"]);
            JContainer data = JsonConvert.DeserializeObject(DecodeRequestData(request.Form["data"], config.CryptoKey)) as JContainer;
            string repoGuid = (string)data["repoGuid"];
            Guid guid = new Guid(repoGuid);
            RescanRevision(guid, changeset: (string)data["changeset"], purgeAndSave: true, gitFetch: true);
            return EncodeResponse(config, new
            {
                success = true
            }, cryptoService);
        }

        #region Private methods

        /// <summary>
        /// The decrypted "data" field is the comma-separated issue key list. The rendered result is
        /// encrypted with the same configuration key.
        /// </summary>
        private async Task<object> GetChangesetsForIssues(HttpRequestBase request, ICryptoService cryptoService, bool onlyAssociated, CancellationToken cancellationToken)
        {
            JiraCheckinsScanConfig config = GetCheckinsConfigForJiraUrl(request.Form["jira"]);
            string requestData = request.Form["data"];
            string issueKeys = DecodeRequestData(requestData, config.CryptoKey);

            var changesets = await LoadChangesetsForIssues(issueKeys, config, onlyAssociated, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            var data = RenderLimitedChangeSets(config.RepoConfigs, changesets);
            return EncodeResponse(config, data, cryptoService);
        }

        /// <summary>
        /// The changeset id is parsed before taking the lock, so bad input fails fast without
        /// blocking other rescans. The lock allows one rescan at a time per service instance.
        /// </summary>
        private TfsChangeSet RescanRevision(Guid repoGuid, string changeset, bool purgeAndSave, bool gitFetch)
        {
            Log.Info($"Rescanning revision with repoGuid: {repoGuid}, changeset: {changeset}, purgeAndSave: {purgeAndSave}");
            int changesetId;
            if (!int.TryParse(changeset, out changesetId))
            {
                Log.Error("Failed to parse the changeset to a number, received changeset: " + changeset);
                throw new ArgumentException("Changeset ID should be a number");
            }
            lock (_rescanRevisionLock)
            {
                DateTime start = DateTime.Now;
                using (var context = syncProfileService.GetContext())
                {
                    TfsRepository repo = context.Repositories
                        .Where(r => r.Guid.Equals(repoGuid))
                        .FirstOrDefault();
                    if (repo == null)
                    {
                        throw NotFound(repoGuid.ToString());
                    }
                    // purgeAndSave is passed as both purgeExisting and save, so a rescan either
                    // deletes and stores again, or only reads.
                    var set = RunScanForOneTfs(context, repo, changesetId, purgeAndSave, purgeAndSave);
                    DateTime end = DateTime.Now;
                    Log.Info($"Rescan revision took {(end - start).TotalSeconds}s");
                    return set;
                }
            }
        }

        /// <summary>
        /// Records issue and project hits for changesets that were found through a synced work
        /// item, so later plain issue-key lookups can find them as well.
        /// </summary>
        private void SaveIssueAndProjectHits(string issueKey, SynchronizerDbContext context, GitChangesetsDictionary gitChangeSets, ChangesetsDictionary tfsChangeSets)
        {
            string projectKey = null;
            // The project key is the first run of a letter followed by at least one letter, digit,
            // underscore or backslash. For example, "ABC-123" yields "ABC" because the hyphen ends
            // the run. A key such as "A-1" has no run of two or more characters, so no project
            // hits are written.
            Match match = Regex.Match(issueKey, "([a-zA-Z][a-zA-Z\\\\_0-9]+)");
            if (match.Success)
            {
                projectKey = match.Groups[1].Value;
            }
            // Git and TFVC changesets are merged into one list, since hits are recorded the same
            // way for both.
            List<TfsChangeSet> list = gitChangeSets.Values.Select(x => x.Values).Flatten().Concat(tfsChangeSets.Values).ToList();
            // Both filters are lazy and query the database once per changeset while the loops
            // below run. Hits added in this method are not saved until the end, so they do not
            // affect these checks.
            IEnumerable<TfsChangeSet> changeSetsWithoutProjectHit = from tfsChangeSet in list
                                                                    where !context.ProjectHits.Any((ProjectHit projectHit) => projectHit.TfsChangeSet.Id == tfsChangeSet.Id)
                                                                    select tfsChangeSet;
            // A changeset counts as already hit when it has any stored IssueHit, whatever the
            // issue key. Such a changeset gets no new hit for this issue.
            IEnumerable<TfsChangeSet> forIssuesHits = from tfsChangeSet in list
                                                      where !context.IssueHits.Any((IssueHit issueHit) => issueHit.TfsChangeSet.Id == tfsChangeSet.Id)
                                                      select tfsChangeSet;
            Log.Debug("Missing project hits query");
            foreach (TfsChangeSet entry in forIssuesHits)
            {
                // Each hit carries the GUID of the changeset's own repository. LoadChangeSets
                // filters by that GUID, so a hit on the wrong repository would never be found.
                IssueHit hit = new IssueHit(issueKey, entry.TfsRepository.Guid)
                {
                    TfsChangeSet = entry
                };
                context.IssueHits.Add(hit);
            }
            if (projectKey != null)
            {
                foreach (TfsChangeSet entry2 in changeSetsWithoutProjectHit)
                {
                    ProjectHit projectHit = new ProjectHit(projectKey, entry2.TfsRepository.Guid)
                    {
                        TfsChangeSet = entry2
                    };
                    context.ProjectHits.Add(projectHit);
                }
            }
            Log.Debug("End missing project hits query");
            // One save writes all new issue and project hits together.
            context.SaveChanges();
        }

        /// <summary>
        /// Follows the chain from issue to sync profile to synced work item to linked commits and
        /// changesets. The work item is looked up across all matching profiles, but the issue is
        /// fetched, and TFVC repositories are filtered, through the first profile only. Results are
        /// added to the two dictionaries the caller passed in. Every early return leaves both
        /// dictionaries untouched.
        /// </summary>
        private async Task LoadChangesetsAssociatedWithWorkItemSyncedWithIssue(string issueKey,
            JiraCheckinsScanConfig config,
            SynchronizerDbContext context,
            GitChangesetsDictionary gitChangeSets,
            ChangesetsDictionary tfsChangeSets,
            CancellationToken cancellationToken)
        {
            var syncProfiles = associatedCheckins.GetMatchingProfilesFor(config, cancellationToken);
            if (syncProfiles.Count == 0)
            {
                Log.Debug("Could not found matching synchronization profiles for loading changesets for work item associated with issue " + issueKey);
                return;
            }

            var firstProfile = syncProfiles.First();
            // A null issue means Jira did not return it for this profile, so no work item can be
            // looked up.
            JToken issueForFirstProfile = jiraService.GetIssueForProfile(issueKey, firstProfile);
            if (issueForFirstProfile == null)
            {
                Log.Warn("Could not get issue " + issueKey + " from Jira while searching for associated check-ins by associated work items");
                return;
            }

            Option<Tuple<IItem, SyncProfile>> itemSyncProfileMaybe =
                await FindSynchronizedTfsWorkItem(issueForFirstProfile, syncProfiles, cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);
            if (itemSyncProfileMaybe.IsNone)
            {
                Log.Debug("Could not find work item for issue " + issueKey);
                return;
            }

            var item = itemSyncProfileMaybe.ValueUnsafe().Item1;
            Log.Debug("found workitem #" + item.Id + " associated with issue " + issueForFirstProfile["key"]);

            // Each "Commit" external link is reduced to a SHA. The changeset is then searched
            // among all Git changesets in the database, not only those of this configuration's
            // repositories.
            item.GetExternalLinks("Commit")
                .Select(GetGitShaFromLink)
                .ForEach(sha =>
                {
                    TfsChangeSet changeSet = context
                        .ChangeSets
                        .FirstOrDefault(cs => cs.TfsRepository.GitRepo && cs.GitSha == sha);
                    if (changeSet != null)
                    {
                        // Changesets are grouped by Git repository id and then by SHA, the same
                        // structure LoadChangesetsForIssue builds. A SHA found again replaces the
                        // earlier entry.
                        if (!gitChangeSets.ContainsKey(changeSet.GitRepoId))
                        {
                            gitChangeSets[changeSet.GitRepoId] = new Dictionary<string, TfsChangeSet>();
                        }
                        gitChangeSets[changeSet.GitRepoId][changeSet.GitSha] = changeSet;
                    }
                });

            var syncProfile = new SynchronizationProfile(firstProfile);
            var projectCollectionSource = TfsProjectCollectionSourceFactory
                .CreateProjectCollectionSource(syncProfile.TfsCredentials);
            // Keeps only TFVC repositories of this configuration whose URL equals the first
            // profile's TFS URL, ignoring case and a trailing slash, and whose collection name
            // equals the collection resolved for that profile. When no collection resolves, no
            // TFVC repository is kept.
            var tfsRepositories = config.RepoConfigs
                .Where(repo => !repo.GitRepo)
                .Where(repo => string.Equals(repo.Url.TrimEndingSlash(), firstProfile.TfsUrl.TrimEndingSlash(), StringComparison.InvariantCultureIgnoreCase))
                .Where(repo =>
                {
                    var tfsProjectCollectionPair = projectCollectionSource
                        .GetProjectCollection(firstProfile);
                    return tfsProjectCollectionPair.HasValue && string.Equals(repo.Collection, tfsProjectCollectionPair.Value.Value, StringComparison.InvariantCultureIgnoreCase);
                }).ToList();

            // Links whose tail is not a number are dropped, so only parseable changeset ids are
            // looked up.
            var associatedChangeSetIds = item.GetExternalLinks("Changeset")
                .Select(GetTfsIdFromLink)
                .Where(id => id.HasValue)
                .Select(id => id.Value).ToList();

            // Every kept repository is searched for every linked id. The dictionary is keyed by
            // TfsId alone, so if changeset 42 exists in two kept repositories, the one from the
            // later repository wins.
            tfsRepositories.ForEach(tfsRepository =>
                associatedChangeSetIds.ForEach(changeSetId =>
                {
                    TfsChangeSet foundChangeSet = context
                        .ChangeSets
                        .FirstOrDefault(chSet =>
                            chSet.TfsId == changeSetId && chSet.TfsRepository.Guid == tfsRepository.Guid);
                    if (foundChangeSet != null)
                    {
                        tfsChangeSets[changeSetId] = foundChangeSet;
                    }
                })
            );
        }

        /// <summary>
        /// Tries the profiles in order. For each profile whose caster yields a work item id, the
        /// item is loaded and kept only if its own synced issue key equals this issue's key. A
        /// VssException while loading skips to the next profile. The first confirmed pair is
        /// returned; otherwise the result is None.
        /// </summary>
        public async Task<Option<Tuple<IItem, SyncProfile>>> FindSynchronizedTfsWorkItem(JToken issue, IList<SyncProfile> syncProfiles, CancellationToken cancellationToken)
        {
            String issueKey = issue["key"].Value<string>();
            foreach (var profile in syncProfiles)
            {
                var caster = new JiraSynchronizedWorkItemCaster(profile);
                Option<int> workItemId = caster.GetWorkItemIdFromJiraIssue(issue);

                if (!workItemId.IsNone)
                {
                    IItem item = null;
                    try
                    {
                        item = await FindItemWithSyncProfile(profile, workItemId.ValueUnsafe(), cancellationToken)
                            .ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (VssException)
                    {
                        continue;
                    }
                    if (item != null && IsTfsWorkItemSyncedWithIssue(issueKey, item, profile))
                        return new Tuple<IItem, SyncProfile>(item, profile);
                }
            }
            return Option<Tuple<IItem, SyncProfile>>.None;
        }

        /// <summary>
        /// Builds a new connector for each call and loads the work item by id through its items
        /// source.
        /// </summary>
        public virtual async Task<IItem> FindItemWithSyncProfile(SyncProfile syncProfile, int workItemIdFromJiraIssue, CancellationToken cancellationToken)
        {
            return await tfsConnectorFactory
                .CreateTfsConnector(new SynchronizationProfile(syncProfile), configService)
                .GetItemsSource()
                .GetItem(workItemIdFromJiraIssue, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Keys are split on commas without trimming. "A-1, B-2" therefore looks up " B-2" with a
        /// leading space, which matches no stored key. Each key is loaded separately and the
        /// results are merged, newest first by Date.
        /// </summary>
        private async Task<IEnumerable<TfsChangeSet>> LoadChangesetsForIssues(string keys, JiraCheckinsScanConfig config, bool onlyAssociatedThroughSyncedWorkItem, CancellationToken cancellationToken)
        {
            Log.Debug("Load changesets for issue(s) " + keys + " started");
            List<TfsChangeSet> result = new List<TfsChangeSet>();
            string[] issueKeys = keys.Split(',');
            string[] array = issueKeys;
            foreach (string issueKey in array)
            {
                IEnumerable<TfsChangeSet> changesets = await LoadChangesetsForIssue(issueKey, config.Guid, onlyAssociatedThroughSyncedWorkItem, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                foreach (var changeSet in changesets)
                {
                    // Workaround for lack of Git Repo ids in TFS API.
                    // For duplicate TfsId's - keep only list of associated git checkins.
                    if (changeSet.IsGitChangeSet || !result.Exists(item => item.TfsId == changeSet.TfsId))
                        result.Add(changeSet);
                }
            }
            Log.Debug("Load changesets for issue(s) " + keys + " finished");
            return result.OrderByDescending((TfsChangeSet chset) => chset.Date);
        }

        /// <summary>
        /// Uses its own context for each issue and reloads the configuration by GUID, throwing
        /// ArgumentException if it has disappeared. Without the associated-only flag, changesets
        /// come from stored issue hits. With it, they come from the synced work item, and the hits
        /// are then saved.
        /// </summary>
        private async Task<IEnumerable<TfsChangeSet>> LoadChangesetsForIssue(string issueKey, Guid configGuid, bool onlyAssociatedThroughSyncedWorkItem, CancellationToken cancellationToken)
        {
            Log.Debug("Loading changesets for issue " + issueKey + " " + (onlyAssociatedThroughSyncedWorkItem ? "associated to work item" : "that contains issue key"));
            using (SynchronizerDbContext context = syncProfileService.GetContext())
            {
                var checkinsConfig = context.Configs.FirstOrDefault(scanConfig => scanConfig.Guid.Equals(configGuid));
                if (checkinsConfig == null)
                {
                    throw new ArgumentException(string.Format("Missing checkins configuration for guid: {0}", configGuid));
                }
                var tfsChangeSets = new ChangesetsDictionary();
                var gitChangeSets = new GitChangesetsDictionary();

                if (onlyAssociatedThroughSyncedWorkItem)
                {
                    await LoadChangesetsAssociatedWithWorkItemSyncedWithIssue(issueKey, checkinsConfig, context, gitChangeSets, tfsChangeSets, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

                    SaveIssueAndProjectHits(issueKey, context, gitChangeSets, tfsChangeSets);
                }
                else
                {
                    // Materialized so the Git repository id fill-in can filter it and check its
                    // count.
                    var changeSets = LoadChangeSets(checkinsConfig, context, issueKey).ToList();
                    var gitChanges = FillInNullGitRepoIdsAndExtendChangeSets(changeSets, context, checkinsConfig, issueKey);
                    foreach (var changeSet in gitChanges)
                    {
                        if (changeSet.IsGitChangeSet)
                        {
                            // A Git changeset still lacking a repository id after the fill-in
                            // cannot be placed in the per-repository grouping, so it is left out.
                            if (changeSet.GitRepoId == null)
                            {
                                Log.Warn(String.Format("GitRepoId is null for the changeset with id {0}. It will NOT be displayed.", changeSet.Id));
                                continue;
                            }

                            if (!gitChangeSets.ContainsKey(changeSet.GitRepoId))
                            {
                                gitChangeSets[changeSet.GitRepoId] = new Dictionary<string, TfsChangeSet>();
                            }
                            gitChangeSets[changeSet.GitRepoId][changeSet.GitSha] = changeSet;
                        }
                        else
                        {
                            // TFVC changesets are keyed by TfsId, so the same id from two
                            // repositories collapses to one entry.
                            tfsChangeSets[changeSet.TfsId] = changeSet;
                        }
                    }
                }

                // Both dictionaries are combined into one sequence ordered newest first by Date.
                return tfsChangeSets.Values.Concat(gitChangeSets.Values.Select(x => x.Values).Flatten()).OrderByDescending((TfsChangeSet set) => set.Date);
            }
        }

        /// <summary>
        /// Gives Git changesets that have no repository id one, using the commit index. If none are
        /// missing, the input list is returned unchanged. Otherwise the changes are saved and the
        /// list is reloaded from the database.
        /// </summary>
        private IEnumerable<TfsChangeSet> FillInNullGitRepoIdsAndExtendChangeSets(IList<TfsChangeSet> changeSets, SynchronizerDbContext context, JiraCheckinsScanConfig config,
            String issueKey)
        {
            var changesetsWithMissingGitRepo = changeSets
                    .Filter(changeSet => changeSet.IsGitChangeSet && changeSet.GitRepoId == null)
                    .ToList();
            if (changesetsWithMissingGitRepo.Count == 0)
            {
                return changeSets;
            }

            foreach (var changeSet in changesetsWithMissingGitRepo)
            {
                // The same commit can be indexed under several repositories, for example forks
                // that share history. Every matching index row is considered.
                var commitIndexes = context.GitCommitIndexItems.Where(item => item.CommitId == changeSet.GitSha).ToList();
                if (commitIndexes.Count == 0)
                {
                    Log.Warn(String.Format("No GitCommitIndex entry found for changeset (Id: {0}, GitSha: {1})", changeSet.Id, changeSet.GitSha));
                    continue;
                }

                // The first index row's repository becomes the changeset's own. AddOrUpdate writes
                // the repository id onto the stored row.
                var firstRepoId = commitIndexes.First().RepoId;
                changeSet.GitRepoId = firstRepoId;
                context.ChangeSets.AddOrUpdate(changeSet);

                // Each further repository containing the commit gets a clone of the changeset. For
                // example, a commit indexed in repositories R1, R2 and R3 stays on R1 and gains
                // clones for R2 and R3.
                if (commitIndexes.Count > 1)
                {
                    commitIndexes.Skip(1).ForEach(x =>
                    {
                        // A clone is added only if no Git changeset with that repository id and
                        // SHA already exists, so repeated runs do not stack up duplicates.
                        if (context.ChangeSets.Find(y =>
                            y.GitRepoId == x.RepoId && y.IsGitChangeSet && y.GitSha == x.CommitId).Count() == 0)
                        {
                            var cs = changeSet.Clone();
                            cs.GitRepoId = x.RepoId;
                            context.ChangeSets.Add(cs);
                        }
                    });
                }

            }
            context.SaveChanges();
            return LoadChangeSets(config, context, issueKey);
        }

        /// <summary>
        /// Collects, across all repositories of the configuration, the changesets that have an
        /// IssueHit for this exact key in that repository. File changes and check-in notes are
        /// loaded in the same query.
        /// </summary>
        private IEnumerable<TfsChangeSet> LoadChangeSets(
            JiraCheckinsScanConfig config,
            SynchronizerDbContext context,
            string issueKey)
        {
            Log.Debug("Load changesets started");

            // The comparer orders by Id descending and treats equal Ids as equal. A changeset
            // reached through two hits is therefore kept only once.
            var result = new SortedSet<TfsChangeSet>(comparer);
            foreach (TfsChangeSet changeset in config.RepoConfigs.SelectMany(
                        (TfsRepository repo) => (from hit in context.IssueHits
                                                 where (hit.IssueKey.Equals(issueKey))
                                                     && hit.RepositoryGuid.Equals(repo.Guid)
                                                 select hit.TfsChangeSet).Include(changeset => changeset.Changes).Include(changeset => changeset.CheckinNotes)))
            {
                Log.Debug(changeset.IsGitChangeSet ? "Added changeset " + changeset.GitSha.Substring(0, 7) + " with comment: " + changeset.Comment : "Added changeset " + changeset.TfsId + " with comment: " + changeset.Comment);
                result.Add(changeset);
            }
            Log.Debug("Load changesets finished");

            return result;
        }

        /// <summary>
        /// The synced issue key read from the work item must equal the given key exactly, including
        /// case. A work item with no synced key is not a match.
        /// </summary>
        private bool IsTfsWorkItemSyncedWithIssue(string issueKey, IItem tfsWorkItem, SyncProfile profile)
        {
            var caster = new TfsSynchronizedIssueCaster();
            Option<string> issueKeyFromWorkItemMaybe = caster.GetIssueKeyFromWorkItem(tfsWorkItem, new SynchronizationProfile(profile));
            return issueKeyFromWorkItemMaybe.Match(keyFromWorkItem => issueKey.Equals(keyFromWorkItem), () => false);
        }

        /// <summary>
        /// Renders at most the configured number of changesets, taken from the front of the
        /// sequence, which callers order newest first. TotalCount is the number rendered, not the
        /// number found: with 250 found and a limit of 100, it reports 100. ProjectList lists the
        /// Git repositories first and then the TFVC ones.
        /// </summary>
        private object RenderLimitedChangeSets(IEnumerable<TfsRepository> repos, IEnumerable<TfsChangeSet> chsets)
        {
            var maxRenderedChangesetCount = configService.Get(CHECKINS_COUNT_RESPONSE_LIMIT, CHANGE_SETS_COUNT_LIMIT_DEFAULT);
            var changesetsList = chsets.ToList();
            if (changesetsList.Count > maxRenderedChangesetCount)
            {
                Log.Info($"Number of changeset will be limited. {maxRenderedChangesetCount} out of {changesetsList.Count} will be returned");
            }

            var renderedChangesets = changesetsList.Take(maxRenderedChangesetCount).Select(RenderChangeSet).ToList();
            return new
            {
                TotalCount = renderedChangesets.Count,
                Data = renderedChangesets,
                ProjectList = GetGitRepoList(repos).Concat(GetTfsRepoList(repos))
            };
        }

        /// <summary>
        /// Groups the repositories by collection. If a group holds an "all repositories" Git entry,
        /// every repository the server reports for that entry is listed, each under the entry's
        /// GUID and URL with the server's repository name. The group's individual Git entries are
        /// then left out. The query is lazy, so the server is contacted when the result is
        /// enumerated.
        /// </summary>
        IEnumerable<object> GetGitRepoList(IEnumerable<TfsRepository> repos)
        {
            if (repos == null)
            {
                return Enumerable.Empty<object>();
            }

            return repos.GroupBy(repo => repo.Collection).SelectMany(groupedRepos =>
             {
                 var allRepo = groupedRepos.Find(repo => repo.AllRepositories && repo.GitRepo).FirstOrDefault();
                 if (allRepo == null)
                 {
                     return groupedRepos.Filter(repo => repo.GitRepo).Select(repo => new
                     {
                         guid = repo.Guid,
                         url = repo.Url,
                         isGit = repo.GitRepo,
                         displayName = repo.DisplayName,
                     });
                 }
                 return tfsGitClient.FetchRepositories(allRepo).Select(repo => new
                 {
                     guid = allRepo.Guid,
                     url = allRepo.Url,
                     isGit = allRepo.GitRepo,
                     displayName = repo.Name,
                 });

             });
        }

        /// <summary>
        /// Lists the TFVC repositories, or nothing when repos is null.
        /// </summary>
        IEnumerable<object> GetTfsRepoList(IEnumerable<TfsRepository> repos)
        {
            if (repos == null)
            {
                return Enumerable.Empty<object>();
            }
            return repos.Filter(repo => !repo.GitRepo).Select(repo => new
            {
                guid = repo.Guid,
                url = repo.Url,
                isGit = repo.GitRepo,
                displayName = repo.DisplayName,
            });
        }

        /// <summary>
        /// Uses the SHA as the id for Git and the invariant-culture TfsId for TFVC. Date becomes
        /// milliseconds since 1970-01-01; DateTime.Subtract ignores Kind, so a Date of 1970-01-02
        /// 00:00 gives 86400000 whether it is local or UTC.
        /// </summary>
        private object RenderChangeSet(TfsChangeSet set)
        {
            string viewerUrl = set.GetViewerUrl();
            return new
            {
                ChangesetId = (set.IsGitChangeSet ? set.GitSha : set.TfsId.ToString(CultureInfo.InvariantCulture)),
                Date = set.Date.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds,
                Author = set.Author,
                Comment = set.Comment,
                CheckinNotes = RenderCheckinNotes(set.CheckinNotes),
                IsGitChangeSet = set.IsGitChangeSet,
                Changes = RenderChanges(set.Changes, viewerUrl),
                Url = set.GetViewUrl(viewerUrl)
            };
        }

        /// <summary>
        /// Lists the changes with the highest Id first, up to the configured limit. Count is the
        /// full number of changes, so the caller can see truncation: 150 changes with a limit of
        /// 100 give 100 entries and a Count of 150.
        /// </summary>
        private object RenderChanges(IEnumerable<TfsChange> changes, string viewerUrl)
        {
            const int defaultChangeNotesLimit = CHANGE_SETS_COUNT_LIMIT_DEFAULT;
            int maxRenderedFilesCountPerChangeset = configService.Get(FILES_COUNT_LIMIT_PER_SINGLE_CHECKIN, defaultChangeNotesLimit);
            var changesList = changes.ToList();
            var changesCount = changesList.Length();
            var renderedChanges = new List<object>();

            if (changesCount > maxRenderedFilesCountPerChangeset)
            {
                Log.Info($"Number of changes in changeset will be limited. {maxRenderedFilesCountPerChangeset} out of {changesCount} will be returned");
            }

            foreach (var change in changesList.OrderByDescending(change => change.Id).Take(maxRenderedFilesCountPerChangeset))
            {
                renderedChanges.Add(new
                {
                    Id = change.Id,
                    Path = change.Path,
                    Type = change.Type,
                    Url = change.GetViewUrl(viewerUrl),
                    DiffUrl = change.GetDiffUrl(viewerUrl)
                });
            }
            return new
            {
                Data = renderedChanges,
                Count = changesCount
            };
        }

        /// <summary>
        /// A null collection gives an empty list, so the rendered changeset always carries an
        /// array.
        /// </summary>
        private object RenderCheckinNotes(IEnumerable<TfsCheckinNote> checkinNotes)
        {
            List<object> data = new List<object>();
            if (checkinNotes != null)
            {
                foreach (TfsCheckinNote checkinNote in checkinNotes)
                {
                    data.Add(new
                    {
                        Name = checkinNote.Name,
                        Value = checkinNote.Value
                    });
                }
            }
            return data;
        }

        /// <summary>
        /// Used by the encrypted endpoints. A missing configuration raises a plain Exception with
        /// its own message, not the one from ConfigNotFound.
        /// </summary>
        private JiraCheckinsScanConfig GetCheckinsConfigForJiraUrl(string jiraUrl)
        {
            var config = FindForJiraUrl(jiraUrl);
            if (config == null)
            {
                throw new Exception("Jira with URL " + jiraUrl + " not found in synchronizer configuration");
            }
            return config;
        }

        /// <summary>
        /// Expects a JSON object with string fields "ciphertext" and "iv" and decrypts them with
        /// the configuration's key.
        /// </summary>
        private string DecodeRequestData(string requestData, string cryptoKey)
        {
            try
            {
                JContainer data = JsonConvert.DeserializeObject(requestData) as JContainer;
                string ciphertext = (string)data["ciphertext"];
                string iv = (string)data["iv"];
                Encoded encoded = new Encoded
                {
                    Ciphertext = ciphertext,
                    Iv = iv
                };
                return cryptoService.Decode(cryptoKey, encoded);
            }
            catch (global::System.Security.Cryptography.CryptographicException e)
            {
                throw new Exception("Error while decoding request. Please ensure that the encryption password is the same in TFS4JIRA Synchronizer and Jira plugin.", e);
            }
            catch (Exception ex)
            {
                throw new Exception("Invalid request data", ex);
            }
        }

        /// <summary>
        /// Serializes the response to JSON and then encrypts it with the configuration's key,
        /// mirroring DecodeRequestData.
        /// </summary>
        private static object EncodeResponse(JiraCheckinsScanConfig config, object response, ICryptoService cryptoService)
        {
            return cryptoService.Encode(config.CryptoKey, JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// Runs at most one full pass per 60 seconds. _lastScan is set before scanning, so the
        /// throttle counts from the start of the last pass, not its end. A call that arrives during
        /// a pass waits for the lock, then sees a fresh _lastScan and returns at once.
        /// </summary>
        public void MaybeRunAll()
        {
            lock (_runAllScanningLock)
            {
                var millisecondsFromLastScan = DateTime.Now.Subtract(_lastScan).TotalMilliseconds;
                if (millisecondsFromLastScan < 60000)
                {
                    return;
                }

                var start = DateTime.Now;
                _lastScan = DateTime.Now;

                using (var context = syncProfileService.GetContext())
                {
                    // Configurations are loaded into a list first so the scans can query the same
                    // context while iterating.
                    foreach (JiraCheckinsScanConfig config in context.Configs.ToList())
                    {
                        RunScanFor(context, config);
                    }
                }

                var end = DateTime.Now;

                Log.Debug($"Checkins scan took {(end - start).TotalSeconds}s");
            }
        }

        /// <summary>
        /// Scans only the enabled repositories. A failure in one repository is logged and the loop
        /// moves on to the next.
        /// </summary>
        private void RunScanFor(SynchronizerDbContext context, JiraCheckinsScanConfig config)
        {
            Log.Debug("Checkins scan started.");

            foreach (TfsRepository repo in config.RepoConfigs.FindAll((TfsRepository c) => c.Enabled))
            {
                try
                {
                    RunScanFor(context, repo);
                }
                catch (Exception ex)
                {
                    Log.Warn("Error running scan on configuration " + config.Guid + ", " + repo, ex);
                }
            }

            Log.Debug("Checkins scan finished.");
        }

        /// <summary>
        /// Git repositories go to the push scanner with their repository ids; TFVC repositories are
        /// scanned by changeset range.
        /// </summary>
        private void RunScanFor(SynchronizerDbContext context, TfsRepository repo)
        {
            Log.Debug("At " + DateTime.Now + " checkins scan started for repository " + repo.Guid + " that has url " + repo.Url + " for collection " + repo.Collection + " and folder " + repo.Folder);
            if (repo.GitRepo)
            {
                gitRepoPushScanner.RunScanForGit(context, repo, GetGitRepoIds(repo));
            }
            else
            {
                RunScanForTfs(context, repo);
            }
        }

        /// <summary>
        /// An "all repositories" entry expands lazily to every repository id the server reports. A
        /// single-repository entry first has its GitRepoId filled in when missing, then yields just
        /// that id.
        /// </summary>
        private IEnumerable<String> GetGitRepoIds(TfsRepository tfsRepository)
        {
            if (tfsRepository.AllRepositories)
            {
                return tfsGitClient.FetchRepositories(tfsRepository).Select(repo => repo.Id);
            }
            tfsGitClient.UpdateRepositoryIdIfNotSet(tfsRepository);
            return new List<String>
            {
                tfsRepository.GitRepoId
            };
        }

        /// <summary>
        /// Advances a TFVC repository by at most ScanSize changesets per pass. With
        /// LastScannedRevision 1000, ScanSize 200 and 1500 on the server, it reads 1000 to 1200 and
        /// stores 1200. The next pass starts at 1200, so the boundary changeset is read twice;
        /// MaybeSaveChangeset skips it because it already exists. A value of 0 starts at 1.
        /// </summary>
        private void RunScanForTfs(SynchronizerDbContext context, TfsRepository repo)
        {
            try
            {
                string tfsCollectionKey = GetTfsCollectionKey(repo);
                // The server version is refreshed and saved even when there is nothing new to
                // scan.
                repo.Version = TfsService.GetTfsBuildServerVersion(repo, tfsCollectionKey);
                context.SaveChanges();
                int latestInRepo = TfsService.GetLatestChangesetId(repo, tfsCollectionKey);
                if (repo.LastScannedRevision >= (long)latestInRepo)
                {
                    return;
                }
                long max = ((latestInRepo > repo.LastScannedRevision + repo.ScanSize) ? (repo.LastScannedRevision + repo.ScanSize) : latestInRepo);
                int min = (int)Math.Max(repo.LastScannedRevision, 1L);
                IEnumerable<ChangesetWrapper> changesetsWithinVersionsRange = TfsService.GetChangesetsWithinVersionsRange(repo, tfsCollectionKey, min, (int)max);
                repo.LastScanUtc = DateTime.Now;
                Log.Debug($"Checkins scanner found {changesetsWithinVersionsRange.Count()} changesets.");
                Log.Debug($"Parameters used in checkins query: max - {max}, latestInRepo - {latestInRepo}, LastScannedRevision - {repo.LastScannedRevision}, ScanSize - {repo.ScanSize}, ");
                if (changesetsWithinVersionsRange != null)
                {
                    foreach (ChangesetWrapper changeset in changesetsWithinVersionsRange)
                    {
                        // Each changeset is saved as it is handled, so a failure partway leaves
                        // earlier ones stored. The marker is not advanced, so the same window is
                        // retried on the next pass.
                        HandleChangeset(context, repo, changeset, save: true);
                    }
                }
                repo.LastScannedRevision = max;
                Log.Debug($"Saving LastScannedRevision - {repo.LastScannedRevision}.");
                context.SaveChanges();
            }
            catch (Exception ex)
            {
                Log.Warn("At " + DateTime.Now + " checkins scan failed for repository " + repo.Guid + " that has url " + repo.Url + " for collection " + repo.Collection + " and folder " + repo.Folder, ex);
            }
            Log.Debug("At " + DateTime.Now + " checkins scan finished for repository " + repo.Guid + " that has url " + repo.Url + " for collection " + repo.Collection + " and folder " + repo.Folder);
        }

        /// <summary>
        /// Reads a single revision that must be at or below LastScannedRevision, so a rescan never
        /// gets ahead of the periodic scan. The first changeset the server returns is built and,
        /// depending on the flags, purged and saved. It returns null when the server returns none.
        /// Errors are logged and rethrown to the caller.
        /// </summary>
        private TfsChangeSet RunScanForOneTfs(SynchronizerDbContext context, TfsRepository repo, int changesetId, bool purgeExisting, bool save)
        {
            Log.Debug($"Running scan for one changeset, changeset id: {changesetId}, last scanned revision: {repo.LastScannedRevision}, collection: {repo.Collection}, folder: {repo.Folder}, url: {repo.Url}");
            if (changesetId > repo.LastScannedRevision)
            {
                Log.Warn($"Running scan for one changeset cannot be performed, changesetId is bigger than lastScannedRevision; changesetId: {changesetId}, lastScannedRevision: {repo.LastScannedRevision}");
                throw new Exception("Only already scanned changesets can be rescanned");
            }
            try
            {
                string tfsCollectionKey = GetTfsCollectionKey(repo);
                IEnumerable<ChangesetWrapper> changesetsWithinVersionsRange = TfsService.GetChangesetsWithinVersionsRange(repo, tfsCollectionKey, changesetId, changesetId);
                if (changesetsWithinVersionsRange != null)
                {
                    foreach (ChangesetWrapper changeset in changesetsWithinVersionsRange)
                    {
                        if (purgeExisting)
                        {
                            // Existing rows for this id in this repository are deleted first.
                            // Otherwise MaybeSaveChangeset would find the old row and skip storing
                            // the freshly read one.
                            nukeExistingChangesets(context, repo.Guid, changesetId);
                        }
                        Log.Debug($"Changeset {changeset.ChangesetId} scan started.");
                        TfsChangeSet changeSet = HandleChangeset(context, repo, changeset, save);
                        Log.Debug($"Changeset {changeset.ChangesetId} scan finished.");
                        return changeSet;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Log.Warn("Error running scan for changeset #" + changesetId + " on repository " + repo.Guid, e);
                throw;
            }
        }
        /// <summary>
        /// Runs on parallel threads, so it opens its own context. The detached index item is
        /// attached to that context so setting CommitDetailsFetched is saved. The changeset is
        /// added without its own save, then stored together with the flag in one SaveChanges. An
        /// item already marked fetched is skipped.
        /// </summary>
        private void ScanOneGitCommit(Guid tfsRepositoryGuid, GitCommitIndexItem commitIndexItem)
        {
            using (var context = syncProfileService.GetContext())
            {
                Log.Debug($"Fetching commit {commitIndexItem.CommitId} for repository {tfsRepositoryGuid}");
                context.GitCommitIndexItems.Attach(commitIndexItem);
                var repo = context.Repositories.Find(tfsRepositoryGuid);

                if (repo == null)
                {
                    throw new Exception("Repository not found");
                }

                if (commitIndexItem.CommitDetailsFetched)
                {
                    Log.Debug("Commit already fetched - skipping");
                    return;
                }

                var commit = tfsGitClient.FetchCommitDetails(repo, commitIndexItem.RepoId, commitIndexItem.CommitId);
                HandleChangeset(context, repo, commit, commitIndexItem.RepoId);
                commitIndexItem.CommitDetailsFetched = true;
                context.SaveChanges();
                analytics.CommitDownloaded(repo.GitRepoId, commit.CommitId);
                Log.Debug($"Fetching commit {commitIndexItem.CommitId} finished");
            }
        }

        /// <summary>
        /// Fetches details for up to 200 unfetched commits of one enabled Git repository per call.
        /// Items with UpwardScanning true come first (descending order puts true before false),
        /// then by ascending Id. Commits are processed on at most the smaller of the processor
        /// count and 4 threads. A failing commit is logged and the others continue.
        /// </summary>
        private void ScanGitCommitsForRepository(SynchronizerDbContext context, TfsRepository tfsRepository)
        {
            if (!tfsRepository.GitRepo)
            {
                throw new Exception($"Repository {tfsRepository.Guid} is not a Git repo");
            }
            if (!tfsRepository.Enabled)
            {
                Log.Debug($"Repository {tfsRepository.Guid} is disabled - skipping");
                return;
            }

            Log.Debug($"Fetching commits details for repository {tfsRepository.Guid}");
            context.GitCommitIndexItems.Where(gitCommitIndexItem => gitCommitIndexItem.TfsRepository.Guid == tfsRepository.Guid)
                .Where(gitCommitIndexItem => !gitCommitIndexItem.CommitDetailsFetched)
                .OrderByDescending(gitCommitIndexItem => gitCommitIndexItem.UpwardScanning)
                .ThenBy(gitCommitIndexItem => gitCommitIndexItem.Id)
                .Take(200)
                .AsEnumerable()
                .Select(gitCommitIndexItem =>
                {
                    // Each item is detached from the pass's context so it can be attached to the
                    // per-thread context in ScanOneGitCommit. An entity cannot be tracked by two
                    // contexts at once.
                    context.Entry(gitCommitIndexItem).State = System.Data.Entity.EntityState.Detached;
                    return gitCommitIndexItem;
                })
                .AsParallel()
                .WithDegreeOfParallelism(Math.Min(Environment.ProcessorCount, 4))
                .ForAll(gitCommitIndexItem =>
                {
                    try
                    {
                        ScanOneGitCommit(tfsRepository.Guid, gitCommitIndexItem);
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"Something went wrong while scanning git commit {gitCommitIndexItem.CommitId} from {tfsRepository.Guid}", e);
                    }
                });
        }

        /// <summary>
        /// Walks every repository of every configuration and handles each enabled Git repository.
        /// Each call handles at most 200 commits per repository, so a large backlog is worked off
        /// over several calls. A failing repository is logged and skipped.
        /// </summary>
        public void FetchCommitDetailsForAllRepositories()
        {
            using (var context = syncProfileService.GetContext())
            {
                foreach (TfsRepository tfsRepository in context.Configs.SelectMany((JiraCheckinsScanConfig jiraConfig) => jiraConfig.RepoConfigs))
                {
                    if (tfsRepository.GitRepo && tfsRepository.Enabled)
                    {
                        try
                        {
                            ScanGitCommitsForRepository(context, tfsRepository);
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"Error when scanning repository {tfsRepository.Guid} (isGit:{tfsRepository.GitRepo};isEnabled:{tfsRepository.Enabled};)", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the stored changesets with this TFVC id in this repository and saves at once, so
        /// the following insert cannot collide with them.
        /// </summary>
        private static void nukeExistingChangesets(SynchronizerDbContext context, Guid repoGuid, int chsetId)
        {
            Log.Info(string.Format("Nuking existing changesets, repo: {0}, chsetId: {1}", repoGuid, chsetId));
            foreach (TfsChangeSet set in (from @set in context.ChangeSets
                                          where @set.TfsId == chsetId
                                          where @set.TfsRepository != null && @set.TfsRepository.Guid == repoGuid
                                          select set))
            {
                Log.Debug(string.Format("Removing set from context and repo {0}", set));
                context.ChangeSets.Remove(set);
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Builds credentials from the repository's stored fields, lists the server's collections
        /// and returns the key of the first one whose name equals repo.Collection exactly. When
        /// none matches, FirstOrDefault yields a pair with a null key and an Exception is thrown.
        /// </summary>
        private string GetTfsCollectionKey(TfsRepository repo)
        {
            var tfsCredentials = new TfsCredentials(repo.HostedTfs, repo.Url, repo.UserName, repo.Domain, repo.Password, string.Empty);
            KeyValuePair<string, string> kv = TfsProjectCollectionSourceFactory.CreateProjectCollectionSource(tfsCredentials)
                .GetTfsCollections().FirstOrDefault((KeyValuePair<string, string> c) => c.Value.Equals(repo.Collection));
            if (kv.Key.IsNull())
            {
                throw new Exception("Project collection " + repo.Collection + " not found");
            }
            return kv.Key;
        }

        /// <summary>
        /// Git path: the changeset is saved to the context but not committed, so the caller can
        /// commit it together with its own changes.
        /// </summary>
        private TfsChangeSet HandleChangeset(IRepositoryScanningContext context, TfsRepository repo, Commit commit, string gitRepoId)
        {
            return HandleChangeset(context, repo, new ChangesetWrapper(commit, gitRepoId), true, false);
        }

        /// <summary>
        /// Always builds a new TfsChangeSet from the wrapper and returns that object, even when
        /// MaybeSaveChangeset found and kept a stored one instead.
        /// </summary>
        private TfsChangeSet HandleChangeset(IRepositoryScanningContext context, TfsRepository repo, ChangesetWrapper changeset, bool save, bool saveContext = true)
        {
            TfsChangeSet changeSet = new TfsChangeSet(repo, changeset);
            if (save)
            {
                MaybeSaveChangeset(context, repo, changeSet, saveContext);
            }
            return changeSet;
        }

        /// <summary>
        /// Identifies an existing row by SHA plus Git repository id for Git, or by TfsId for TFVC,
        /// always within the same repository. An existing row is returned untouched. The analytics
        /// event is sent only when this method both added and saved the changeset.
        /// </summary>
        private TfsChangeSet MaybeSaveChangeset(IRepositoryScanningContext context, TfsRepository repository, TfsChangeSet changeset, bool saveContext = true)
        {
            Log.Debug($"Saving changeset, context: {context}, repository: {repository}, changeset: {changeset}");
            var foundChangeset = changeset.IsGitChangeSet ? context
                .ChangeSets
                .FirstOrDefault(changeSet => changeSet.GitSha == changeset.GitSha && changeSet.GitRepoId == changeset.GitRepoId && changeSet.TfsRepository.Guid == repository.Guid)
                : context.ChangeSets.FirstOrDefault(changeSet => changeSet.TfsId == changeset.TfsId && changeSet.TfsRepository.Guid == repository.Guid);
            if (foundChangeset != null)
            {
                return foundChangeset;
            }
            changeset.SaveToContext(context);
            if (saveContext)
            {
                context.SaveChanges();
                SendCheckinsDownloadedEventToAnalytics(repository, changeset);
            }
            return changeset;
        }

        /// <summary>
        /// Reports the ids and project GUIDs of the work items associated with the changeset.
        /// </summary>
        private void SendCheckinsDownloadedEventToAnalytics(TfsRepository repository, TfsChangeSet changeset)
        {
            var changesetAssociatedDataList = changeset.WorkItems
                .Select(item => new ChangeSetAssociatedData(item.Id, item.Project.Guid))
                .ToArray();
            analytics.ChangeSetDownloaded(changesetAssociatedDataList, repository.Guid, changeset.Id);
        }

        /// <summary>
        /// Takes the text after the last "/Git/Commit/", URL-decodes it and returns the part after
        /// its last slash. For example, "…/Git/Commit/a%2Fb%2Fc1" decodes to "a/b/c1" and yields
        /// "c1". A link without the marker, without a slash after decoding, or ending in a slash
        /// yields null.
        /// </summary>
        private String GetGitShaFromLink(String url)
        {
            int marker = url.LastIndexOf("/Git/Commit/", StringComparison.Ordinal);
            if (marker < 0)
            {
                return null;
            }
            string pathToPart = HttpUtility.UrlDecode(url.Substring(marker + "/Git/Commit/".Length));

            int branchMarker = pathToPart.LastIndexOf("/", StringComparison.Ordinal);
            if (branchMarker < 0 || branchMarker > pathToPart.Length - 2)
            {
                return null;
            }
            return pathToPart.Substring(branchMarker + 1);
        }

        /// <summary>
        /// "…/VersionControl/Changeset/42" yields 42. A link without the marker, or with a
        /// non-numeric tail such as "42?x", yields null.
        /// </summary>
        private long? GetTfsIdFromLink(string url)
        {
            int marker = url.LastIndexOf("/VersionControl/Changeset/", StringComparison.Ordinal);
            if (marker < 0)
            {
                return null;
            }
            long id;
            return long.TryParse(url.Substring(marker + "/VersionControl/Changeset/".Length), out id) ? id : default(long?);
        }

        private static Exception ConfigNotFound(string jiraUrl)
        {
            return new Exception("Checkins scanning configuration not found for Jira URL " + jiraUrl);
        }

        /// <summary>
        /// Logs the warning when the exception is created, before the caller throws it.
        /// </summary>
        private static TfsRepositoryNotFoundException NotFound(string repoGuid)
        {
            Log.Warn("Not found repository with GUID " + repoGuid);
            return new TfsRepositoryNotFoundException("Repository with GUID " + repoGuid + " not found");
        }

        private static string Normalized(string jiraUrl)
        {
            while (jiraUrl.EndsWith("/"))
            {
                jiraUrl = jiraUrl.Substring(0, jiraUrl.Length - 1);
            }
            return jiraUrl;
        }

        #endregion

        /// <summary>
        /// Orders changesets by Id descending, so larger Ids sort first. Equal Ids compare as
        /// equal, which is what lets SortedSet drop the duplicate.
        /// </summary>
        private class CompareById : IComparer<TfsChangeSet>
        {
            public int Compare(TfsChangeSet x, TfsChangeSet y)
            {
                return y.Id.CompareTo(x.Id);
            }
        }

        /// <summary>
        /// One shared instance, used by LoadChangeSets.
        /// </summary>
        private static readonly IComparer<TfsChangeSet> comparer = new CompareById();
    }
}
