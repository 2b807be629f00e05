/*
 * Hands out HttpClient instances cached under a hash of the base address combined with the
 * authentication's hash string, and reuses each client until 240 seconds after it was created. On
 * a miss it builds a handler, lets the authentication configure both the handler and the client,
 * optionally wraps the handler in HttpRequestTimeTrackingHandler, applies the configured timeout,
 * and stores the client. Disposing the factory disposes the cache and, with it, every client still
 * held.
 */
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Services;
using System;
using System.Net.Http;
using System.Threading;

namespace ZaldaLor.Synchronizer.Common.Http
{
    public class HttpClientFactory : IHttpClientFactory
    {
        /// <summary>
        /// Used when the httpRequestTimeout setting is missing or is not a valid TimeSpan.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);
        private readonly bool trackPerformance;
        private readonly IMemoryCache<string, HttpClient> memoryCache;
        private readonly IHashService hashService;
        private readonly IConfigService configService;
        /// <summary>
        /// Clients expire this long after creation. Expired ones are disposed when they are next
        /// looked up, and a new client is built for that key.
        /// </summary>
        private static readonly TimeSpan MemoryCacheLifetime = TimeSpan.FromSeconds(240);
        private readonly ReaderWriterLockSlim readerWriterLockSlim = new ReaderWriterLockSlim();

        public HttpClientFactory(
            IMemoryCacheFactory memoryCacheFactory,
            IHashService hashService,
            IConfigService configService
        )
        {
            memoryCache = memoryCacheFactory.CreateLazyMemoryCache<string, HttpClient>(MemoryCacheLifetime);
            this.hashService = hashService ?? throw new ArgumentNullException(nameof(hashService));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            // Read once here, so changing the setting only affects factories created afterwards.
            this.trackPerformance = configService.Get("PerformanceTrackingViaETW", false);
        }

        public HttpClient Create(Uri baseAddress, IAuthentication authentication)
        {
            // Only one thread at a time can hold an upgradeable read lock, so concurrent Create
            // calls run one after another, cache hits included.
            readerWriterLockSlim.EnterUpgradeableReadLock();

            try
            {
                var hashableBaseAddress = (HashableUriWrapper)baseAddress;
                // The key changes if either the address or the authentication's hash string
                // changes, so different credentials for the same host get separate clients.
                string hash = hashService.CalculateHash(hashableBaseAddress, authentication);

                if (memoryCache.TryGetValue(hash, out var httpClient))
                {
                    return httpClient;
                }

                readerWriterLockSlim.EnterWriteLock();

                try
                {
                    var httpClientHandler = new HttpClientHandler();
                    // The authentication configures the handler here, before the client wraps it,
                    // and configures the client itself once the client exists.
                    authentication.AddTo(httpClientHandler);
                    var messageHandlerToUse = GetMessageHandlerToUse(httpClientHandler);

                    httpClient = new HttpClient(messageHandlerToUse)
                    {
                        BaseAddress = baseAddress,
                        Timeout = configService.Get("httpRequestTimeout", DefaultTimeout)
                    };
                    authentication.AddTo(httpClient);

                    // The lookup just above missed, and the held locks stop other Create calls
                    // from storing in between, so this store does not hit the still-valid check.
                    memoryCache.StoreInCache(hash, httpClient);

                    return httpClient;
                }
                finally
                {
                    readerWriterLockSlim.ExitWriteLock();
                }
            }
            finally
            {
                readerWriterLockSlim.ExitUpgradeableReadLock();
            }
        }

        public HttpClient Create(string baseAddress, IAuthentication authentication)
        {
            // A malformed address makes the Uri constructor throw UriFormatException before any
            // lock is taken.
            return Create(new Uri(baseAddress), authentication);
        }

        public void Dispose()
        {
            // Disposing each cached HttpClient also disposes the handler it was built with.
            memoryCache.Dispose();
        }

        private HttpMessageHandler GetMessageHandlerToUse(HttpMessageHandler internalMessageHandler)
        {
            if (!trackPerformance)
            {
                return internalMessageHandler;
            }

            // Wraps the authenticated handler so that each request is timed and reported as a
            // JiraRequestFinished event.
            return new HttpRequestTimeTrackingHandler(internalMessageHandler);
        }
    }
}
