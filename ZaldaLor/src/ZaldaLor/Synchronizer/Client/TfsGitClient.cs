/*
 * Reads pushes, commits, repositories and branches from a TFS Git REST API by building URLs from
 * TfsRepository fields. Every request blocks on IRestClient.Get and deserializes the JSON stream
 * with one shared camel-case serializer. The HostedTfs flag chooses Basic or NTLM credentials for
 * each request. UpdateRepositoryIdIfNotSet fills in the repository name and id on the passed
 * TfsRepository, calling FetchRepositories to find the id. Most fetches run it before their
 * request, so they can throw when the lookup finds no match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using ZaldaLor.Synchronizer.Domain.scan;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Models.Git;

namespace ZaldaLor.Synchronizer.Client
{
    public class TfsGitClient : ITfsGitClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsGitClient));

        /// <summary>
        /// Sent as the changeCount query value on every commit-details request.
        /// </summary>
        private const int COMMIT_CHANGES = 30;

        /// <summary>
        /// The round-trip pattern emits colons, and a + sign for positive offsets, which is why the
        /// formatted dates go through Uri.EscapeDataString.
        /// </summary>
        private const string REST_DATE_FORMAT = "o";

        /// <summary>
        /// One static instance is shared by all requests, and its resolver maps camelCase JSON
        /// names onto the model properties.
        /// </summary>
        private static readonly JsonSerializer Serializer = new JsonSerializer
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private readonly IRestClient restClient;
        /// <summary>
        /// Chosen when tfsRepository.HostedTfs is true; the NTLM factory below is used otherwise.
        /// </summary>
        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly IAuthenticationFactory ntlmAuthenticationFactory;


        public TfsGitClient(IRestClient restClient, IAuthenticationFactory basicAuthenticationFactory, IAuthenticationFactory ntlmAuthenticationFactory)
        {
            this.restClient = restClient ?? throw new ArgumentNullException(nameof(restClient));
            this.basicAuthenticationFactory = basicAuthenticationFactory ?? throw new ArgumentNullException(nameof(basicAuthenticationFactory));
            this.ntlmAuthenticationFactory = ntlmAuthenticationFactory ?? throw new ArgumentNullException(nameof(ntlmAuthenticationFactory));
        }

        public IEnumerable<Push> FetchPushesList(TfsRepository tfsRepository, string gitRepoId,
            DateTime? newerThan, DateTime? olderThan, int pushesLimit = int.MaxValue)
        {
            // Runs first so a missing id or name on tfsRepository is filled in, or an exception is
            // thrown, before any request; the URL itself uses the gitRepoId argument.
            UpdateRepositoryIdIfNotSet(tfsRepository);

            // A null bound becomes an empty string, so the query still carries fromdate= and
            // todate= with no value.
            var fromDate = newerThan?.ToString(REST_DATE_FORMAT) ?? "";
            var toDate = olderThan?.ToString(REST_DATE_FORMAT) ?? "";
            // Url, after TrimEndingSlash, and GitRepoCollection are joined with no separator, so
            // GitRepoCollection must supply its own leading slash. The default limit appears as
            // $top=2147483647.
            var url = tfsRepository.Url.TrimEndingSlash() + tfsRepository.GitRepoCollection + "/_apis/git" 
                + $"/repositories/{gitRepoId}/pushes?fromdate={Uri.EscapeDataString(fromDate)}&todate={Uri.EscapeDataString(toDate)}&$top={pushesLimit}";

            Log.DebugFormat("Fetching pushes fromDate: {0}, toDate: {1}, pushesLimit: {2}", fromDate, toDate, pushesLimit);

            var authenticationFactory = ResolveAuthenticationFactory(tfsRepository.HostedTfs);
            // Fresh credentials are built from the repository for every request, and the call
            // blocks until the stream is available.
            using (var responseStream = restClient.Get(url, authenticationFactory.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain))
                .SynchronouslyGetResult())
            using (var streamReader = new StreamReader(responseStream))
            using (JsonReader reader = new JsonTextReader(streamReader))
            {
                // A null list or a null Value yields an empty sequence. Deserialization finishes
                // before the using blocks dispose the stream.
                return Serializer.Deserialize<ValueList<Push>>(reader)?.Value ?? Enumerable.Empty<Push>();
            }
        }

        public IEnumerable<Commit> FetchPushCommits(TfsRepository tfsRepository, string gitRepoId, string pushId)
        {
            UpdateRepositoryIdIfNotSet(tfsRepository);

            var url = tfsRepository.Url.TrimEndingSlash() + tfsRepository.GitRepoCollection + "/_apis/git" 
                + $"/repositories/{gitRepoId}/pushes/{pushId}?includeCommits={int.MaxValue}";

            var authenticationFactory = ResolveAuthenticationFactory(tfsRepository.HostedTfs);
            using (var responseStream = restClient.Get(url, authenticationFactory.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain))
                .SynchronouslyGetResult())
            using (var streamReader = new StreamReader(responseStream))
            using (JsonReader reader = new JsonTextReader(streamReader))
            {
                var push = Serializer.Deserialize<Push>(reader);
                // A push that deserializes to null gives an empty sequence; otherwise the push's
                // Commits are returned as deserialized.
                return push != null ? push.Commits : Enumerable.Empty<Commit>();
            }
        }

        public Commit FetchCommitDetails(TfsRepository tfsRepository, string gitRepoId, string commitId)
        {
            // Wraps the id in a new Commit so that the overload below can populate it.
            return FetchCommitDetails(tfsRepository, gitRepoId, new Commit { CommitId = commitId });
        }

        public Commit FetchCommitDetails(TfsRepository tfsRepository, string gitRepoId, Commit commit)
        {
            UpdateRepositoryIdIfNotSet(tfsRepository);

            var url = tfsRepository.Url.TrimEndingSlash() + tfsRepository.GitRepoCollection + "/_apis/git" + 
                $"/repositories/{gitRepoId}/commits/{commit.CommitId}?changeCount={COMMIT_CHANGES}";

            var authenticationFactory = ResolveAuthenticationFactory(tfsRepository.HostedTfs);
            using (var responseStream = restClient.Get(url, authenticationFactory.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain))
                .SynchronouslyGetResult())
            using (var streamReader = new StreamReader(responseStream))
            using (JsonReader reader = new JsonTextReader(streamReader))
            {
                // Populate writes the JSON fields into the caller's Commit in place and leaves
                // fields absent from the JSON untouched, so the returned object is the same
                // instance that was passed in.
                Serializer.Populate(reader, commit);
                return commit;
            }
        }

        /// <summary>
        /// Unlike the other fetches, this one does not call UpdateRepositoryIdIfNotSet. That method
        /// calls FetchRepositories whenever GitRepoId is empty, so the two would recurse.
        /// </summary>
        public IEnumerable<Repository> FetchRepositories(TfsRepository tfsRepository)
        {
            var url = tfsRepository.Url.TrimEndingSlash() + tfsRepository.GitRepoCollection + "/_apis/git/repositories"; 
            try
            {
                var authenticationFactory = ResolveAuthenticationFactory(tfsRepository.HostedTfs);
                using (var responseStream = restClient.Get(url, authenticationFactory.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain))
                    .SynchronouslyGetResult())
                using (var streamReader = new StreamReader(responseStream))
                using (JsonReader reader = new JsonTextReader(streamReader))
                {
                    var valueList = Serializer.Deserialize<ValueList<Repository>>(reader);
                    return valueList != null ? valueList.Value : Enumerable.Empty<Repository>();
                }
            }
            catch (HttpCommunicationException)
            {
                // Communication failures still reach the caller.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, such as malformed JSON, is logged at debug level and turned
                // into an empty list. UpdateRepositoryIdIfNotSet then reports that it cannot find
                // the repository.
                Log.Debug("Repository list cannot be retrieved", ex);
                return new List<Repository>();
            }
        }
        public IEnumerable<Branch> FetchBranchList(TfsRepository tfsRepository, IEnumerable<string> gitRepoIds)
        {
            UpdateRepositoryIdIfNotSet(tfsRepository);

            // Aggregate runs the lambda eagerly, one request per id in order, so all requests
            // complete before this method returns. An empty id list makes no requests and returns
            // an empty sequence. A failing request throws and discards the branches already
            // gathered.
            return gitRepoIds.Aggregate(Enumerable.Empty<Branch>(), (acc, id) => {
                var url = tfsRepository.Url.TrimEndingSlash() + tfsRepository.GitRepoCollection 
                    + "/_apis/git/repositories/" + id + "/refs/heads";

                var authenticationFactory = ResolveAuthenticationFactory(tfsRepository.HostedTfs);
                using (var responseStream = restClient.Get(url, authenticationFactory.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain))
                    .SynchronouslyGetResult())
                using (var streamReader = new StreamReader(responseStream))
                using (JsonReader reader = new JsonTextReader(streamReader))
                {
                    var valueList1 = Serializer.Deserialize<ValueList<Branch>>(reader);
                    return (valueList1 == null) ? acc : acc.Concat(valueList1.Value);
                }
            });
        }

        public void UpdateRepositoryIdIfNotSet(TfsRepository tfsRepository)
        {
            // With AllRepositories set, no name or id is filled in and no request is made.
            if (tfsRepository.AllRepositories)
            {
                return;
            }

            if (string.IsNullOrEmpty(tfsRepository.GitRepoName))
            {
                // Changes the caller's object, so the project name also becomes the stored
                // repository name.
                tfsRepository.GitRepoName = tfsRepository.GitProject;
            }

            if (string.IsNullOrEmpty(tfsRepository.GitRepoId))
            {
                Log.Debug("RepositoryId is not set, trying to get repositoryId by project name and Git repo name");
                // Takes the first repository whose ProjectName and Name both equal the stored
                // values under case-sensitive string equality.
                var repository = FetchRepositories(tfsRepository).FirstOrDefault(gitRepo =>
                    gitRepo.ProjectName == tfsRepository.GitProject && gitRepo.Name == tfsRepository.GitRepoName);
                if (repository == null)
                {
                    throw new Exception("Can't find Git repository Id with name \"" +
                                        tfsRepository.GitRepoName + "\" in project \"" + tfsRepository.GitProject + "\"");
                }
                // Stored on the caller's object, so later calls with the same TfsRepository skip
                // this lookup.
                tfsRepository.GitRepoId = repository.Id;
            }
        }

        /// <summary>
        /// True selects Basic authentication and false selects NTLM.
        /// </summary>
        private IAuthenticationFactory ResolveAuthenticationFactory(bool isAzureCloud)
        {
            if (isAzureCloud)
            {
                return basicAuthenticationFactory;
            }

            return ntlmAuthenticationFactory;
        }
    }
}
