/*
 * Loads Azure DevOps users through the Graph REST client and turns them into identities, one per
 * user. Each identity records whether its display name is shared with another user. Subclasses
 * decide which users are allowed by implementing FindAllAllowedUserIdentities, usually building on
 * PagedGraphUsersFactory and GetAllowedIdentities. The first call to AllowedUserIdentities stores
 * the result, and later calls return it without asking the server again. The number of pages
 * fetched is capped by a config value, and users in the Build domain are removed after fetching.
 */
namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.Users
{
    using log4net;
    using Microsoft.VisualStudio.Services.Graph.Client;
    using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
    using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
    using ZaldaLor.Synchronizer.Extensions;
    using ZaldaLor.Synchronizer.Models.Tfs;
    using ZaldaLor.Synchronizer.Services;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;

    public abstract class TfsRestUsersSource : ITfsUsersSource
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestUsersSource));
        private static string GRAPH_USER_BUILD_DOMAIN = "Build";
        /// <summary>
        /// Null until the first call to AllowedUserIdentities; after that it holds the snapshot for
        /// the life of the instance.
        /// </summary>
        private ReadOnlyCollection<TfsUserIdentity> cachedUserIdentities;

        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        private readonly IConfigService configService;

        private const int DEFAULT_MAX_PAGES_OF_USERS_TO_FETCH_FROM_AZURE = 15;

        protected abstract IEnumerable<TfsUserIdentity> FindAllAllowedUserIdentities(CancellationToken cancellationToken);

        protected TfsRestUsersSource(TfsCredentials tfsCredentials, ITfsRestConnectionFactory tfsRestConnectionFactory, IConfigService configService)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
        }

        /// <summary>
        /// Later calls ignore their cancellation token, because the stored list is returned without
        /// running the lookup again.
        /// </summary>
        public IEnumerable<TfsUserIdentity> AllowedUserIdentities(CancellationToken cancellationToken) =>
            cachedUserIdentities ?? (cachedUserIdentities = FindAllAllowedUserIdentities(cancellationToken).ToList().AsReadOnly());

        /// <summary>
        /// Users are grouped by display name, and SelectMany yields one identity per user. For
        /// users named Ann, Ann and Bob, both Ann identities are marked not unique and Bob is
        /// marked unique. Output follows group order, where each name appears at its first
        /// occurrence.
        /// </summary>
        protected static IEnumerable<TfsUserIdentity> GetAllowedIdentities(IEnumerable<GraphUser> graphUsers) 
            => graphUsers
                .GroupBy(user => user.DisplayName)
                .SelectMany(user => user, TransformGraphUserIntoTfsUserIdentities);

        private static TfsUserIdentity TransformGraphUserIntoTfsUserIdentities(IGrouping<string, GraphUser> groupOfUsersWithSameDisplayName, GraphUser user)
        {
            var uniqueDisplayName = groupOfUsersWithSameDisplayName.Count() == 1;
            return new TfsUserIdentity(user, uniqueDisplayName);
        }

        protected ReadOnlyCollection<GraphUser> PagedGraphUsersFactory(CancellationToken cancellationToken)
        {
            // Reads the page cap from config and falls back to 15 when the key is not set.
            var maxNumberOfUserPagesToFetch = this.configService.Get("maxNumberOfUserPagesToFetchFromAzure", DEFAULT_MAX_PAGES_OF_USERS_TO_FETCH_FROM_AZURE);

            // A cap of zero or less returns an empty list before any connection is made.
            if (maxNumberOfUserPagesToFetch <= 0)
            {
                Log.Warn("Config 'maxNumberOfUserPagesToFetchFromAzure' is set to 0. No Azure users will be fetch.");
                return Enumerable.Empty<GraphUser>().ToList().AsReadOnly();
            }
            var connection = tfsRestConnectionFactory.Create(tfsCredentials);
            var client = connection.GetClient<GraphHttpClient>();
            return FetchUserList(client, cancellationToken, maxNumberOfUserPagesToFetch).AsReadOnly();
        }

        /// <summary>
        /// The loop always runs at least once. It stops when the cap is reached or no token comes
        /// back. With a cap of 15 and more users waiting, it stops after page 15 and leaves a token
        /// set.
        /// </summary>
        private static List<GraphUser> FetchUserList(GraphHttpClient graphClient, CancellationToken cancellationToken, int maxPageNumberToFetch)
        {
            List<GraphUser> users = new List<GraphUser>();
            int pageNumber = 0;
            string continuationToken = null;

            do
            {
                var pagedGraphUsers = graphClient.ListUsersAsync(continuationToken: continuationToken, cancellationToken: cancellationToken).SynchronouslyGetResult();
                pageNumber++;
                users.AddRange(pagedGraphUsers.GraphUsers);
                // Only the first continuation token is used for the next request.
                continuationToken = pagedGraphUsers.ContinuationToken?.First();
            } while (pageNumber < maxPageNumberToFetch && continuationToken != null);

            WarnIfNotAllUsersAreFetched(maxPageNumberToFetch, continuationToken);

            // Build-domain users are removed only after paging, so they still count toward the
            // page cap.
            return users.Where(user => user.Domain != GRAPH_USER_BUILD_DOMAIN).ToList();
        }

        private static void WarnIfNotAllUsersAreFetched(int maxNumberOfUserPagesToFetch, string continuationToken)
        {
            // A token left after the loop means the server had more pages than the cap allowed.
            if (continuationToken != null)
            {
                Log.Warn($"Max requests limit for Azure DevOps assignable users reached ({maxNumberOfUserPagesToFetch})." +
                    $" Contact https://support.example/contact with this log included.");
            }
        }
    }
}
