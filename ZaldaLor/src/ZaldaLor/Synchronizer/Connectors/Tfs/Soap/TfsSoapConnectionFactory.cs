/*
 * Creates authenticated SOAP configuration-server connections and reuses them through a memory
 * cache, keyed by a hash of the server URL and the credentials. Create delegates to
 * GetConfigurationServer. That method holds an upgradeable read lock while it checks the cache. On
 * a miss it upgrades to a write lock to build, authenticate and store a new connection. Any
 * exception raised inside the try is rethrown as a TfsConnectionException.
 */
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using System;
using System.Net;
using System.Reactive.PlatformServices;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap
{
    public class TfsSoapConnectionFactory : ITfsSoapConnectionFactory
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapConnectionFactory));
        /// <summary>
        /// Passed to the cache as its item expiration time of 240 seconds, so a connection can be
        /// rebuilt and authenticated again after that period.
        /// </summary>
        private static readonly TimeSpan MemoryCacheItemExpirationTime = TimeSpan.FromSeconds(240);

        private readonly IMemoryCache<string, TfsConfigurationServer> configurationServers;
        private readonly IHashService hashService;

        /// <summary>
        /// Shared by every call on this instance. Only one thread at a time can hold the
        /// upgradeable read lock, so concurrent lookups run one after another.
        /// </summary>
        private readonly ReaderWriterLockSlim readerWriterLockSlim = new ReaderWriterLockSlim();

        public TfsSoapConnectionFactory()
        {
            hashService = new Md5HashService();
            configurationServers = new LazyMemoryCache<string, TfsConfigurationServer>(new DefaultSystemClock(), MemoryCacheItemExpirationTime);
        }

        public TfsConfigurationServer Create(TfsCredentials tfsCredentials)
        {
            return GetConfigurationServer(tfsCredentials);
        }

        private TfsConfigurationServer GetConfigurationServer(TfsCredentials tfsCredentials)
        {
            // The lock is entered before the try, so the finally block only releases locks taken
            // from this point on.
            readerWriterLockSlim.EnterUpgradeableReadLock();

            var windowsCredential = new WindowsCredential(new NetworkCredential(tfsCredentials.User, tfsCredentials.Password, tfsCredentials.Domain));
            Log.Debug("Authenticating TFS connection via SOAP...");

            try
            {
                // The cache key hashes the server URL together with the credentials, so a change
                // to either, such as the password, gives a separate cache entry.
                var tfsCredentialsHash = hashService.CalculateHash((HashableUriWrapper)new Uri(tfsCredentials.Url), tfsCredentials);

                if (configurationServers.TryGetValue(tfsCredentialsHash, out var configurationServer))
                {
                    Log.Debug("Returning existing authenticated SOAP TFS connection");
                    return configurationServer;
                }

                // The write lock is taken only on a cache miss. The upgradeable read lock is
                // already held, which makes the upgrade legal.
                readerWriterLockSlim.EnterWriteLock();
                configurationServer = new TfsConfigurationServer(new Uri(tfsCredentials.Url), new VssCredentials(windowsCredential));
                // Authentication runs before StoreInCache, so a connection that fails to
                // authenticate is never cached and the failure goes to the catch block.
                configurationServer.Authenticate();

                configurationServers.StoreInCache(tfsCredentialsHash, configurationServer);

                Log.Debug("SOAP TFS connection authenticated.");
                return configurationServer;
            }
            catch (Exception e)
            {
                throw new TfsConnectionException("Error while connecting to TFS server: " + e.Message, e);
            }
            finally
            {
                // The write lock is held only on the miss path. Exiting it unconditionally would
                // throw on a cache hit, so it is released first, and only if it is held.
                if (readerWriterLockSlim.IsWriteLockHeld)
                    readerWriterLockSlim.ExitWriteLock();
                readerWriterLockSlim.ExitUpgradeableReadLock();
            }
        }
    }
}
