/*
 * Looks up the team project collections visible to the held credentials through the REST project
 * collection client. Each public method calls FetchTeamProjectCollections, which opens a
 * connection and blocks until the server answers. The collections are then exposed as pairs of id
 * string and name. Nothing is cached, so every call makes a new request.
 */
using Microsoft.TeamFoundation.Core.WebApi;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using LanguageExt;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;


  namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources
{
    public class TfsRestProjectCollectionSource : ITfsProjectCollectionSource
    {
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestProjectCollectionSource(TfsCredentials tfsCredentials, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public List<KeyValuePair<string, string>> GetTfsCollections()
        {
            return FetchTeamProjectCollections().ToList();
        }

        /// <summary>
        /// Matches on the name with exact, case-sensitive equality. When no name matches,
        /// FirstOrDefault yields a default pair whose Key is null, and that null is what gets
        /// converted to the Option.
        /// </summary>
        public Option<string> GetCollectionKeyByNameIfSuchCollectionExists(string collectionName)
        {
            return FetchTeamProjectCollections()
                .FirstOrDefault(teamProjectCollection => teamProjectCollection.Value.Equals(collectionName)).Key;
        }

        /// <summary>
        /// When nothing matches, the result is null.
        /// </summary>
        public KeyValuePair<string, string>? GetProjectCollection(SyncProfile syncProfile) =>
            FetchTeamProjectCollections().Where(teamProjectCollection => teamProjectCollection.Key
                .Equals(syncProfile.TfsCollection))
                .Select(teamProjectCollection => (KeyValuePair<string, string>?)teamProjectCollection)
                .FirstOrDefault();
        
        /// <summary>
        /// Takes the id of the first collection the server lists. Keys come from Guid.ToString, so
        /// Guid.Parse reads them back.
        /// </summary>
        public Guid? GetProjectCollectionInstanceId()
        {
            var collections = GetTfsCollections();
            if (collections.Count == 0)
            {
                return null;
            }

            return Guid.Parse(collections[0].Key);
        }

        private IEnumerable<KeyValuePair<string, string>> FetchTeamProjectCollections() =>
            GetOnlyOneCollectionAsDefaultOne(
                tfsRestConnectionFactory
                    .Create(tfsCredentials)
                    .GetClient<ProjectCollectionHttpClient>()
                    .GetProjectCollections()
                    .SynchronouslyGetResult());

        /// <summary>
        /// Converts every collection into one pair of id string and name, and keeps the server's
        /// order.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> GetOnlyOneCollectionAsDefaultOne(
            IEnumerable<TeamProjectCollectionReference> teamProjectCollections)
        {
            return teamProjectCollections
                .Select(teamProjectCollection =>
                    new KeyValuePair<string, string>(teamProjectCollection.Id.ToString(), teamProjectCollection.Name));
        }
    }
}
