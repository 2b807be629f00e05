using LazyCache;
using Microsoft.Extensions.DependencyInjection;
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Common.Workers;
using ZaldaLor.Synchronizer.Configuration;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Services.Checkins;
using ZaldaLor.Synchronizer.Services.Comments;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Services.Initial;
using ZaldaLor.Synchronizer.Services.Jira;
using ZaldaLor.Synchronizer.Services.Jira.Comments;
using ZaldaLor.Synchronizer.Services.Jira.Projects;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Services.Selectors.IssueType;
using ZaldaLor.Synchronizer.Services.Selectors.Meta;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;
using ZaldaLor.Synchronizer.Services.Workers;
using ZaldaLor.Synchronizer.Tfs4jira2.Auth;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.MappingStrategies;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Http;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Facades;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.FieldsFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Initial;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.Hierarchy;
using ZaldaLor.Synchronizer.Utils;
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reactive.PlatformServices;
using System.Web;
using System.Web.Http.Dependencies;

namespace ZaldaLor.Synchronizer.IoC
{
  /// <summary>
  /// Resolver for both ASP.NET MVC and Web API. Scoped service types are served from one scope per
  /// HTTP request; all other types come from the root provider.
  /// </summary>
  internal class RootDependencyResolver : System.Web.Mvc.IDependencyResolver, System.Web.Http.Dependencies.IDependencyResolver, IDependencyScope, IDisposable
  {
    /// <summary>
    /// App setting key holding this synchronizer's identifier. The same value is passed to the
    /// on-demand command, error, echo, acknowledge and send-all-profiles services and to the
    /// analytics instance info.
    /// </summary>
    private const string SynchronizerIdKey = "synchronizerId";
    private readonly IServiceProvider serviceProvider;
    /// <summary>
    /// Holds the service types registered as Scoped. GetService and GetServices look types up here
    /// to decide whether to resolve from the request scope or from the root provider.
    /// </summary>
    private readonly HashSet<Type> scopedTypes;

    /// <summary>
    /// Builds the whole object graph once. Most services are constructed by hand in AddServices and
    /// registered as ready instances, so the container owns little of their construction.
    /// </summary>
    public RootDependencyResolver()
    {
      // A missing or unparsable synchronizerId setting does not stop startup. The id falls back to
      // Guid.Empty, and every service that receives the id gets that value instead.
      if (!Guid.TryParse(ConfigurationManager.AppSettings[SynchronizerIdKey], out Guid guid))
        guid = Guid.Empty;
      ServiceCollection serviceCollection = new ServiceCollection();
      RootDependencyResolver.AddServices((IServiceCollection) serviceCollection, guid);
      // The scoped set must be taken from the descriptors before the provider is built. Only the
      // descriptors record each lifetime. Registrations added by ControllerDiscoverer are included
      // as well.
      this.scopedTypes = ((IEnumerable<ServiceDescriptor>) serviceCollection).Where<ServiceDescriptor>((Func<ServiceDescriptor, bool>) (descriptor => descriptor.Lifetime == ServiceLifetime.Scoped)).Select<ServiceDescriptor, Type>((Func<ServiceDescriptor, Type>) (descriptor => descriptor.ServiceType)).ToHashSet<Type>();
      this.serviceProvider = ServiceCollectionContainerBuilderExtensions.BuildServiceProvider((IServiceCollection) serviceCollection);
    }

    /// <summary>
    /// Registration order matters here. Each instance is built from instances created earlier in
    /// this method, so a constructor argument must be created before the line that uses it.
    /// Services that depend on each other in a cycle are created first and their properties are set
    /// at the end.
    /// </summary>
    private static void AddServices(IServiceCollection serviceCollection, Guid synchronizerId)
    {
      // Controllers are registered first. Any of them with a Scoped lifetime enters the scoped set
      // and is resolved per request.
      ControllerDiscoverer.AddControllers(serviceCollection);
      // One clock instance is shared by the cache factory, the source factories, the comment
      // services and the context factory. PeriodicSynchronizer is the exception and gets its own
      // DefaultSystemClock further down.
      ISystemClock instance1 = (ISystemClock) new DefaultSystemClock();
      ServiceCollectionServiceExtensions.AddSingleton<ISystemClock>(serviceCollection, instance1);
      IConfigService instance2 = (IConfigService) new ConfigService();
      ServiceCollectionServiceExtensions.AddSingleton<IConfigService>(serviceCollection, instance2);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.LoggingEventsBuffer instance3 = new ZaldaLor.Synchronizer.Tfs4jira2.Services.LoggingEventsBuffer();
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Services.LoggingEventsBuffer>(serviceCollection, instance3);
      // LogService and MailNotificationService share the same LoggingEventsBuffer instance,
      // instance3.
      LogService instance4 = new LogService(instance2, (ZaldaLor.Synchronizer.Tfs4jira2.Services.LoggingEventsBuffer) instance3);
      ServiceCollectionServiceExtensions.AddSingleton<ILogService>(serviceCollection, (ILogService) instance4);
      // This cache factory is shared by the REST connection factory, the HTTP client factory, the
      // project type discoverer and the work item type fields source.
      IMemoryCacheFactory instance5 = (IMemoryCacheFactory) new MemoryCacheFactory(instance1);
      ServiceCollectionServiceExtensions.AddSingleton<IMemoryCacheFactory>(serviceCollection, instance5);
      IHashService instance6 = (IHashService) new Md5HashService();
      ServiceCollectionServiceExtensions.AddSingleton<IHashService>(serviceCollection, instance6);
      ITfsRestConnectionFactory instance7 = (ITfsRestConnectionFactory) new TfsRestConnectionFactory(instance5, instance6, instance2);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsRestConnectionFactory>(serviceCollection, instance7);
      ITfsSoapConnectionFactory instance8 = (ITfsSoapConnectionFactory) new TfsSoapConnectionFactory();
      ServiceCollectionServiceExtensions.AddSingleton<ITfsSoapConnectionFactory>(serviceCollection, instance8);
      TfsLinkTypesViewSourceFactory instance9 = new TfsLinkTypesViewSourceFactory((ITfsRestConnectionFactory) instance7);
      ServiceCollectionServiceExtensions.AddSingleton<TfsLinkTypesViewSourceFactory>(serviceCollection, (TfsLinkTypesViewSourceFactory) instance9);
      BasicAuthenticationFactory instance10 = new BasicAuthenticationFactory();
      ServiceCollectionServiceExtensions.AddSingleton<BasicAuthenticationFactory>(serviceCollection, (BasicAuthenticationFactory) instance10);
      NtlmAuthenticationFactory instance12 = new NtlmAuthenticationFactory();
      ServiceCollectionServiceExtensions.AddSingleton<NtlmAuthenticationFactory>(serviceCollection, instance12);
      HttpClientFactory instance14 = new HttpClientFactory(instance5, instance6, instance2);
      ServiceCollectionServiceExtensions.AddSingleton<IHttpClientFactory>(serviceCollection, (IHttpClientFactory) instance14);
      IVersionSaver instance15 = (IVersionSaver) new VersionSaver();
      ServiceCollectionServiceExtensions.AddSingleton<IVersionSaver>(serviceCollection, instance15);
      IJiraVersion instance16 = (IJiraVersion) new JiraVersion();
      ServiceCollectionServiceExtensions.AddSingleton<IJiraVersion>(serviceCollection, instance16);
      TfsVersion instance17 = new TfsVersion((IHttpClientFactory)instance14, (NtlmAuthenticationFactory)instance12);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsVersion>(serviceCollection, (ITfsVersion) instance17);
      VersionDiscover instance18 = new VersionDiscover((IVersionSaver) instance15, (IJiraVersion) instance16, (ITfsVersion) instance17);
      ServiceCollectionServiceExtensions.AddSingleton<IVersionDiscover>(serviceCollection, (IVersionDiscover) instance18);
      IFetchRawJiraDataFactory instance19 = (IFetchRawJiraDataFactory) new FetchRawJiraDataFactory();
      ServiceCollectionServiceExtensions.AddSingleton<IFetchRawJiraDataFactory>(serviceCollection, instance19);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.IJsonServiceWrapper instance20 = (ZaldaLor.Synchronizer.Tfs4jira2.Services.IJsonServiceWrapper) new JsonServiceWrapper();
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Services.IJsonServiceWrapper>(serviceCollection, instance20);
      // instance10, the basic authentication factory, is passed as the authentication factory to
      // most Jira-facing services below.
      CreateMetaSelectorFactory createMetaSelectorFactory = new CreateMetaSelectorFactory(instance10, (IVersionDiscover) instance18, instance16, instance19, instance20);
      ServiceCollectionServiceExtensions.AddSingleton<CreateMetaSelectorFactory>(serviceCollection, createMetaSelectorFactory);
      SelectorFactory instance21 = new SelectorFactory(instance10, createMetaSelectorFactory);
      ServiceCollectionServiceExtensions.AddSingleton<ISelectorFactory>(serviceCollection, (ISelectorFactory) instance21);
      IProjectsSelectorFactory instance22 = (IProjectsSelectorFactory) new ProjectsSelectorFactory(instance10);
      ServiceCollectionServiceExtensions.AddSingleton<IProjectsSelectorFactory>(serviceCollection, instance22);
      JiraProjectTypeKeyDiscoverer instance23 = new JiraProjectTypeKeyDiscoverer((IProjectsSelectorFactory)instance22, (IMemoryCacheFactory)instance5, (IHashService)instance6);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraProjectTypeKeyDiscoverer>(serviceCollection, (IJiraProjectTypeKeyDiscoverer) instance23);
      IJiraIssueTypeSelectorFactory instance24 = (IJiraIssueTypeSelectorFactory) new JiraIssueTypeSelectorFactory(instance10);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraIssueTypeSelectorFactory>(serviceCollection, instance24);
      JiraEpicChecker instance25 = new JiraEpicChecker((IJiraIssueTypeSelectorFactory) instance24);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraEpicChecker>(serviceCollection, (IJiraEpicChecker) instance25);
      JiraIssueFactory instance26 = new JiraIssueFactory((IJiraProjectTypeKeyDiscoverer)instance23, (IJiraEpicChecker)instance25);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraIssueFactory>(serviceCollection, (IJiraIssueFactory) instance26);
      JiraSourceFactory instance27 = new JiraSourceFactory((IJiraIssueFactory) instance26, instance21, instance1);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraSourceFactory>(serviceCollection, (IJiraSourceFactory) instance27);
      ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services.ItemsLinkingConfigurationService instance28 = new ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services.ItemsLinkingConfigurationService((IJiraSourceFactory) instance27, (TfsLinkTypesViewSourceFactory) instance9);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services.ItemsLinkingConfigurationService>(serviceCollection, (ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services.ItemsLinkingConfigurationService) instance28);
      ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.TfsSynchronizedIssueCaster instance29 = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.TfsSynchronizedIssueCaster();
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.TfsSynchronizedIssueCaster>(serviceCollection, instance29);
      TfsUsersViewSourceFactory instance30 = new TfsUsersViewSourceFactory((ITfsRestConnectionFactory) instance7);
      ServiceCollectionServiceExtensions.AddSingleton<TfsUsersViewSourceFactory>(serviceCollection, (TfsUsersViewSourceFactory) instance30);
      TfsRestIterationPathViewSource instance31 = new TfsRestIterationPathViewSource((ITfsRestConnectionFactory) instance7);
      ServiceCollectionServiceExtensions.AddSingleton<TfsRestIterationPathViewSource>(serviceCollection, (TfsRestIterationPathViewSource) instance31);
      AllowedValuesSourceFactory instance32 = new AllowedValuesSourceFactory((ITfsRestConnectionFactory)instance7, (TfsUsersViewSourceFactory)instance30, (TfsRestIterationPathViewSource)instance31);
      ServiceCollectionServiceExtensions.AddSingleton<AllowedValuesSourceFactory>(serviceCollection, (AllowedValuesSourceFactory) instance32);
      TfsFieldMetaSourceFactory instance33 = new TfsFieldMetaSourceFactory((ITfsRestConnectionFactory)instance7, (AllowedValuesSourceFactory)instance32);
      ServiceCollectionServiceExtensions.AddSingleton<TfsFieldMetaSourceFactory>(serviceCollection, (TfsFieldMetaSourceFactory) instance33);
      TfsFieldsSourceFactory instance34 = new TfsFieldsSourceFactory((ITfsRestConnectionFactory) instance7);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsFieldsSourceFactory>(serviceCollection, (ITfsFieldsSourceFactory) instance34);
      // A single LazyCache cache is shared by JiraSprintsService and JiraService.
      IAppCache appCache = new CachingService();
      ServiceCollectionServiceExtensions.AddSingleton<IAppCache>(serviceCollection, (IAppCache)appCache);
      JiraSprintsService instance36 = new JiraSprintsService(instance10, instance2, instance21, appCache);
      ServiceCollectionServiceExtensions.AddSingleton<JiraSprintsService>(serviceCollection, instance36);
      FilterQueryTestService instance37 = new FilterQueryTestService();
      ServiceCollectionServiceExtensions.AddSingleton<IFilterQueryTestService>(serviceCollection, (IFilterQueryTestService) instance37);
      SyncProfileService instance38 = new SyncProfileService(instance28, instance29, instance33, instance34, instance36, instance22, instance37, instance2);
      ServiceCollectionServiceExtensions.AddSingleton<ISyncProfileService>(serviceCollection, (ISyncProfileService) instance38);
      IssuePropertiesService instance39 = new IssuePropertiesService(instance10, instance1);
      ServiceCollectionServiceExtensions.AddSingleton<IIssuePropertiesService>(serviceCollection, (IIssuePropertiesService) instance39);
      // Each pairing service is built with a distinct property key, so comment, attachment and
      // remote link pairs are stored separately. The hand-built instances are passed to consumers
      // directly. The container gets its own transient registrations, so anything it resolves is a
      // different object.
      IssuePropElementPairingService<CommentPair, long, long> instance40 = new IssuePropElementPairingService<CommentPair, long, long>((IIssuePropertiesService) instance39, "com.evleno.tfs4jira.commentpairs");
      ServiceCollectionServiceExtensions.AddTransient<IssuePropElementPairingService<CommentPair, long, long>>(serviceCollection);
      IssuePropElementPairingService<AttachmentPair, long, long> instance41 = new IssuePropElementPairingService<AttachmentPair, long, long>((IIssuePropertiesService) instance39, "com.evleno.tfs4jira.attachmentpairs");
      ServiceCollectionServiceExtensions.AddTransient<IssuePropElementPairingService<AttachmentPair, long, long>>(serviceCollection);
      IssuePropElementPairingService<RemoteLinkPair, string, string> instance42 = new IssuePropElementPairingService<RemoteLinkPair, string, string>((IIssuePropertiesService) instance39, "com.evleno.tfs4jira.remotelinkpairs");
      ServiceCollectionServiceExtensions.AddTransient<IssuePropElementPairingService<RemoteLinkPair, string, string>>(serviceCollection);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.JiraUsersProvider instance43 = new ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.JiraUsersProvider(instance2, (IAuthenticationFactory) instance10);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.JiraUsersProvider>(serviceCollection, (ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.JiraUsersProvider) instance43);
      TfsProjectCollectionSourceFactory instance44 = new TfsProjectCollectionSourceFactory((ITfsRestConnectionFactory) instance7, instance8);
      ServiceCollectionServiceExtensions.AddSingleton<TfsProjectCollectionSourceFactory>(serviceCollection, (TfsProjectCollectionSourceFactory) instance44);
      TfsIdentityCaster instance45 = new TfsIdentityCaster((TfsProjectCollectionSourceFactory) instance44);
      ServiceCollectionServiceExtensions.AddSingleton<TfsIdentityCaster>(serviceCollection, (TfsIdentityCaster) instance45);
      ZaldaLor.Synchronizer.Services.Comments.JiraRichTextLengthControl instance46 = new ZaldaLor.Synchronizer.Services.Comments.JiraRichTextLengthControl((IConfigService) instance2);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Services.Comments.IJiraRichTextLengthControl>(serviceCollection, (ZaldaLor.Synchronizer.Services.Comments.IJiraRichTextLengthControl) instance46);
      JiraCasterFactory instance47 = new JiraCasterFactory((TfsIdentityCaster) instance45, (ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.JiraUsersProvider) instance43, (ZaldaLor.Synchronizer.Services.Comments.JiraRichTextLengthControl) instance46);
      ServiceCollectionServiceExtensions.AddSingleton<JiraCasterFactory>(serviceCollection, (JiraCasterFactory) instance47);
      DefaultJiraValueCaster instance48 = new DefaultJiraValueCaster((JiraCasterFactory) instance47);
      ServiceCollectionServiceExtensions.AddSingleton<DefaultJiraValueCaster>(serviceCollection, (DefaultJiraValueCaster) instance48);
      StepsToMarkupConverter instance49 = new StepsToMarkupConverter((IConfigService) instance2);
      ServiceCollectionServiceExtensions.AddSingleton<StepsToMarkupConverter>(serviceCollection, (StepsToMarkupConverter) instance49);
      TfsCasterFactory instance50 = new TfsCasterFactory((TfsIdentityCaster) instance45, (IConfigService) instance2, (StepsToMarkupConverter) instance49);
      ServiceCollectionServiceExtensions.AddSingleton<TfsCasterFactory>(serviceCollection, (TfsCasterFactory) instance50);
      DefaultTfsValueCaster instance51 = new DefaultTfsValueCaster((TfsCasterFactory) instance50);
      // DefaultTfsValueCaster (instance51) is not registered. It is reached only through the field
      // mappers that receive it here.
      ServiceCollectionServiceExtensions.AddSingleton<DefaultJiraValueCaster>(serviceCollection, (DefaultJiraValueCaster) instance48);
      ValueMappingResolver instance52 = new ValueMappingResolver();
      ServiceCollectionServiceExtensions.AddSingleton<ValueMappingResolver>(serviceCollection, instance52);
      FieldMapperToJira instance54 = new FieldMapperToJira((DefaultJiraValueCaster) instance48, (DefaultTfsValueCaster) instance51, (ValueMappingResolver) instance52);
      ServiceCollectionServiceExtensions.AddSingleton<FieldMapperToJira>(serviceCollection, (FieldMapperToJira) instance54);
      IMultiValueMappingResolver instance55 = (IMultiValueMappingResolver) new MultiValueMappingResolver();
      ServiceCollectionServiceExtensions.AddSingleton<IMultiValueMappingResolver>(serviceCollection, instance55);
      FieldMapperToTfs instance56 = new FieldMapperToTfs((DefaultJiraValueCaster) instance48, (DefaultTfsValueCaster) instance51, (ValueMappingResolver) instance52, instance55);
      ServiceCollectionServiceExtensions.AddSingleton<FieldMapperToTfs>(serviceCollection, (FieldMapperToTfs) instance56);
      TfsWorkItemTransitionerService instance57 = new TfsWorkItemTransitionerService((ITfsFieldValueProvider) instance56, (IJiraFieldValuesProvider) instance54, (IConfigService) instance2);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsWorkItemTransitionerService>(serviceCollection, (ITfsWorkItemTransitionerService) instance57);
      CryptoService instance58 = new CryptoService();
      ServiceCollectionServiceExtensions.AddSingleton<ICryptoService>(serviceCollection, (ICryptoService) instance58);
      // Both the analytics config synchronizer and ApplicationSettingsService get the path of the
      // AppDomain's configuration file, so both work on the web.config of the running application.
      string configurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
      AnalyticsDbAndWebConfigSynchronizer instance59 = new AnalyticsDbAndWebConfigSynchronizer(instance38, configurationFile);
      ServiceCollectionServiceExtensions.AddSingleton<IAnalyticsDbAndWebConfigSynchronizer>(serviceCollection, (IAnalyticsDbAndWebConfigSynchronizer) instance59);
      AnalyticsConfigurationService instance60 = new AnalyticsConfigurationService(instance59, new SingleItemCacheFactory(instance1), instance38);
      ServiceCollectionServiceExtensions.AddSingleton<IAnalyticsConfigurationService>(serviceCollection, (IAnalyticsConfigurationService) instance60);
      ApplicationSettingsRepository instance61 = new ApplicationSettingsRepository();
      ServiceCollectionServiceExtensions.AddSingleton<IApplicationSettingsRepository>(serviceCollection, (IApplicationSettingsRepository) instance61);
      ApplicationSettingsService instance62 = new ApplicationSettingsService(instance38, configurationFile, instance58, instance60, instance61);
      ServiceCollectionServiceExtensions.AddSingleton<IApplicationSettingsService>(serviceCollection, (IApplicationSettingsService) instance62);
      CryptoService.SynchronizerKeySource = () => instance62.SynchronizerCryptoKey;
      // The analytics module returns a pair made of the analytics facade and its background
      // worker. The worker is registered as one more IWorker beside the synchronization workers
      // further down.
      ValueTuple<IAnalytics, IWorker> instance63 = AnalyticsModule.GetAnalyticsInstances(RootDependencyResolver.CreateInstanceInfoProvider(synchronizerId), (IAnalyticsOnSource) instance62);
      IAnalytics iAnalytics = instance63.Item1;
      IWorker iworker = instance63.Item2;
      // IWorker is registered several times. GetServices(typeof(IWorker)) returns all of them,
      // while GetService returns only the last one registered.
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, iworker);
      ServiceCollectionServiceExtensions.AddSingleton<IAnalytics>(serviceCollection, iAnalytics);
      ISecretProvider instance64 = (ISecretProvider) new SecretProvider(instance62);
      ServiceCollectionServiceExtensions.AddSingleton<ISecretProvider>(serviceCollection, instance64);
      IDateTimeProvider instance65 = (IDateTimeProvider) new UtcDateTimeProvider();
      ServiceCollectionServiceExtensions.AddSingleton<IDateTimeProvider>(serviceCollection, instance65);
      IApiAuthService instance66 = (IApiAuthService) new ApiAuthService((IConfigService)instance2, instance64, instance65);
      ServiceCollectionServiceExtensions.AddSingleton<IApiAuthService>(serviceCollection, instance66);
      AuthenticationFilter instance67 = new AuthenticationFilter(instance66);
      ServiceCollectionServiceExtensions.AddSingleton<AuthenticationFilter>(serviceCollection, instance67);
      GoogleAnalyticsClient instance68 = new GoogleAnalyticsClient(instance62, instance14);
      ServiceCollectionServiceExtensions.AddSingleton<IGoogleAnalyticsClient>(serviceCollection, (IGoogleAnalyticsClient) instance68);
      RealtimeSynchronizationAnalyticsService instance69 = new RealtimeSynchronizationAnalyticsService((IGoogleAnalyticsClient) instance68, (IVersionDiscover) instance18);
      ServiceCollectionServiceExtensions.AddSingleton<IRealtimeSynchronizationAnalyticsService>(serviceCollection, (IRealtimeSynchronizationAnalyticsService) instance69);
      IEmbeddedUrlDiscoverer instance70 = (IEmbeddedUrlDiscoverer) new EmbeddedUrlDiscoverer();
      ServiceCollectionServiceExtensions.AddSingleton<IEmbeddedUrlDiscoverer>(serviceCollection, instance70);
      AttachmentDownloader instance71 = new AttachmentDownloader(instance10, instance12);
      ServiceCollectionServiceExtensions.AddSingleton<IAttachmentDownloader>(serviceCollection, (IAttachmentDownloader) instance71);
      ITfsAttachmentUploader instance72 = (ITfsAttachmentUploader) new TfsAttachmentUploader();
      ServiceCollectionServiceExtensions.AddSingleton<ITfsAttachmentUploader>(serviceCollection, instance72);
      IJiraAttachmentUploader instance73 = (IJiraAttachmentUploader) new JiraAttachmentUploader();
      ServiceCollectionServiceExtensions.AddSingleton<IJiraAttachmentUploader>(serviceCollection, instance73);
      IAttachmentRetriever instance74 = (IAttachmentRetriever) new AttachmentRetriever();
      ServiceCollectionServiceExtensions.AddSingleton<IAttachmentRetriever>(serviceCollection, instance74);
      JiraToAzureUrlReplacer instance75 = new JiraToAzureUrlReplacer();
      JiraExistingEmbeddedImageHandler instance77 = new JiraExistingEmbeddedImageHandler((JiraToAzureUrlReplacer) instance75);
      ServiceCollectionServiceExtensions.AddSingleton<JiraExistingEmbeddedImageHandler>(serviceCollection, (JiraExistingEmbeddedImageHandler) instance77);
      TfsExistingEmbeddedImageHandler instance78 = new TfsExistingEmbeddedImageHandler();
      ServiceCollectionServiceExtensions.AddSingleton<TfsExistingEmbeddedImageHandler>(serviceCollection, instance78);
      JiraNewEmbeddedImageHandler instance79 = new JiraNewEmbeddedImageHandler((IAttachmentDownloader) instance71, (ITfsAttachmentUploader) instance72, instance41, (JiraToAzureUrlReplacer) instance75);
      ServiceCollectionServiceExtensions.AddSingleton<JiraNewEmbeddedImageHandler>(serviceCollection, instance79);
      TfsNewEmbeddedImageHandler instance80 = new TfsNewEmbeddedImageHandler((IAttachmentDownloader) instance71, (ITfsAttachmentUploader) instance72, (IJiraAttachmentUploader) instance73, instance41);
      ServiceCollectionServiceExtensions.AddSingleton<TfsNewEmbeddedImageHandler>(serviceCollection, instance80);
      TfsBase64ImageHandler instance81 = new TfsBase64ImageHandler((IJiraAttachmentUploader) instance73, instance41);
      ServiceCollectionServiceExtensions.AddSingleton<TfsBase64ImageHandler>(serviceCollection, (TfsBase64ImageHandler) instance81);
      // The handler order is kept as written. TfsBase64ImageHandler is not in this list; it is
      // passed to the casters and TfsService directly.
      EmbeddedImageHandlerProvider embeddedImageHandlerProvider = new EmbeddedImageHandlerProvider(new List<IEmbeddedImageHandler>
      {
        (IEmbeddedImageHandler) instance77,
        (IEmbeddedImageHandler) instance78,
        (IEmbeddedImageHandler) instance79,
        (IEmbeddedImageHandler) instance80
      });
      ServiceCollectionServiceExtensions.AddSingleton<IEmbeddedImageHandlerProvider>(serviceCollection, (IEmbeddedImageHandlerProvider) embeddedImageHandlerProvider);
      JiraToTfsEmbeddedImageSyncFacade instance82 = new JiraToTfsEmbeddedImageSyncFacade((IEmbeddedUrlDiscoverer) instance70, (IEmbeddedImageHandlerProvider) embeddedImageHandlerProvider, (IAttachmentRetriever) instance74);
      ServiceCollectionServiceExtensions.AddSingleton<JiraToTfsEmbeddedImageSyncFacade>(serviceCollection, (JiraToTfsEmbeddedImageSyncFacade) instance82);
      TfsToJiraEmbeddedImageSyncFacade instance83 = new TfsToJiraEmbeddedImageSyncFacade((IEmbeddedUrlDiscoverer) instance70, (IEmbeddedImageHandlerProvider) embeddedImageHandlerProvider, (IAttachmentRetriever) instance74);
      ServiceCollectionServiceExtensions.AddSingleton<TfsToJiraEmbeddedImageSyncFacade>(serviceCollection, (TfsToJiraEmbeddedImageSyncFacade) instance83);
      EmbeddedImageSyncFacadeProvider syncFacadeProvider = new EmbeddedImageSyncFacadeProvider(new List<IEmbeddedImageSyncFacade>
      {
        (IEmbeddedImageSyncFacade) instance82,
        (IEmbeddedImageSyncFacade) instance83
      });
      ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.FieldsFilter.JiraFieldsFilter instance84 = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.FieldsFilter.JiraFieldsFilter();
      // Registered after the filter is created; the order between these two lines does not matter.
      ServiceCollectionServiceExtensions.AddSingleton<IEmbeddedImageSyncFacadeProvider>(serviceCollection, (IEmbeddedImageSyncFacadeProvider) syncFacadeProvider);
      AllInOneValueCaster instance85 = new AllInOneValueCaster(instance56, instance54, instance26, syncFacadeProvider, instance84, instance81);
      ServiceCollectionServiceExtensions.AddSingleton<AllInOneValueCaster>(serviceCollection, (AllInOneValueCaster) instance85);
      IJiraFieldQueryFactory instance86 = (IJiraFieldQueryFactory) new JiraFieldQueryFactory();
      ServiceCollectionServiceExtensions.AddSingleton<IJiraFieldQueryFactory>(serviceCollection, instance86);
      IJqlBuilder instance87 = (IJqlBuilder) new JqlBuilder((IJiraFieldQueryFactory) instance86);
      ServiceCollectionServiceExtensions.AddSingleton<IJqlBuilder>(serviceCollection, instance87);
      IInitialSyncLogService instance88 = (IInitialSyncLogService) new InitialSyncLogService();
      ServiceCollectionServiceExtensions.AddSingleton<IInitialSyncLogService>(serviceCollection, instance88);

      var tfsService = new TfsService(
          instance69,
          instance29,
          instance34,
          instance85,
          instance56,
          instance54,
          instance88,
          instance26,
          syncFacadeProvider,
          instance84,
          instance81,
          instance8);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsService>(serviceCollection, (ITfsService) tfsService);
      TfsRestWorkItemTypeFIeldsSource instance90 = new TfsRestWorkItemTypeFIeldsSource(instance5, instance7, instance2);
      ServiceCollectionServiceExtensions.AddSingleton<TfsRestWorkItemTypeFIeldsSource>(serviceCollection, (TfsRestWorkItemTypeFIeldsSource) instance90);
      FetchableFactory instance91 = new FetchableFactory((ITfsRestConnectionFactory) instance7, (TfsRestWorkItemTypeFIeldsSource) instance90);
      ServiceCollectionServiceExtensions.AddSingleton<FetchableFactory>(serviceCollection, instance91);
      TfsUsersProviderFactory instance92 = new TfsUsersProviderFactory((TfsUsersViewSourceFactory) instance30, instance2, instance8);
      ServiceCollectionServiceExtensions.AddSingleton<TfsUsersProviderFactory>(serviceCollection, (TfsUsersProviderFactory)instance92);
      var tfsConnectorFactory = new TfsConnectorFactory(instance91, instance7, instance8);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsConnectorFactory>(serviceCollection, (ITfsConnectorFactory)tfsConnectorFactory);
      // The context factory gets the shared clock, the TFS connector factory and the config
      // service.
      ISynchronizationContextFactory instance94 = (ISynchronizationContextFactory) new SynchronizationContextFactory(instance1, tfsConnectorFactory, instance2);
      ServiceCollectionServiceExtensions.AddSingleton<ISynchronizationContextFactory>(serviceCollection, instance94);
      JiraIssueTransitionerService instance95 = new JiraIssueTransitionerService(instance54, (IAuthenticationFactory) instance10, instance21);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraIssueTransitionerService>(serviceCollection, (IJiraIssueTransitionerService) instance95);
      IJqlClauseConfigurationProvider instance96 = (IJqlClauseConfigurationProvider) new JqlClauseConfigurationProvider();
      ServiceCollectionServiceExtensions.AddSingleton<IJqlClauseConfigurationProvider>(serviceCollection, instance96);
      IRestClient instance97 = (IRestClient) new DefaultRestClient();
      ServiceCollectionServiceExtensions.AddSingleton<IRestClient>(serviceCollection, instance97);
      IJiraFieldClauseNameProvider instance98 = (IJiraFieldClauseNameProvider) new JiraFieldClauseNameProvider((IRestClient) instance97, (IJqlClauseConfigurationProvider) instance96);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraFieldClauseNameProvider>(serviceCollection, instance98);
      JiraService instance99 = new JiraService(instance87, instance2, instance85, instance54, instance36, instance95, instance88, instance69, instance10, instance21, instance98, instance22, instance1, appCache);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Services.IJiraService>(serviceCollection, (ZaldaLor.Synchronizer.Services.IJiraService) instance99);
      LicenseService instance100 = new LicenseService(instance99);
      ServiceCollectionServiceExtensions.AddSingleton<ILicenseService>(serviceCollection, (ILicenseService) instance100);
      JqlFilterTranslation instance101 = new JqlFilterTranslation((IJqlBuilder) instance87, instance99);
      ServiceCollectionServiceExtensions.AddSingleton<IJqlFilterTranslation>(serviceCollection, (IJqlFilterTranslation) instance101);
      AssociatedCheckins instance102 = new AssociatedCheckins((ISyncProfileService) instance38, (TfsProjectCollectionSourceFactory) instance44);
      ServiceCollectionServiceExtensions.AddSingleton<AssociatedCheckins>(serviceCollection, (AssociatedCheckins) instance102);
      TfsGitClient instance103 = new TfsGitClient((IRestClient) instance97, instance10, instance12);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsGitClient>(serviceCollection, (ITfsGitClient) instance103);
      TfsGitScanningService instance104 = new TfsGitScanningService((ITfsGitClient) instance103);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsGitScanningService>(serviceCollection, (ITfsGitScanningService) instance104);
      GitRepoPushScanner instance105 = new GitRepoPushScanner((IConfigService) instance2, (TfsGitScanningService) instance104);
      CheckinsScanningService instance106 = new CheckinsScanningService((ITfsService) tfsService, instance99, (ISyncProfileService) instance38, (TfsProjectCollectionSourceFactory) instance44, tfsConnectorFactory, (AssociatedCheckins) instance102, (ICryptoService) instance58, (ITfsGitScanningService) instance104, (ITfsGitClient) instance103, (IConfigService) instance2, iAnalytics, (IGitRepoPushScanner) instance105);
      ServiceCollectionServiceExtensions.AddSingleton<ICheckinsScanningService>(serviceCollection, (ICheckinsScanningService) instance106);
      IProfileConfigurationAnalyticsService instance107 = (IProfileConfigurationAnalyticsService) new ProfileConfigurationAnalyticsService((IGoogleAnalyticsClient) instance68);
      ServiceCollectionServiceExtensions.AddSingleton<IProfileConfigurationAnalyticsService>(serviceCollection, instance107);
      RemoteLinksAnalyticsService instance108 = new RemoteLinksAnalyticsService((IGoogleAnalyticsClient) instance68);
      ServiceCollectionServiceExtensions.AddSingleton<RemoteLinksAnalyticsService>(serviceCollection, (RemoteLinksAnalyticsService) instance108);
      IAttachmentSynchronizationService instance110 = (IAttachmentSynchronizationService) new AttachmentSynchronizationService((IAuthenticationFactory)instance10, instance12, instance41);
      ServiceCollectionServiceExtensions.AddSingleton<IAttachmentSynchronizationService>(serviceCollection, instance110);
      ISynchronizationFactory instance111 = (ISynchronizationFactory) new SynchronizationFactory(instance110);
      ServiceCollectionServiceExtensions.AddSingleton<ISynchronizationFactory>(serviceCollection, instance111);
      SubtaskSynchronizationService instance112 = new SubtaskSynchronizationService(instance99);
      ServiceCollectionServiceExtensions.AddSingleton<ISubtaskSynchronizationService>(serviceCollection, (ISubtaskSynchronizationService) instance112);
      RichTextCasterFactory instance113 = new RichTextCasterFactory((IConfigService) instance2, instance49);
      ServiceCollectionServiceExtensions.AddSingleton<RichTextCasterFactory>(serviceCollection, instance113);
      ZaldaLor.Synchronizer.Services.Jira.Comments.JiraStandardCommentService instance114 = new ZaldaLor.Synchronizer.Services.Jira.Comments.JiraStandardCommentService((IAuthenticationFactory) instance10, instance1);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Services.Jira.Comments.JiraStandardCommentService>(serviceCollection, (ZaldaLor.Synchronizer.Services.Jira.Comments.JiraStandardCommentService) instance114);
      JiraInternalServiceDeskCommentService instance115 = new JiraInternalServiceDeskCommentService((IAuthenticationFactory) instance10, instance1);
      ServiceCollectionServiceExtensions.AddSingleton<JiraInternalServiceDeskCommentService>(serviceCollection, (JiraInternalServiceDeskCommentService) instance115);
      JiraCommentServiceProvider instance116 = new JiraCommentServiceProvider(instance114, instance115, instance23);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraCommentServiceProvider>(serviceCollection, (IJiraCommentServiceProvider) instance116);
      TfsCommentToMarkupConverter instance117 = new TfsCommentToMarkupConverter(instance113, syncFacadeProvider);
      AzureToJiraCommentUploader instance118 = new AzureToJiraCommentUploader((IJiraCommentServiceProvider) instance116, (ITfsCommentToMarkupConverter) instance117, instance46);
      JiraCommentSource instance119 = new JiraCommentSource((IHttpClientFactory) instance14);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraCommentSource>(serviceCollection, (IJiraCommentSource) instance119);
      CommentSynchronizationService instance120 = new CommentSynchronizationService(instance113, instance40, syncFacadeProvider, instance118, instance119);
      ServiceCollectionServiceExtensions.AddSingleton<ICommentSynchronizationService>(serviceCollection, (ICommentSynchronizationService) instance120);
      ITfsLinksFilter instance121 = (ITfsLinksFilter) new TfsLinksFilter();
      ServiceCollectionServiceExtensions.AddSingleton<ITfsLinksFilter>(serviceCollection, instance121);
      SynchronizationService instance122 = new SynchronizationService(instance54, instance111, (ICommentSynchronizationService) instance120, (ISubtaskSynchronizationService) instance112, (IJiraSourceFactory) instance27, instance121, (IInitialSyncLogService) instance88, instance10, instance42);
      ServiceCollectionServiceExtensions.AddSingleton<ISynchronizationService>(serviceCollection, (ISynchronizationService) instance122);
      IFilterService instance123 = (IFilterService) new FilterService((IInitialSyncLogService) instance88);
      ServiceCollectionServiceExtensions.AddSingleton<IFilterService>(serviceCollection, instance123);
      IInitialSynchronizationAnalyticsService instance124 = (IInitialSynchronizationAnalyticsService) new InitialSynchronizationAnalyticsService((IGoogleAnalyticsClient) instance68);
      ServiceCollectionServiceExtensions.AddSingleton<IInitialSynchronizationAnalyticsService>(serviceCollection, instance124);
      InitialSynchronizationPairSynchronizer instance125 = new InitialSynchronizationPairSynchronizer(instance99, tfsService, (ISyncProfileService) instance38, instance123, (ICommentSynchronizationService) instance120, (ISynchronizationFactory) instance111, (IJiraSourceFactory) instance27, instance121, (IAuthenticationFactory) instance10, instance42);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.KnownHierarchyLinksService knownHierarchyLinksService = new ZaldaLor.Synchronizer.Tfs4jira2.Services.KnownHierarchyLinksService();
      InitialSyncItemsSorter instance127 = new InitialSyncItemsSorter((IConfigService) instance2);
      StatefulInitialJiraIssueSubsetFinder instance128 = new StatefulInitialJiraIssueSubsetFinder(instance99, instance127);
      SynchronizationWithoutFiltersGuard synchronizationWithoutFiltersGuard = new SynchronizationWithoutFiltersGuard((IConfigService) instance2);
      // Both initial-sync directions share the filters-without-sync guard, the hierarchy links
      // service and the item sorter.
      InitialSynchronizationJiraToTfsService instance129 = new InitialSynchronizationJiraToTfsService(instance99, tfsService, instance122, (IInitialSyncLogService) instance88, instance123, (FieldMapperToTfs) instance56, instance125, instance124, iAnalytics, instance40, instance41, instance42, instance128, synchronizationWithoutFiltersGuard, knownHierarchyLinksService);
      StatefulInitialTfsItemSubsetFinder instance130 = new StatefulInitialTfsItemSubsetFinder(instance127, (TfsFieldMetaSourceFactory) instance33, (IConfigService) instance2);
      InitialSynchronizationTfsToJiraService instance131 = new InitialSynchronizationTfsToJiraService(instance99, tfsService, instance122, (IInitialSyncLogService) instance88, instance123, (FieldMapperToJira) instance54, instance29, instance125, instance124, iAnalytics, instance41, instance42, instance130, synchronizationWithoutFiltersGuard, knownHierarchyLinksService);
      InitialSynchronizationService instance132 = new InitialSynchronizationService(instance38, instance100, instance124, (IConfigService) instance2, instance129, instance131);
      ServiceCollectionServiceExtensions.AddSingleton<IInitialSynchronizationService>(serviceCollection, (IInitialSynchronizationService) instance132);
      // These are registered by type only. The container builds them on first request, with their
      // constructor arguments taken from the registrations above.
      ServiceCollectionServiceExtensions.AddSingleton<MailNotificationsAnalyticsService>(serviceCollection);
      ServiceCollectionServiceExtensions.AddSingleton<SmtpConfigurationRepository>(serviceCollection);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.HtmlToStepsConverter>(serviceCollection);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Repositories.UserMappingRepository>(serviceCollection);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Repositories.UserMappingsConfigurationRepository>(serviceCollection);
      UserEmailMappingStrategy instance133 = new UserEmailMappingStrategy();
      ServiceCollectionServiceExtensions.AddSingleton<UserEmailMappingStrategy>(serviceCollection, instance133);
      ICustomFieldForSyncProfileRetriever instance134 = (ICustomFieldForSyncProfileRetriever) new CustomFieldForSyncProfileRetriever();
      ServiceCollectionServiceExtensions.AddSingleton<ICustomFieldForSyncProfileRetriever>(serviceCollection, instance134);
      IJiraFieldsSource instance135 = (IJiraFieldsSource) new JiraFieldsSource(instance99, instance134);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraFieldsSource>(serviceCollection, instance135);
      SingleSynchronizationCycleFactory instance136 = new SingleSynchronizationCycleFactory(instance122, tfsService, instance99, instance123, instance38, instance120, instance111, instance112, instance56, instance54, instance27, instance121, iAnalytics, instance10, instance42, synchronizationWithoutFiltersGuard);
      InitialSynchronizer instance137 = new InitialSynchronizer(instance132);
      // PeriodicSynchronizer gets a separate DefaultSystemClock, not the shared instance1.
      PeriodicSynchronizer instance138 = new PeriodicSynchronizer((ISystemClock) new DefaultSystemClock(), instance69, instance136, (ISynchronizationService) instance122);
      LoggingEventRepository instance139 = new LoggingEventRepository();
      ServiceCollectionServiceExtensions.AddSingleton<LoggingEventRepository>(serviceCollection, (LoggingEventRepository) instance139);
      IDelay instance140 = (IDelay) new Delayer();
      ServiceCollectionServiceExtensions.AddSingleton<IDelay>(serviceCollection, instance140);
      SynchronizationWorker instance141 = new SynchronizationWorker(instance38, instance137, instance138, instance100, instance94, instance99, instance140);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) instance141);
      RepositoryScanningWorker instance142 = new RepositoryScanningWorker(instance106, instance140);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) instance142);
      CheckinsScanningWorker instance143 = new CheckinsScanningWorker(instance106, (IConfigService) instance2, instance140);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) instance143);
      // The mail notification instance built here is used only by its worker. The container
      // registers MailNotificationService by type and builds a different instance if it is
      // resolved.
      MailNotificationService instance144 = new MailNotificationService(instance3, instance139, new SmtpConfigurationRepository(), (IConfigService) instance2);
      ServiceCollectionServiceExtensions.AddSingleton<MailNotificationService>(serviceCollection);
      MailNotificationWorker instance145 = new MailNotificationWorker(instance144, instance140);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) instance145);
      JiraHealth instance146 = new JiraHealth((IAuthenticationFactory) instance10);
      ServiceCollectionServiceExtensions.AddSingleton<JiraHealth>(serviceCollection, (JiraHealth) instance146);
      TfsProjectsSourceFactory instance147 = new TfsProjectsSourceFactory((ITfsRestConnectionFactory) instance7, instance8);
      ServiceCollectionServiceExtensions.AddSingleton<TfsProjectsSourceFactory>(serviceCollection, (TfsProjectsSourceFactory) instance147);
      TfsHealth instance148 = new TfsHealth((TfsProjectsSourceFactory) instance147, (TfsProjectCollectionSourceFactory) instance44, instance8);
      ServiceCollectionServiceExtensions.AddSingleton<TfsHealth>(serviceCollection, (TfsHealth) instance148);
      ProfileHealth instance149 = new ProfileHealth(instance146, instance148);
      ServiceCollectionServiceExtensions.AddSingleton<ProfileHealth>(serviceCollection, (ProfileHealth) instance149);
      MigrationTokenProvider migrationTokenProvider = new MigrationTokenProvider();
      SynchronizationDirectionWithDoNotSyncMapper directionWithDoNotSyncMapper = new SynchronizationDirectionWithDoNotSyncMapper();
      SynchronizationDirectionMapper directionMapper = new SynchronizationDirectionMapper();
      // This repository is shared by UsersService, ProfilesService and SendAllProfilesService. It
      // is separate from the UserMappingRepository singleton the container would build.
      UserMappingRepository repository = new UserMappingRepository();
      SyncProfileFactory instance150 = new SyncProfileFactory();
      ItemTypesService instance151 = new ItemTypesService((ISyncProfileService) instance38, directionMapper);
      LinksService instance152 = new LinksService((ISyncProfileService) instance38, instance28);
      StatusesService instance153 = new StatusesService((ISyncProfileService) instance38, directionMapper);
      SubtasksService instance154 = new SubtasksService((ISyncProfileService) instance38, directionWithDoNotSyncMapper);
      FieldsService instance155 = new FieldsService((ISyncProfileService) instance38, directionWithDoNotSyncMapper);
      UserMappingsConfigurationRepository configurationRepository = new UserMappingsConfigurationRepository();
      UsersService instance156 = new UsersService((ISyncProfileService) instance38, instance43, repository, configurationRepository);
      FiltersMapper instance157 = new FiltersMapper();
      FiltersService instance158 = new FiltersService((ISyncProfileService) instance38, instance157, instance37, tfsConnectorFactory, instance2);
      HierarchyService instance159 = new HierarchyService();
      ValueMappingMapper instance160 = new ValueMappingMapper();
      StatusValueMappingMapper instance161 = new StatusValueMappingMapper();
      MappingConfigurationMapper<ItemTypeAction, ValueMappingDto> instance162 = new MappingConfigurationMapper<ItemTypeAction, ValueMappingDto>(instance160);
      MappingConfigurationMapper<ValuesAction, ValueMappingDto> instance163 = new MappingConfigurationMapper<ValuesAction, ValueMappingDto>(instance160);
      MappingConfigurationMapper<StatusAction, StatusValueMappingDto> instance164 = new MappingConfigurationMapper<StatusAction, StatusValueMappingDto>(instance161);
      MappingConfigurationMapper<SubtasksAction, ValueMappingDto> instance165 = new MappingConfigurationMapper<SubtasksAction, ValueMappingDto>(instance160);
      ProfileConfigurationMapper instance166 = new ProfileConfigurationMapper((IJiraConfigurationMapper)new JiraConfigurationMapper(), (ITfsConfigurationMapper)new TfsConfigurationMapper(), (IHierarchyMapper)new HierarchyMapper(), (IItemTypesMappingMapper)new ItemTypesMappingMapper(directionMapper, instance162), (IFieldsMappingMapper)new FieldsMappingMapper(directionWithDoNotSyncMapper, instance163), (IStatusMappingMapper)new StatusMappingMapper(directionMapper, instance164), (IFiltersMapper)new FiltersMapper(), (ISubtaskMappingMapper)new SubtaskMappingMapper(directionWithDoNotSyncMapper, instance165), (ILinksMappingMapper)new LinksMappingMapper(), (IJqlFilterTranslation)instance101);
      ServiceCollectionServiceExtensions.AddSingleton<ProfileConfigurationMapper>(serviceCollection, instance166);
      SynchronizationDirectionWithDoNotSyncMapper doNotSyncMapper = new SynchronizationDirectionWithDoNotSyncMapper();
      UsersMappingMapper usersMappingMapper = new UsersMappingMapper();
      ActiveDirectoryProfileConfigurationService activeDirectoryProfileConfigurationService = new ActiveDirectoryProfileConfigurationService((TfsIdentityCaster)instance45);
      ServiceCollectionServiceExtensions.AddSingleton<IActiveDirectoryProfileConfigurationService>(serviceCollection, (IActiveDirectoryProfileConfigurationService) activeDirectoryProfileConfigurationService);
      ProfilesService instance168 = new ProfilesService((ISyncProfileService) instance38, repository, instance150, instance151, instance152, instance153, instance154, instance155, instance156, instance158, instance159, instance166, usersMappingMapper, doNotSyncMapper, activeDirectoryProfileConfigurationService);
      ServiceCollectionServiceExtensions.AddSingleton<ProfilesService>(serviceCollection, instance168);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands.OnDemandCommandSource instance170 = new ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands.OnDemandCommandSource(synchronizerId, (ZaldaLor.Synchronizer.Tfs4jira2.Services.IJsonServiceWrapper)instance20);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.OnDemandErrorService onDemandErrorService = new ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.OnDemandErrorService(synchronizerId);
      IConfigurationExportService configurationExportService = (IConfigurationExportService) new ConfigurationExportService(instance38);
      ServiceCollectionServiceExtensions.AddSingleton<IConfigurationExportService>(serviceCollection, configurationExportService);
      RepositoryProjectRepo instance172 = new RepositoryProjectRepo();
      ServiceCollectionServiceExtensions.AddSingleton<IRepositoryProjectRepo>(serviceCollection, (IRepositoryProjectRepo) instance172);
      RepositoryProjectService instance173 = new RepositoryProjectService((CheckinsScanningService) instance106, (ITfsGitClient) instance103, (IRepositoryProjectRepo) instance172);
      ServiceCollectionServiceExtensions.AddSingleton<RepositoryProjectService>(serviceCollection, instance173);
      RepositoryProjectsUpdateWorker instance174 = new RepositoryProjectsUpdateWorker(instance173, instance140, (IConfigService) instance2);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) instance174);
      MigrationService instance175 = new MigrationService(instance62, instance20, migrationTokenProvider, instance58, instance10);
      ServiceCollectionServiceExtensions.AddSingleton<IMigrationService>(serviceCollection, (IMigrationService) instance175);
      JsonRetryableServiceWrapper instance176 = new JsonRetryableServiceWrapper((ZaldaLor.Synchronizer.Tfs4jira2.Services.IJsonServiceWrapper)instance20);
      ProfileMigrationAcknowledgeService instance177 = new ProfileMigrationAcknowledgeService(synchronizerId, instance176);
      OnDemandGetProfilesService instance178 = new OnDemandGetProfilesService(instance62, instance175, instance38, instance168, instance20, instance177);
      SendAllProfilesService instance179 = new SendAllProfilesService(instance38, repository, instance166, synchronizerId, instance20, usersMappingMapper);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands.OnDemandEchoService instance180 = new ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands.OnDemandEchoService(synchronizerId);
      // The probing service combines the command source, echo, error, send-all-profiles,
      // get-profiles and migration services with the shared migration token provider.
      OnDemandProbingService instance181 = new OnDemandProbingService(instance170, instance180, onDemandErrorService, instance179, instance178, instance175, migrationTokenProvider);
      OnDemandProbingWorker instance182 = new OnDemandProbingWorker(instance181, instance140);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) instance182);
      // These assignments close the dependency cycles: JiraService, TfsService,
      // SynchronizationService and the profile service all refer to one another. They run only
      // after every instance exists, so nothing may use these properties during construction.
      instance99.TfsService = tfsService;
      instance99.ProfileService = instance38;
      instance99.SynchronizationService = instance122;
      instance99.SubtasksSynchronizer = instance112;
      tfsService.TfsWorkItemTransitionerService = instance57;
      tfsService.JiraService = instance99;
      tfsService.SynchronizationService = instance122;
      tfsService.SubtasksSynchronizer = instance112;
      instance57.TfsService = tfsService;
      instance122.JiraService = instance99;
      instance122.TfsService = tfsService;
      instance122.ProfileService = instance38;
      instance38.SynchronizationService = instance122;
      instance38.JiraService = instance99;
      instance38.ProfileConfigurationAnalyticsService = instance107;
      instance37.JiraService = instance99;
      // The static log appender is pointed at the shared LogService. It logs through this service
      // only after this line has run.
      LogServiceAppender.LogService = instance4;
    }

    private static IInstanceInfoProvider CreateInstanceInfoProvider(Guid synchronizerId)
    {
      // The delegate creates a new InstanceInfo each time it is called, using the captured id and
      // BuildInfo.Version.
      return (IInstanceInfoProvider) new InstanceInfoProvider((Func<InstanceInfo>) (() => new InstanceInfo(synchronizerId, BuildInfo.Version)));
    }

    /// <summary>
    /// Keeps one scope per HTTP request in HttpContext.Items, so every scoped resolve within a
    /// request shares instances. This needs a current HttpContext; with none, HttpContext.Current
    /// is null and the Items access throws.
    /// </summary>
    private IDependencyScope GetOrCreateDependencyScope()
    {
      IDependencyScope dependencyScope = HttpContext.Current.Items["ScopedDependencyResolver"] as IDependencyScope;
      if (dependencyScope == null)
        HttpContext.Current.Items["ScopedDependencyResolver"] = (object) (dependencyScope = (IDependencyScope) this.BeginScope());
      return dependencyScope;
    }

    /// <summary>
    /// Scoped types go through the per-request scope. Everything else comes from the root provider,
    /// which returns null for unregistered types.
    /// </summary>
    public object GetService(Type serviceType)
    {
      if (this.scopedTypes.Contains(serviceType))
        return this.GetOrCreateDependencyScope().GetService(serviceType);
      return this.serviceProvider.GetService(serviceType);
    }

    /// <summary>
    /// Scoped types are enumerated from the request scope. An unregistered type gives an empty
    /// sequence.
    /// </summary>
    public IEnumerable<object> GetServices(Type serviceType)
    {
      if (this.scopedTypes.Contains(serviceType))
        return this.GetOrCreateDependencyScope().GetServices(serviceType);
      return (IEnumerable<object>) Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetServices(this.serviceProvider, serviceType);
    }

    /// <summary>
    /// Each call creates a new child scope over the root provider. Web API also calls this method
    /// per request, separately from the HttpContext-stored scope.
    /// </summary>
    public IDependencyScope BeginScope()
    {
      return (IDependencyScope) new ScopedDependencyResolver(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.CreateScope(this.serviceProvider));
    }

    public void Dispose()
    {
    }
  }
}
