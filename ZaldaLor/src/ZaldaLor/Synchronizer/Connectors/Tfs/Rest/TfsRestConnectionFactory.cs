/*
 * Hands out VssConnection instances from a cache keyed by a hash of the collection URI and the
 * credentials, and creates and stores one on a miss. An upgradeable read lock covers the lookup,
 * and a write lock covers the creation. Cached entries are created with a 240-second expiration.
 * The class also resolves a project's name by its id and builds the collection URI from a server
 * URL. That URI is shared with other sources through the static helper.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest;

public class TfsRestConnectionFactory : ITfsRestConnectionFactory
    {
        private const string DEV_AZURE_COM_DOMAIN_NAME = "dev.azure.com";
        private const string DEFAULT_COLLECTION_NAME = "DefaultCollection";
        /// <summary>
        /// Each connection is stored with this 240-second expiration.
        /// </summary>
        private static readonly TimeSpan MemoryCacheItemExpirationTime = TimeSpan.FromSeconds(240);

        private readonly IMemoryCache<string, VssConnection> connections;
        private readonly IHashService hashService;
        private readonly IConfigService configService;
       
        /// <summary>
        /// Only one thread at a time may hold the upgradeable read lock, so calls to Create run one
        /// after another, even on cache hits.
        /// </summary>
        private readonly ReaderWriterLockSlim readerWriterLockSlim = new ReaderWriterLockSlim();

        public TfsRestConnectionFactory(IMemoryCacheFactory memoryCacheFactory, IHashService hashService, IConfigService configService)
        {
            if (memoryCacheFactory == null)
            {
                throw new ArgumentNullException(nameof(memoryCacheFactory));
            }

            connections = memoryCacheFactory.CreateLazyMemoryCache<string, VssConnection>(MemoryCacheItemExpirationTime);
            this.hashService = hashService ?? throw new ArgumentNullException(nameof(hashService));
            // Not null-checked, unlike the other dependencies; Create reads it on every cache
            // miss.
            this.configService = configService;
        }

        public VssConnection Create(TfsCredentials tfsCredentials)
        {
            readerWriterLockSlim.EnterUpgradeableReadLock();
            try
            {
                var projectCollectionUri = (HashableUriWrapper)GetTfsDefaultCollectionUri(tfsCredentials.Url);
                // The key covers both URI and credentials, so two users on the same server get
                // separate connections.
                string hash = hashService.CalculateHash(projectCollectionUri, tfsCredentials);

                if (connections.TryGetValue(hash, out VssConnection connection))
                {
                    return connection;
                }
                else
                {
                    // No second cache check is needed: the upgradeable lock held here keeps any
                    // other Create call from adding an entry between the miss and this point.
                    readerWriterLockSlim.EnterWriteLock();
                    try
                    {
                        var credentials = new VssBasicCredential(tfsCredentials.User, tfsCredentials.Password);

                        // The "PerformanceTrackingViaETW" setting, false when absent, chooses the
                        // decorated connection type.
                        connection = configService.Get("PerformanceTrackingViaETW", false) ? new PerformanceDecoratedVssConnection(projectCollectionUri, credentials) : new VssConnection(projectCollectionUri, credentials);

                        connections.StoreInCache(hash, connection);
                        return connection;
                    }
                    finally
                    {
                        readerWriterLockSlim.ExitWriteLock();
                    }
                }
            }
            finally
            {
                // Released after the write lock, in the reverse order of acquisition.
                readerWriterLockSlim.ExitUpgradeableReadLock();
            }
        }
        
        public string GetProjectName(SyncProfile profile)
        {
            // The source is given this factory, so the lookup reuses the cached connection for
            // these credentials.
            var projectsSource = new TfsRestProjectsSource(profile.GetTfsCredentials(), this);
            var project = projectsSource.GetProjectById(profile.TfsProject);
            if (project == null)
            {
                // A project id that matches no project ends here with an exception rather than a
                // null name.
                throw new ArgumentNullException("Project " + profile.TfsProject + " was not found!");
            }

            return project.Name;
        }

        public static Uri GetTfsDefaultCollectionUri(string tfsUrl)
        {
            return tfsUrl.Contains(DEV_AZURE_COM_DOMAIN_NAME) ? new Uri(tfsUrl.TrimEndingSlash()) : new Uri(tfsUrl.TrimEndingSlash() + $@"/{DEFAULT_COLLECTION_NAME}");
        }
    }
