/*
 * Supplies the field definitions of a work item type in a project and caches them in memory per
 * project and type, so repeated requests skip the REST call. Get builds a key from the project id
 * and the type name and returns the cached definitions when present. On a miss it fetches the
 * definitions with their allowed values through a work item tracking client, stores them, then
 * wraps them. Every call returns a new TfsRestFields that combines the shared definitions with the
 * caller's field values. The cache lifetime comes from configuration, with one hour as the
 * default.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching
{
    public class TfsRestWorkItemTypeFIeldsSource : ITfsRestTypeFieldsSource
    {
        private static readonly TimeSpan WorkItemTypeFieldsCacheDefaultTTL = TimeSpan.FromHours(1);
        private const string WorkItemTypeFieldsCacheTTLSettingName = "workItemTypeFieldsCacheTTL";
        private readonly IMemoryCache<string, TfsRestDisposableFields> projectsKeyTypeCache;

        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestWorkItemTypeFIeldsSource(IMemoryCacheFactory memoryCacheFactory,
            ITfsRestConnectionFactory tfsRestConnectionFactory, IConfigService configService)
        {
            if (memoryCacheFactory == null)
            {
                throw new ArgumentNullException(nameof(memoryCacheFactory));
            }

            if (configService == null)
            {
                throw new ArgumentNullException(nameof(configService));
            }

            // The lifetime is read once at construction and then applies to every entry this
            // instance stores.
            var cacheTTL = configService.Get(WorkItemTypeFieldsCacheTTLSettingName, WorkItemTypeFieldsCacheDefaultTTL);
            this.projectsKeyTypeCache = memoryCacheFactory.CreateLazyMemoryCache<string, TfsRestDisposableFields>(cacheTTL);

            this.tfsRestConnectionFactory =
                tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public async Task<TfsRestFields> Get(IProject project, string typeName, IDictionary<string, object> fields,
            TfsCredentials tfsCredentials, CancellationToken cancellationToken)
        {
            var cacheKey = CreateProjectKeyTypeCacheKey(project, typeName);
            // Cached definitions are shared by every caller with the same key; only the field
            // values passed in differ from one result to another.
            if (this.projectsKeyTypeCache.TryGetValue(cacheKey, out TfsRestDisposableFields cachedDisposableFields))
            {
                return new TfsRestFields(cachedDisposableFields.Fields, project, fields);
            }

            // The fetch completes before anything is stored, so a failed or cancelled fetch throws
            // out of Get and leaves the cache unchanged.
            var retrievedTfsRestDisposableFields = await
                this.GetWorkItemTypeFields(project, typeName, tfsCredentials, cancellationToken).ConfigureAwait(false);
            this.projectsKeyTypeCache.StoreInCache(cacheKey, retrievedTfsRestDisposableFields);
            return new TfsRestFields(retrievedTfsRestDisposableFields.Fields, project, fields);
        }


        private async Task<TfsRestDisposableFields> GetWorkItemTypeFields(IProject project, string typeName,
            TfsCredentials tfsCredentials, CancellationToken cancellationToken)
        {
            // ProjectKey records the id of the project that the definitions belong to.
            var disposableFields = new TfsRestDisposableFields(project.Id);

            // A client is obtained from the connection factory only on a cache miss.
            var client = this.GetWorkItemTrackingClient(tfsCredentials);
            disposableFields.Fields = await client.GetWorkItemTypeFieldsAsync(project.Id, typeName,
                WorkItemTypeFieldsExpandLevel.AllowedValues, cancellationToken: cancellationToken).ConfigureAwait(false);
            return disposableFields;
        }

        private WorkItemTrackingHttpClient GetWorkItemTrackingClient(TfsCredentials tfsCredentials)
        {
            var workItemTypeFieldsClient =
                this.tfsRestConnectionFactory.Create(tfsCredentials)
                    .GetClient<WorkItemTrackingHttpClient>();
            return workItemTypeFieldsClient;
        }

        /// <summary>
        /// For example, project id abc and type Bug give the key abc_Bug.
        /// </summary>
        private static string CreateProjectKeyTypeCacheKey(IProject project, string typeName)
        {
            return project.Id + "_" + typeName;
        }

        /// <summary>
        /// Holds the fetched field list as a cache entry. Its Dispose does nothing, so an entry
        /// holds no resources beyond the list.
        /// </summary>
        internal class TfsRestDisposableFields : IDisposable
        {
            public string ProjectKey { get; }

            public List<WorkItemTypeFieldInstance> Fields { get; set; }

            public TfsRestDisposableFields(string projectKey)
            {
                ProjectKey = projectKey;
            }

            public void Dispose()
            {
            }
        }
    }
}
