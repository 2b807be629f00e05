/*
 * Wires up the analytics components in two ways. AddAnalytics registers the main types with a
 * dependency-injection container, while GetAnalyticsInstances builds the object graph by hand and
 * returns the IAnalytics facade with the worker that sends queued events. In the hand-built graph
 * one clock and one feature manager are shared, so the same analytics-on source gates both
 * queueing in Analytics and sending in the dispatcher. Two feature managers named by the keys
 * SYNCHRONIZER_PERFORMANCE_TEST and ITEM_SYNC_TIMING choose a logging-only setup and gate item
 * timings.
 */
using System;
using System.Reactive.PlatformServices;
using Microsoft.Extensions.DependencyInjection;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Common.Feature;
using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Common.Workers;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Analytics
{
    public static class AnalyticsModule
    {
        public static IServiceCollection AddAnalytics(this IServiceCollection services, IInstanceInfoProvider instanceInfoProvider)
        {
            // Checked up front so a null provider throws before anything is registered.
            if (instanceInfoProvider == null)
            {
                throw new ArgumentNullException(nameof(instanceInfoProvider));
            }

            services.AddSingleton<IAnalytics, Analytics>();
            // The caller's provider instance is registered as a singleton, so every resolution
            // shares it.
            services.AddSingleton<IInstanceInfoProvider>(instanceInfoProvider);
            services.AddTransient<IAnalyticsEventFactory, AnalyticsEventFactory>();
            services.AddTransient<IAnalyticsEventDispatcher, AnalyticsEventDispatcher>();
            services.AddTransient<IAnalyticsEventSerializer, AnalyticsEventSerializer>();
            services.AddTransient<IAnalyticsEventContentFactory, AnalyticsEventCompressedContentFactory>();
            
            return services;
        }
        
        [Obsolete("This method was created because dependency injection in the Synchronizer has circular deps and there is no way to add it like above. Once dependency injection is fixed this method should be removed")]
        public static (IAnalytics analytics, IWorker analyticsEventDispatcher) GetAnalyticsInstances(IInstanceInfoProvider instanceInfoProvider,  IAnalyticsOnSource analyticsOnSource)
        {
            // This one clock serves the HTTP cache, the event factory and the dispatcher.
            var clock = new DefaultSystemClock();
            var httpClientFactory = new HttpClientFactory(new MemoryCacheFactory(clock), new Md5HashService(), new ConfigService());
            var analyticsEventContentFactory = new AnalyticsEventCompressedContentFactory(new AnalyticsEventSerializer());
            var analyticsClientSender = new AnalyticsClientSender(httpClientFactory, analyticsEventContentFactory);
            var performanceTestFeature = new EnvironmentVariableFeatureManager("SYNCHRONIZER_PERFORMANCE_TEST");
            var selfReportPerformanceTiming = new EnvironmentVariableFeatureManager("ITEM_SYNC_TIMING");

            // In performance-test mode every event goes to the log and nothing is posted, and the
            // returned worker is NullWorker.Instance instead of a sending worker.
            if (performanceTestFeature.IsEnabled)
            {
                var performanceDispatcher = new PerformanceDispatcher();
                // The same PerformanceDispatcher fills both dispatcher slots, and the
                // performance-test feature's token serves as the main Dispatch gate.
                return (new Analytics(new AnalyticsEventFactory(instanceInfoProvider, clock),
                                             performanceDispatcher,
                                             performanceDispatcher,
                                             performanceTestFeature.Token, selfReportPerformanceTiming.Token), 
                        NullWorker.Instance);
            }

            var eventDispatcherSettings = AnalyticsEventDispatcherSettings.Default;
            // Dispatcher and batch service share these settings, so the thresholds the dispatcher
            // checks match the limits the queue applies.
            var analyticsBatchService = new AnalyticsBatchService(eventDispatcherSettings);

            // Wraps a lambda over analyticsOnSource, so IsAnalyticsOn is read when the manager
            // evaluates the lambda rather than here.
            var featureManager = new FunctionFeatureManager(() => analyticsOnSource.IsAnalyticsOn);
            var analyticsEventDispatcher = new AnalyticsEventDispatcher(analyticsClientSender, new Delayer(), eventDispatcherSettings, clock, featureManager, analyticsBatchService);
            // Item timings are never posted in this setup: they go to a second
            // PerformanceDispatcher, which only logs them.
            var performanceMetricsDispatcher = new PerformanceDispatcher();

            // The dispatcher is also returned as the worker; events queued through Analytics are
            // sent only while the caller runs that worker, or on Flush.
            return (new Analytics(new AnalyticsEventFactory(instanceInfoProvider, clock),
                                  analyticsEventDispatcher,
                                  performanceMetricsDispatcher,
                                  featureManager.Token,
                                  selfReportPerformanceTiming.Token),
                    analyticsEventDispatcher);
        } 
    }
}
