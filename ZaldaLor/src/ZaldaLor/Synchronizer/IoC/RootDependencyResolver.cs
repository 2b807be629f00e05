/*
 * Builds the application's single Microsoft.Extensions.DependencyInjection container and exposes
 * it to both ASP.NET MVC and Web API through their dependency-resolver interfaces. The constructor
 * reads the synchronizer id from app settings, then lets AddServices construct most services by
 * hand in dependency order and register the ready instances. It then records which service types
 * were registered as scoped and builds the root provider. At resolution time, GetService and
 * GetServices send scoped types to one scope per HTTP request, cached in
 * HttpContext.Current.Items, and send everything else to the root provider. AddServices ends by
 * wiring mutual references between the core services through properties and by setting static
 * hooks on CryptoService and LogServiceAppender, so constructing this resolver also changes
 * process-wide state.
 */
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
  /// Implements the MVC and Web API resolver interfaces at once, so both stacks resolve from the
  /// same container. Instances made in AddServices are shared across requests; only types
  /// registered as scoped get a per-request lifetime, through GetOrCreateDependencyScope.
  /// </summary>
  internal class RootDependencyResolver : System.Web.Mvc.IDependencyResolver, System.Web.Http.Dependencies.IDependencyResolver, IDependencyScope, IDisposable
  {
    /// <summary>
    /// App-settings key whose value becomes the synchronizer id. That id goes into AddServices and
    /// from there to the analytics instance info and to the on-demand command services.
    /// </summary>
    private const string SynchronizerIdKey = "synchronizerId";
    /// <summary>
    /// Root provider built once in the constructor; every non-scoped lookup and every new scope
    /// comes from it.
    /// </summary>
    private readonly IServiceProvider serviceProvider;
    /// <summary>
    /// Service types whose registration lifetime is Scoped. GetService and GetServices check
    /// membership here to choose between the per-request scope and the root provider. The set is
    /// computed once, before the provider is built, and is not changed afterwards.
    /// </summary>
    private readonly HashSet<Type> scopedTypes;

    /// <summary>
    /// Reads the id, fills a fresh ServiceCollection through AddServices, snapshots the scoped
    /// types, then builds the provider. The snapshot and the provider come from the same
    /// collection, which keeps the routing in GetService consistent with the registered lifetimes.
    /// </summary>
    public RootDependencyResolver()
    {
      // A missing key gives null from AppSettings and a malformed value fails TryParse; in both
      // cases the code falls back to Guid.Empty instead of throwing. For example, a setting of
      // "not-a-guid" yields Guid.Empty, while a well-formed GUID string is passed on as parsed.
      if (!Guid.TryParse(ConfigurationManager.AppSettings[SynchronizerIdKey], out Guid guid))
        guid = Guid.Empty;
      ServiceCollection serviceCollection = new ServiceCollection();
      // The collection is not touched after this call, so every registration has to be made inside
      // AddServices.
      RootDependencyResolver.AddServices((IServiceCollection) serviceCollection, guid);
      // Uses ServiceType rather than the implementation type because lookups arrive by the
      // requested type. Duplicate descriptors for one type collapse into a single set entry. Every
      // registration written directly in AddServices is singleton or transient, so scoped entries
      // can only come from ControllerDiscoverer.AddControllers.
      this.scopedTypes = ((IEnumerable<ServiceDescriptor>) serviceCollection).Where<ServiceDescriptor>((Func<ServiceDescriptor, bool>) (descriptor => descriptor.Lifetime == ServiceLifetime.Scoped)).Select<ServiceDescriptor, Type>((Func<ServiceDescriptor, Type>) (descriptor => descriptor.ServiceType)).ToHashSet<Type>();
      // Pre-built instances registered in AddServices are handed out as they are. The container
      // itself constructs only the types that were registered by type alone.
      this.serviceProvider = ServiceCollectionContainerBuilderExtensions.BuildServiceProvider((IServiceCollection) serviceCollection);
    }

    /// <summary>
    /// Composes the object graph by hand: each service is created with new from locals made earlier
    /// in the method and is usually registered as a singleton instance. Because constructor
    /// arguments are locals, a line cannot move above the creation of anything it takes. Objects
    /// that need each other in both directions are joined through properties at the end of the
    /// method instead. Several helpers are created only as locals and never registered, so they are
    /// reachable only through the objects that received them.
    /// </summary>
    private static void AddServices(IServiceCollection serviceCollection, Guid synchronizerId)
    {
      // Runs before any service registration in this method, so whatever it adds precedes the
      // entries below in the collection.
      ControllerDiscoverer.AddControllers(serviceCollection);
      // This one clock instance is handed to the memory and single-item cache factories,
      // JiraSourceFactory, IssuePropertiesService, both Jira comment services, the synchronization
      // context factory and JiraService, so all of them read time from the same object.
      ISystemClock defaultSystemClock = new DefaultSystemClock();
      ServiceCollectionServiceExtensions.AddSingleton<ISystemClock>(serviceCollection, defaultSystemClock);
      // There is a single ConfigService for the whole process; a large share of the services below
      // take this same instance.
      IConfigService configService = new ConfigService();
      ServiceCollectionServiceExtensions.AddSingleton<IConfigService>(serviceCollection, configService);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.LoggingEventsBuffer loggingEventsBuffer = new ZaldaLor.Synchronizer.Tfs4jira2.Services.LoggingEventsBuffer();
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Services.LoggingEventsBuffer>(serviceCollection, loggingEventsBuffer);
      // LogService and MailNotificationService share the same LoggingEventsBuffer instance,
      // loggingEventsBuffer.
      LogService logService = new LogService(configService, loggingEventsBuffer);
      ServiceCollectionServiceExtensions.AddSingleton<ILogService>(serviceCollection, (ILogService) logService);
      // The shared memory cache factory goes to the TFS REST connection factory,
      // HttpClientFactory, the project type key discoverer and the work item type fields source.
      // The first three of these are also paired with the MD5 hash service.
      IMemoryCacheFactory memoryCacheFactory = new MemoryCacheFactory(defaultSystemClock);
      ServiceCollectionServiceExtensions.AddSingleton<IMemoryCacheFactory>(serviceCollection, memoryCacheFactory);
      // The single hash service is passed only to the factories and the discoverer that use the
      // memory cache.
      IHashService md5HashService = new Md5HashService();
      ServiceCollectionServiceExtensions.AddSingleton<IHashService>(serviceCollection, md5HashService);
      // Central factory for TFS REST connections. Most TFS-facing sources and factories below take
      // this same instance, so they share whatever it caches.
      ITfsRestConnectionFactory tfsRestConnectionFactory = new TfsRestConnectionFactory(memoryCacheFactory, md5HashService, configService);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsRestConnectionFactory>(serviceCollection, tfsRestConnectionFactory);
      // The SOAP connection factory sits beside the REST one; project collection, projects, users,
      // health, connector and TfsService all receive it.
      ITfsSoapConnectionFactory tfsSoapConnectionFactory = new TfsSoapConnectionFactory();
      ServiceCollectionServiceExtensions.AddSingleton<ITfsSoapConnectionFactory>(serviceCollection, tfsSoapConnectionFactory);
      TfsLinkTypesViewSourceFactory tfsLinkTypesViewSourceFactory = new TfsLinkTypesViewSourceFactory(tfsRestConnectionFactory);
      ServiceCollectionServiceExtensions.AddSingleton<TfsLinkTypesViewSourceFactory>(serviceCollection, tfsLinkTypesViewSourceFactory);
      // The two authentication factories are created once. Basic authentication serves the
      // Jira-facing services, and NTLM is given to TFS version discovery, attachments and the git
      // client.
      BasicAuthenticationFactory basicAuthenticationFactory = new BasicAuthenticationFactory();
      ServiceCollectionServiceExtensions.AddSingleton<BasicAuthenticationFactory>(serviceCollection, basicAuthenticationFactory);
      NtlmAuthenticationFactory ntlmAuthenticationFactory = new NtlmAuthenticationFactory();
      ServiceCollectionServiceExtensions.AddSingleton<NtlmAuthenticationFactory>(serviceCollection, ntlmAuthenticationFactory);
      // TfsVersion, JiraCommentSource and GoogleAnalyticsClient receive this same instance. It is
      // built from the shared cache factory, hash service and configuration.
      HttpClientFactory httpClientFactory = new HttpClientFactory(memoryCacheFactory, md5HashService, configService);
      ServiceCollectionServiceExtensions.AddSingleton<IHttpClientFactory>(serviceCollection, (IHttpClientFactory) httpClientFactory);
      IVersionSaver versionSaver = new VersionSaver();
      ServiceCollectionServiceExtensions.AddSingleton<IVersionSaver>(serviceCollection, versionSaver);
      IJiraVersion jiraVersion = new JiraVersion();
      ServiceCollectionServiceExtensions.AddSingleton<IJiraVersion>(serviceCollection, jiraVersion);
      // TfsVersion is given the NTLM factory, while the Jira selectors below use basic
      // authentication.
      TfsVersion tfsVersion = new TfsVersion((IHttpClientFactory)httpClientFactory, ntlmAuthenticationFactory);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsVersion>(serviceCollection, (ITfsVersion) tfsVersion);
      // VersionDiscover combines the saver with both version objects. It is later given to
      // CreateMetaSelectorFactory and to the realtime analytics service as well.
      VersionDiscover versionDiscover = new VersionDiscover(versionSaver, jiraVersion, (ITfsVersion) tfsVersion);
      ServiceCollectionServiceExtensions.AddSingleton<IVersionDiscover>(serviceCollection, (IVersionDiscover) versionDiscover);
      IFetchRawJiraDataFactory fetchRawJiraDataFactory = new FetchRawJiraDataFactory();
      ServiceCollectionServiceExtensions.AddSingleton<IFetchRawJiraDataFactory>(serviceCollection, fetchRawJiraDataFactory);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.IJsonServiceWrapper jsonServiceWrapper = new JsonServiceWrapper();
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Services.IJsonServiceWrapper>(serviceCollection, jsonServiceWrapper);
      // The basic authentication factory is passed as the authentication factory to
      // most Jira-facing services below.
      CreateMetaSelectorFactory createMetaSelectorFactory = new CreateMetaSelectorFactory(basicAuthenticationFactory, (IVersionDiscover) versionDiscover, jiraVersion, fetchRawJiraDataFactory, jsonServiceWrapper);
      ServiceCollectionServiceExtensions.AddSingleton<CreateMetaSelectorFactory>(serviceCollection, createMetaSelectorFactory);
      // SelectorFactory wraps the create-meta factory. The same selectorFactory instance goes to
      // JiraSourceFactory, JiraSprintsService, the issue transitioner and JiraService.
      SelectorFactory selectorFactory = new SelectorFactory(basicAuthenticationFactory, createMetaSelectorFactory);
      ServiceCollectionServiceExtensions.AddSingleton<ISelectorFactory>(serviceCollection, (ISelectorFactory) selectorFactory);
      IProjectsSelectorFactory projectsSelectorFactory = new ProjectsSelectorFactory(basicAuthenticationFactory);
      ServiceCollectionServiceExtensions.AddSingleton<IProjectsSelectorFactory>(serviceCollection, projectsSelectorFactory);
      // The project type key discoverer caches through the memory cache factory. JiraIssueFactory
      // and JiraCommentServiceProvider share it.
      JiraProjectTypeKeyDiscoverer jiraProjectTypeKeyDiscoverer = new JiraProjectTypeKeyDiscoverer(projectsSelectorFactory, memoryCacheFactory, md5HashService);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraProjectTypeKeyDiscoverer>(serviceCollection, (IJiraProjectTypeKeyDiscoverer) jiraProjectTypeKeyDiscoverer);
      // The issue type selector factory is used only by JiraEpicChecker, which in turn feeds
      // JiraIssueFactory.
      IJiraIssueTypeSelectorFactory jiraIssueTypeSelectorFactory = new JiraIssueTypeSelectorFactory(basicAuthenticationFactory);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraIssueTypeSelectorFactory>(serviceCollection, jiraIssueTypeSelectorFactory);
      JiraEpicChecker jiraEpicChecker = new JiraEpicChecker(jiraIssueTypeSelectorFactory);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraEpicChecker>(serviceCollection, (IJiraEpicChecker) jiraEpicChecker);
      JiraIssueFactory jiraIssueFactory = new JiraIssueFactory((IJiraProjectTypeKeyDiscoverer)jiraProjectTypeKeyDiscoverer, (IJiraEpicChecker)jiraEpicChecker);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraIssueFactory>(serviceCollection, (IJiraIssueFactory) jiraIssueFactory);
      // JiraSourceFactory is shared by the items linking configuration, SynchronizationService,
      // the initial pair synchronizer and the single-cycle factory.
      JiraSourceFactory jiraSourceFactory = new JiraSourceFactory((IJiraIssueFactory) jiraIssueFactory, selectorFactory, defaultSystemClock);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraSourceFactory>(serviceCollection, (IJiraSourceFactory) jiraSourceFactory);
      // Linking configuration is built from the Jira source factory and the TFS link types source.
      // SyncProfileService and the profile LinksService both receive this instance.
      ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services.ItemsLinkingConfigurationService itemsLinkingConfigurationService = new ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services.ItemsLinkingConfigurationService((IJiraSourceFactory) jiraSourceFactory, tfsLinkTypesViewSourceFactory);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services.ItemsLinkingConfigurationService>(serviceCollection, itemsLinkingConfigurationService);
      ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.TfsSynchronizedIssueCaster();
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.TfsSynchronizedIssueCaster>(serviceCollection, tfsSynchronizedIssueCaster);
      TfsUsersViewSourceFactory tfsUsersViewSourceFactory = new TfsUsersViewSourceFactory(tfsRestConnectionFactory);
      ServiceCollectionServiceExtensions.AddSingleton<TfsUsersViewSourceFactory>(serviceCollection, tfsUsersViewSourceFactory);
      // A single iteration path source, rather than a factory, is created here and fed into
      // AllowedValuesSourceFactory together with the users view source factory.
      TfsRestIterationPathViewSource tfsRestIterationPathViewSource = new TfsRestIterationPathViewSource(tfsRestConnectionFactory);
      ServiceCollectionServiceExtensions.AddSingleton<TfsRestIterationPathViewSource>(serviceCollection, tfsRestIterationPathViewSource);
      AllowedValuesSourceFactory allowedValuesSourceFactory = new AllowedValuesSourceFactory(tfsRestConnectionFactory, tfsUsersViewSourceFactory, tfsRestIterationPathViewSource);
      ServiceCollectionServiceExtensions.AddSingleton<AllowedValuesSourceFactory>(serviceCollection, allowedValuesSourceFactory);
      // Field meta sources depend on the allowed values factory. SyncProfileService and the
      // stateful TFS subset finder share this factory.
      TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory = new TfsFieldMetaSourceFactory(tfsRestConnectionFactory, allowedValuesSourceFactory);
      ServiceCollectionServiceExtensions.AddSingleton<TfsFieldMetaSourceFactory>(serviceCollection, tfsFieldMetaSourceFactory);
      TfsFieldsSourceFactory tfsFieldsSourceFactory = new TfsFieldsSourceFactory(tfsRestConnectionFactory);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsFieldsSourceFactory>(serviceCollection, (ITfsFieldsSourceFactory) tfsFieldsSourceFactory);
      // LazyCache's CachingService with its default settings. JiraSprintsService and JiraService
      // share this one cache instance.
      IAppCache appCache = new CachingService();
      ServiceCollectionServiceExtensions.AddSingleton<IAppCache>(serviceCollection, (IAppCache)appCache);
      // The sprints service is given to both SyncProfileService and JiraService.
      JiraSprintsService jiraSprintsService = new JiraSprintsService(basicAuthenticationFactory, configService, selectorFactory, appCache);
      ServiceCollectionServiceExtensions.AddSingleton<JiraSprintsService>(serviceCollection, jiraSprintsService);
      // FilterQueryTestService gets its JiraService through a property at the end of AddServices,
      // because JiraService is created much later.
      FilterQueryTestService filterQueryTestService = new FilterQueryTestService();
      ServiceCollectionServiceExtensions.AddSingleton<IFilterQueryTestService>(serviceCollection, (IFilterQueryTestService) filterQueryTestService);
      // SyncProfileService is built before JiraService and SynchronizationService exist. Those
      // references, plus the profile configuration analytics service, are supplied through
      // properties at the end of AddServices, so its constructor cannot rely on them.
      SyncProfileService syncProfileService = new SyncProfileService(itemsLinkingConfigurationService, tfsSynchronizedIssueCaster, tfsFieldMetaSourceFactory, tfsFieldsSourceFactory, jiraSprintsService, projectsSelectorFactory, filterQueryTestService, configService);
      ServiceCollectionServiceExtensions.AddSingleton<ISyncProfileService>(serviceCollection, (ISyncProfileService) syncProfileService);
      // Issue properties are read and written with basic authentication; all three pairing
      // services below store their pairs through this one instance.
      IssuePropertiesService issuePropertiesService = new IssuePropertiesService(basicAuthenticationFactory, defaultSystemClock);
      ServiceCollectionServiceExtensions.AddSingleton<IIssuePropertiesService>(serviceCollection, (IIssuePropertiesService) issuePropertiesService);
      // The three pairing services differ only in pair type, key types and the issue property key
      // string. Comment and attachment pairs use long ids on both sides; remote link pairs use
      // string keys.
      IssuePropElementPairingService<CommentPair, long, long> commentPairingService = new IssuePropElementPairingService<CommentPair, long, long>((IIssuePropertiesService) issuePropertiesService, "com.evleno.tfs4jira.commentpairs");
      // The transient registration makes the container build a new instance on each resolution,
      // separate from this local. The local commentPairingService is the one handed to
      // CommentSynchronizationService and the Jira-to-TFS initial sync service.
      ServiceCollectionServiceExtensions.AddTransient<IssuePropElementPairingService<CommentPair, long, long>>(serviceCollection);
      IssuePropElementPairingService<AttachmentPair, long, long> attachmentPairingService = new IssuePropElementPairingService<AttachmentPair, long, long>((IIssuePropertiesService) issuePropertiesService, "com.evleno.tfs4jira.attachmentpairs");
      // The local attachmentPairingService is the instance shared by the new-image and base64
      // handlers, the attachment synchronization service and both initial sync services.
      ServiceCollectionServiceExtensions.AddTransient<IssuePropElementPairingService<AttachmentPair, long, long>>(serviceCollection);
      IssuePropElementPairingService<RemoteLinkPair, string, string> remoteLinkPairingService = new IssuePropElementPairingService<RemoteLinkPair, string, string>((IIssuePropertiesService) issuePropertiesService, "com.evleno.tfs4jira.remotelinkpairs");
      // The local remoteLinkPairingService goes to SynchronizationService, the initial pair
      // synchronizer, both initial sync services and the single-cycle factory.
      ServiceCollectionServiceExtensions.AddTransient<IssuePropElementPairingService<RemoteLinkPair, string, string>>(serviceCollection);
      // JiraUsersProvider uses basic authentication; JiraCasterFactory and the profile
      // UsersService receive this instance.
      ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.JiraUsersProvider jiraUsersProvider = new ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.JiraUsersProvider(configService, (IAuthenticationFactory) basicAuthenticationFactory);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.JiraUsersProvider>(serviceCollection, jiraUsersProvider);
      TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory = new TfsProjectCollectionSourceFactory(tfsRestConnectionFactory, tfsSoapConnectionFactory);
      ServiceCollectionServiceExtensions.AddSingleton<TfsProjectCollectionSourceFactory>(serviceCollection, tfsProjectCollectionSourceFactory);
      // TfsIdentityCaster is built on the project collection source factory. It is shared by both
      // caster factories and the Active Directory profile configuration service.
      TfsIdentityCaster tfsIdentityCaster = new TfsIdentityCaster(tfsProjectCollectionSourceFactory);
      ServiceCollectionServiceExtensions.AddSingleton<TfsIdentityCaster>(serviceCollection, tfsIdentityCaster);
      // The length control is shared by JiraCasterFactory and AzureToJiraCommentUploader, so both
      // apply the same configured instance.
      ZaldaLor.Synchronizer.Services.Comments.JiraRichTextLengthControl jiraRichTextLengthControl = new ZaldaLor.Synchronizer.Services.Comments.JiraRichTextLengthControl(configService);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Services.Comments.IJiraRichTextLengthControl>(serviceCollection, (ZaldaLor.Synchronizer.Services.Comments.IJiraRichTextLengthControl) jiraRichTextLengthControl);
      JiraCasterFactory jiraCasterFactory = new JiraCasterFactory(tfsIdentityCaster, jiraUsersProvider, jiraRichTextLengthControl);
      ServiceCollectionServiceExtensions.AddSingleton<JiraCasterFactory>(serviceCollection, jiraCasterFactory);
      // DefaultJiraValueCaster wraps JiraCasterFactory and, like DefaultTfsValueCaster, is handed
      // to both field mappers.
      DefaultJiraValueCaster defaultJiraValueCaster = new DefaultJiraValueCaster(jiraCasterFactory);
      ServiceCollectionServiceExtensions.AddSingleton<DefaultJiraValueCaster>(serviceCollection, defaultJiraValueCaster);
      // One StepsToMarkupConverter is shared by TfsCasterFactory and RichTextCasterFactory.
      StepsToMarkupConverter stepsToMarkupConverter = new StepsToMarkupConverter(configService);
      ServiceCollectionServiceExtensions.AddSingleton<StepsToMarkupConverter>(serviceCollection, stepsToMarkupConverter);
      TfsCasterFactory tfsCasterFactory = new TfsCasterFactory(tfsIdentityCaster, configService, stepsToMarkupConverter);
      ServiceCollectionServiceExtensions.AddSingleton<TfsCasterFactory>(serviceCollection, tfsCasterFactory);
      DefaultTfsValueCaster defaultTfsValueCaster = new DefaultTfsValueCaster(tfsCasterFactory);
      // DefaultTfsValueCaster is not registered. It is reached only through the field
      // mappers that receive it here.
      ServiceCollectionServiceExtensions.AddSingleton<DefaultJiraValueCaster>(serviceCollection, defaultJiraValueCaster);
      ValueMappingResolver valueMappingResolver = new ValueMappingResolver();
      ServiceCollectionServiceExtensions.AddSingleton<ValueMappingResolver>(serviceCollection, valueMappingResolver);
      // Both field mappers receive the same two default casters and the same ValueMappingResolver.
      // Only FieldMapperToTfs also takes the multi-value resolver. The mappers are then passed to
      // many services, so their instances are shared across the whole synchronization path.
      FieldMapperToJira fieldMapperToJira = new FieldMapperToJira(defaultJiraValueCaster, defaultTfsValueCaster, valueMappingResolver);
      ServiceCollectionServiceExtensions.AddSingleton<FieldMapperToJira>(serviceCollection, fieldMapperToJira);
      IMultiValueMappingResolver multiValueMappingResolver = new MultiValueMappingResolver();
      ServiceCollectionServiceExtensions.AddSingleton<IMultiValueMappingResolver>(serviceCollection, multiValueMappingResolver);
      FieldMapperToTfs fieldMapperToTfs = new FieldMapperToTfs(defaultJiraValueCaster, defaultTfsValueCaster, valueMappingResolver, multiValueMappingResolver);
      ServiceCollectionServiceExtensions.AddSingleton<FieldMapperToTfs>(serviceCollection, fieldMapperToTfs);
      // The transitioner sees the mappers only through their provider interfaces. Its TfsService
      // property is assigned near the end of AddServices, after TfsService exists, so it is not
      // set while the object is constructed.
      TfsWorkItemTransitionerService tfsWorkItemTransitionerService = new TfsWorkItemTransitionerService((ITfsFieldValueProvider) fieldMapperToTfs, (IJiraFieldValuesProvider) fieldMapperToJira, configService);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsWorkItemTransitionerService>(serviceCollection, (ITfsWorkItemTransitionerService) tfsWorkItemTransitionerService);
      // The crypto service is passed to ApplicationSettingsService, CheckinsScanningService and
      // MigrationService.
      CryptoService cryptoService = new CryptoService();
      ServiceCollectionServiceExtensions.AddSingleton<ICryptoService>(serviceCollection, (ICryptoService) cryptoService);
      // Path of the current AppDomain's configuration file. The analytics synchronizer and
      // ApplicationSettingsService both receive it as a plain string.
      string configurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
      AnalyticsDbAndWebConfigSynchronizer analyticsDbAndWebConfigSynchronizer = new AnalyticsDbAndWebConfigSynchronizer(syncProfileService, configurationFile);
      ServiceCollectionServiceExtensions.AddSingleton<IAnalyticsDbAndWebConfigSynchronizer>(serviceCollection, (IAnalyticsDbAndWebConfigSynchronizer) analyticsDbAndWebConfigSynchronizer);
      // Gets its own SingleItemCacheFactory on the shared clock, not the memory cache factory used
      // elsewhere.
      AnalyticsConfigurationService analyticsConfigurationService = new AnalyticsConfigurationService(analyticsDbAndWebConfigSynchronizer, new SingleItemCacheFactory(defaultSystemClock), syncProfileService);
      ServiceCollectionServiceExtensions.AddSingleton<IAnalyticsConfigurationService>(serviceCollection, (IAnalyticsConfigurationService) analyticsConfigurationService);
      ApplicationSettingsRepository applicationSettingsRepository = new ApplicationSettingsRepository();
      ServiceCollectionServiceExtensions.AddSingleton<IApplicationSettingsRepository>(serviceCollection, (IApplicationSettingsRepository) applicationSettingsRepository);
      // ApplicationSettingsService is built from the profile service, the config file path, the
      // crypto service, analytics configuration and the settings repository. It later backs the
      // crypto key delegate, the analytics module, the secret provider, GoogleAnalyticsClient and
      // the migration services.
      ApplicationSettingsService applicationSettingsService = new ApplicationSettingsService(syncProfileService, configurationFile, cryptoService, analyticsConfigurationService, applicationSettingsRepository);
      ServiceCollectionServiceExtensions.AddSingleton<IApplicationSettingsService>(serviceCollection, (IApplicationSettingsService) applicationSettingsService);
      // Assigns a static delegate on CryptoService, so the key source is set for the type as a
      // whole and not just for this container's instance. The lambda reads SynchronizerCryptoKey
      // each time it is invoked, so a key changed in ApplicationSettingsService is picked up
      // without reassigning the delegate.
      CryptoService.SynchronizerKeySource = () => applicationSettingsService.SynchronizerCryptoKey;
      // The analytics module returns an analytics object and its worker as a pair.
      // ApplicationSettingsService is passed as the IAnalyticsOnSource, and the instance info
      // carries the synchronizer id read in the constructor.
      ValueTuple<IAnalytics, IWorker> analyticsAndWorker = AnalyticsModule.GetAnalyticsInstances(RootDependencyResolver.CreateInstanceInfoProvider(synchronizerId), (IAnalyticsOnSource) applicationSettingsService);
      IAnalytics iAnalytics = analyticsAndWorker.Item1;
      IWorker iworker = analyticsAndWorker.Item2;
      // The analytics worker is the first of seven IWorker registrations in this method.
      // GetServices(typeof(IWorker)) returns them in registration order, while a single
      // GetService(typeof(IWorker)) returns only the last one registered, the on-demand probing
      // worker.
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, iworker);
      ServiceCollectionServiceExtensions.AddSingleton<IAnalytics>(serviceCollection, iAnalytics);
      // The secret provider reads through ApplicationSettingsService and feeds API authentication
      // below.
      ISecretProvider secretProvider = new SecretProvider(applicationSettingsService);
      ServiceCollectionServiceExtensions.AddSingleton<ISecretProvider>(serviceCollection, secretProvider);
      IDateTimeProvider utcDateTimeProvider = new UtcDateTimeProvider();
      ServiceCollectionServiceExtensions.AddSingleton<IDateTimeProvider>(serviceCollection, utcDateTimeProvider);
      // API authentication combines configuration, the secret provider and a UTC date-time
      // provider; AuthenticationFilter is registered holding this same service.
      IApiAuthService apiAuthService = new ApiAuthService(configService, secretProvider, utcDateTimeProvider);
      ServiceCollectionServiceExtensions.AddSingleton<IApiAuthService>(serviceCollection, apiAuthService);
      AuthenticationFilter authenticationFilter = new AuthenticationFilter(apiAuthService);
      ServiceCollectionServiceExtensions.AddSingleton<AuthenticationFilter>(serviceCollection, authenticationFilter);
      // GoogleAnalyticsClient is shared by the realtime, profile configuration, remote links and
      // initial synchronization analytics services.
      GoogleAnalyticsClient googleAnalyticsClient = new GoogleAnalyticsClient(applicationSettingsService, httpClientFactory);
      ServiceCollectionServiceExtensions.AddSingleton<IGoogleAnalyticsClient>(serviceCollection, (IGoogleAnalyticsClient) googleAnalyticsClient);
      RealtimeSynchronizationAnalyticsService realtimeSynchronizationAnalyticsService = new RealtimeSynchronizationAnalyticsService((IGoogleAnalyticsClient) googleAnalyticsClient, (IVersionDiscover) versionDiscover);
      ServiceCollectionServiceExtensions.AddSingleton<IRealtimeSynchronizationAnalyticsService>(serviceCollection, (IRealtimeSynchronizationAnalyticsService) realtimeSynchronizationAnalyticsService);
      IEmbeddedUrlDiscoverer embeddedUrlDiscoverer = new EmbeddedUrlDiscoverer();
      ServiceCollectionServiceExtensions.AddSingleton<IEmbeddedUrlDiscoverer>(serviceCollection, embeddedUrlDiscoverer);
      // The downloader takes both authentication factories and is shared by the Jira and TFS
      // new-image handlers.
      AttachmentDownloader attachmentDownloader = new AttachmentDownloader(basicAuthenticationFactory, ntlmAuthenticationFactory);
      ServiceCollectionServiceExtensions.AddSingleton<IAttachmentDownloader>(serviceCollection, (IAttachmentDownloader) attachmentDownloader);
      ITfsAttachmentUploader tfsAttachmentUploader = new TfsAttachmentUploader();
      ServiceCollectionServiceExtensions.AddSingleton<ITfsAttachmentUploader>(serviceCollection, tfsAttachmentUploader);
      IJiraAttachmentUploader jiraAttachmentUploader = new JiraAttachmentUploader();
      ServiceCollectionServiceExtensions.AddSingleton<IJiraAttachmentUploader>(serviceCollection, jiraAttachmentUploader);
      IAttachmentRetriever attachmentRetriever = new AttachmentRetriever();
      ServiceCollectionServiceExtensions.AddSingleton<IAttachmentRetriever>(serviceCollection, attachmentRetriever);
      // JiraToAzureUrlReplacer is not registered; the same instance is given to both Jira embedded
      // image handlers.
      JiraToAzureUrlReplacer jiraToAzureUrlReplacer = new JiraToAzureUrlReplacer();
      JiraExistingEmbeddedImageHandler jiraExistingEmbeddedImageHandler = new JiraExistingEmbeddedImageHandler(jiraToAzureUrlReplacer);
      ServiceCollectionServiceExtensions.AddSingleton<JiraExistingEmbeddedImageHandler>(serviceCollection, jiraExistingEmbeddedImageHandler);
      TfsExistingEmbeddedImageHandler tfsExistingEmbeddedImageHandler = new TfsExistingEmbeddedImageHandler();
      ServiceCollectionServiceExtensions.AddSingleton<TfsExistingEmbeddedImageHandler>(serviceCollection, tfsExistingEmbeddedImageHandler);
      JiraNewEmbeddedImageHandler jiraNewEmbeddedImageHandler = new JiraNewEmbeddedImageHandler((IAttachmentDownloader) attachmentDownloader, tfsAttachmentUploader, attachmentPairingService, jiraToAzureUrlReplacer);
      ServiceCollectionServiceExtensions.AddSingleton<JiraNewEmbeddedImageHandler>(serviceCollection, jiraNewEmbeddedImageHandler);
      // The TFS new-image handler uses both uploaders and the shared attachment pairing service.
      TfsNewEmbeddedImageHandler tfsNewEmbeddedImageHandler = new TfsNewEmbeddedImageHandler((IAttachmentDownloader) attachmentDownloader, tfsAttachmentUploader, jiraAttachmentUploader, attachmentPairingService);
      ServiceCollectionServiceExtensions.AddSingleton<TfsNewEmbeddedImageHandler>(serviceCollection, tfsNewEmbeddedImageHandler);
      // The base64 handler is not part of the handler list below; it is passed directly to
      // AllInOneValueCaster and TfsService.
      TfsBase64ImageHandler tfsBase64ImageHandler = new TfsBase64ImageHandler(jiraAttachmentUploader, attachmentPairingService);
      ServiceCollectionServiceExtensions.AddSingleton<TfsBase64ImageHandler>(serviceCollection, tfsBase64ImageHandler);
      // Holds the four embedded image handlers in this order: existing Jira, existing TFS, new
      // Jira, new TFS. Both sync facades receive this one provider.
      EmbeddedImageHandlerProvider embeddedImageHandlerProvider = new EmbeddedImageHandlerProvider(new List<IEmbeddedImageHandler>
      {
        (IEmbeddedImageHandler) jiraExistingEmbeddedImageHandler,
        (IEmbeddedImageHandler) tfsExistingEmbeddedImageHandler,
        (IEmbeddedImageHandler) jiraNewEmbeddedImageHandler,
        (IEmbeddedImageHandler) tfsNewEmbeddedImageHandler
      });
      ServiceCollectionServiceExtensions.AddSingleton<IEmbeddedImageHandlerProvider>(serviceCollection, (IEmbeddedImageHandlerProvider) embeddedImageHandlerProvider);
      // The two facades are built from the same URL discoverer, handler provider and attachment
      // retriever.
      JiraToTfsEmbeddedImageSyncFacade jiraToTfsEmbeddedImageSyncFacade = new JiraToTfsEmbeddedImageSyncFacade(embeddedUrlDiscoverer, (IEmbeddedImageHandlerProvider) embeddedImageHandlerProvider, attachmentRetriever);
      ServiceCollectionServiceExtensions.AddSingleton<JiraToTfsEmbeddedImageSyncFacade>(serviceCollection, jiraToTfsEmbeddedImageSyncFacade);
      TfsToJiraEmbeddedImageSyncFacade tfsToJiraEmbeddedImageSyncFacade = new TfsToJiraEmbeddedImageSyncFacade(embeddedUrlDiscoverer, (IEmbeddedImageHandlerProvider) embeddedImageHandlerProvider, attachmentRetriever);
      ServiceCollectionServiceExtensions.AddSingleton<TfsToJiraEmbeddedImageSyncFacade>(serviceCollection, tfsToJiraEmbeddedImageSyncFacade);
      // Provider over the two direction-specific facades. AllInOneValueCaster, TfsService,
      // TfsCommentToMarkupConverter and CommentSynchronizationService use it.
      EmbeddedImageSyncFacadeProvider syncFacadeProvider = new EmbeddedImageSyncFacadeProvider(new List<IEmbeddedImageSyncFacade>
      {
        (IEmbeddedImageSyncFacade) jiraToTfsEmbeddedImageSyncFacade,
        (IEmbeddedImageSyncFacade) tfsToJiraEmbeddedImageSyncFacade
      });
      // This fields filter is created without a registration of its own and is shared by
      // AllInOneValueCaster and TfsService.
      ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.FieldsFilter.JiraFieldsFilter jiraFieldsFilter = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.FieldsFilter.JiraFieldsFilter();
      ServiceCollectionServiceExtensions.AddSingleton<IEmbeddedImageSyncFacadeProvider>(serviceCollection, (IEmbeddedImageSyncFacadeProvider) syncFacadeProvider);
      // AllInOneValueCaster is given to TfsService and JiraService.
      AllInOneValueCaster allInOneValueCaster = new AllInOneValueCaster(fieldMapperToTfs, fieldMapperToJira, jiraIssueFactory, syncFacadeProvider, jiraFieldsFilter, tfsBase64ImageHandler);
      ServiceCollectionServiceExtensions.AddSingleton<AllInOneValueCaster>(serviceCollection, allInOneValueCaster);
      IJiraFieldQueryFactory jiraFieldQueryFactory = new JiraFieldQueryFactory();
      ServiceCollectionServiceExtensions.AddSingleton<IJiraFieldQueryFactory>(serviceCollection, jiraFieldQueryFactory);
      // The JQL builder depends on the field query factory; JiraService and JqlFilterTranslation
      // both receive the same builder.
      IJqlBuilder jqlBuilder = new JqlBuilder(jiraFieldQueryFactory);
      ServiceCollectionServiceExtensions.AddSingleton<IJqlBuilder>(serviceCollection, jqlBuilder);
      // One initial sync log service is shared by TfsService, JiraService, SynchronizationService,
      // FilterService and both initial sync direction services.
      IInitialSyncLogService initialSyncLogService = new InitialSyncLogService();
      ServiceCollectionServiceExtensions.AddSingleton<IInitialSyncLogService>(serviceCollection, initialSyncLogService);

      // TfsService gets its constructor dependencies here. Its transitioner, JiraService,
      // SynchronizationService and subtask synchronizer are assigned as properties at the end of
      // AddServices, because those objects either are created later or hold TfsService themselves.
      var tfsService = new TfsService(
          realtimeSynchronizationAnalyticsService,
          tfsSynchronizedIssueCaster,
          tfsFieldsSourceFactory,
          allInOneValueCaster,
          fieldMapperToTfs,
          fieldMapperToJira,
          initialSyncLogService,
          jiraIssueFactory,
          syncFacadeProvider,
          jiraFieldsFilter,
          tfsBase64ImageHandler,
          tfsSoapConnectionFactory);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsService>(serviceCollection, (ITfsService) tfsService);
      // The work item type fields source caches through the memory cache factory and feeds
      // FetchableFactory, which is in turn given to TfsConnectorFactory.
      TfsRestWorkItemTypeFIeldsSource tfsRestWorkItemTypeFIeldsSource = new TfsRestWorkItemTypeFIeldsSource(memoryCacheFactory, tfsRestConnectionFactory, configService);
      ServiceCollectionServiceExtensions.AddSingleton<TfsRestWorkItemTypeFIeldsSource>(serviceCollection, tfsRestWorkItemTypeFIeldsSource);
      FetchableFactory fetchableFactory = new FetchableFactory(tfsRestConnectionFactory, tfsRestWorkItemTypeFIeldsSource);
      ServiceCollectionServiceExtensions.AddSingleton<FetchableFactory>(serviceCollection, fetchableFactory);
      // The users provider factory combines the users view source factory with the SOAP connection
      // factory.
      TfsUsersProviderFactory tfsUsersProviderFactory = new TfsUsersProviderFactory(tfsUsersViewSourceFactory, configService, tfsSoapConnectionFactory);
      ServiceCollectionServiceExtensions.AddSingleton<TfsUsersProviderFactory>(serviceCollection, tfsUsersProviderFactory);
      // The connector factory is shared by the synchronization context factory,
      // CheckinsScanningService and the profile FiltersService.
      var tfsConnectorFactory = new TfsConnectorFactory(fetchableFactory, tfsRestConnectionFactory, tfsSoapConnectionFactory);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsConnectorFactory>(serviceCollection, (ITfsConnectorFactory)tfsConnectorFactory);
      // The synchronization context factory shares the clock and connector factory;
      // SynchronizationWorker receives it.
      ISynchronizationContextFactory synchronizationContextFactory = new SynchronizationContextFactory(defaultSystemClock, tfsConnectorFactory, configService);
      ServiceCollectionServiceExtensions.AddSingleton<ISynchronizationContextFactory>(serviceCollection, synchronizationContextFactory);
      // The Jira issue transitioner uses the Jira field mapper, basic authentication and the
      // shared selector factory; JiraService takes it in its constructor.
      JiraIssueTransitionerService jiraIssueTransitionerService = new JiraIssueTransitionerService(fieldMapperToJira, (IAuthenticationFactory) basicAuthenticationFactory, selectorFactory);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraIssueTransitionerService>(serviceCollection, (IJiraIssueTransitionerService) jiraIssueTransitionerService);
      IJqlClauseConfigurationProvider jqlClauseConfigurationProvider = new JqlClauseConfigurationProvider();
      ServiceCollectionServiceExtensions.AddSingleton<IJqlClauseConfigurationProvider>(serviceCollection, jqlClauseConfigurationProvider);
      IRestClient defaultRestClient = new DefaultRestClient();
      ServiceCollectionServiceExtensions.AddSingleton<IRestClient>(serviceCollection, defaultRestClient);
      // The clause name provider uses the shared REST client and JQL clause configuration, and is
      // then given to JiraService.
      IJiraFieldClauseNameProvider jiraFieldClauseNameProvider = new JiraFieldClauseNameProvider(defaultRestClient, jqlClauseConfigurationProvider);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraFieldClauseNameProvider>(serviceCollection, jiraFieldClauseNameProvider);
      // JiraService takes fourteen constructor arguments. TfsService, the profile service,
      // SynchronizationService and the subtask synchronizer are set later as properties, because
      // the subtask service takes JiraService in its constructor and the other objects either need
      // it or are created afterwards.
      JiraService jiraService = new JiraService(jqlBuilder, configService, allInOneValueCaster, fieldMapperToJira, jiraSprintsService, jiraIssueTransitionerService, initialSyncLogService, realtimeSynchronizationAnalyticsService, basicAuthenticationFactory, selectorFactory, jiraFieldClauseNameProvider, projectsSelectorFactory, defaultSystemClock, appCache);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Services.IJiraService>(serviceCollection, (ZaldaLor.Synchronizer.Services.IJiraService) jiraService);
      // LicenseService is shared by InitialSynchronizationService and SynchronizationWorker.
      LicenseService licenseService = new LicenseService(jiraService);
      ServiceCollectionServiceExtensions.AddSingleton<ILicenseService>(serviceCollection, (ILicenseService) licenseService);
      // JqlFilterTranslation is later passed into ProfileConfigurationMapper.
      JqlFilterTranslation jqlFilterTranslation = new JqlFilterTranslation(jqlBuilder, jiraService);
      ServiceCollectionServiceExtensions.AddSingleton<IJqlFilterTranslation>(serviceCollection, (IJqlFilterTranslation) jqlFilterTranslation);
      AssociatedCheckins associatedCheckins = new AssociatedCheckins((ISyncProfileService) syncProfileService, tfsProjectCollectionSourceFactory);
      ServiceCollectionServiceExtensions.AddSingleton<AssociatedCheckins>(serviceCollection, associatedCheckins);
      // The git client uses the shared REST client with both authentication factories. The
      // scanning service, CheckinsScanningService and RepositoryProjectService all receive it.
      TfsGitClient tfsGitClient = new TfsGitClient(defaultRestClient, basicAuthenticationFactory, ntlmAuthenticationFactory);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsGitClient>(serviceCollection, (ITfsGitClient) tfsGitClient);
      TfsGitScanningService tfsGitScanningService = new TfsGitScanningService((ITfsGitClient) tfsGitClient);
      ServiceCollectionServiceExtensions.AddSingleton<ITfsGitScanningService>(serviceCollection, (ITfsGitScanningService) tfsGitScanningService);
      // GitRepoPushScanner is not registered; CheckinsScanningService is its only holder.
      GitRepoPushScanner gitRepoPushScanner = new GitRepoPushScanner(configService, tfsGitScanningService);
      // Check-in scanning draws on the TFS and Jira services, git scanning and the analytics
      // object from the analytics module. RepositoryScanningWorker, CheckinsScanningWorker and
      // RepositoryProjectService all share this instance.
      CheckinsScanningService checkinsScanningService = new CheckinsScanningService((ITfsService) tfsService, jiraService, (ISyncProfileService) syncProfileService, tfsProjectCollectionSourceFactory, tfsConnectorFactory, associatedCheckins, (ICryptoService) cryptoService, (ITfsGitScanningService) tfsGitScanningService, (ITfsGitClient) tfsGitClient, configService, iAnalytics, (IGitRepoPushScanner) gitRepoPushScanner);
      ServiceCollectionServiceExtensions.AddSingleton<ICheckinsScanningService>(serviceCollection, (ICheckinsScanningService) checkinsScanningService);
      IProfileConfigurationAnalyticsService profileConfigurationAnalyticsService = new ProfileConfigurationAnalyticsService((IGoogleAnalyticsClient) googleAnalyticsClient);
      ServiceCollectionServiceExtensions.AddSingleton<IProfileConfigurationAnalyticsService>(serviceCollection, profileConfigurationAnalyticsService);
      RemoteLinksAnalyticsService remoteLinksAnalyticsService = new RemoteLinksAnalyticsService((IGoogleAnalyticsClient) googleAnalyticsClient);
      ServiceCollectionServiceExtensions.AddSingleton<RemoteLinksAnalyticsService>(serviceCollection, remoteLinksAnalyticsService);
      // Attachment synchronization uses both authentication factories and the attachment pairing
      // service, and is reached through SynchronizationFactory.
      IAttachmentSynchronizationService attachmentSynchronizationService = new AttachmentSynchronizationService((IAuthenticationFactory)basicAuthenticationFactory, ntlmAuthenticationFactory, attachmentPairingService);
      ServiceCollectionServiceExtensions.AddSingleton<IAttachmentSynchronizationService>(serviceCollection, attachmentSynchronizationService);
      // SynchronizationFactory is shared by SynchronizationService, the initial pair synchronizer
      // and the single-cycle factory.
      ISynchronizationFactory synchronizationFactory = new SynchronizationFactory(attachmentSynchronizationService);
      ServiceCollectionServiceExtensions.AddSingleton<ISynchronizationFactory>(serviceCollection, synchronizationFactory);
      // SubtaskSynchronizationService receives JiraService by constructor, and JiraService gets it
      // back through its SubtasksSynchronizer property at the end of AddServices.
      SubtaskSynchronizationService subtaskSynchronizationService = new SubtaskSynchronizationService(jiraService);
      ServiceCollectionServiceExtensions.AddSingleton<ISubtaskSynchronizationService>(serviceCollection, (ISubtaskSynchronizationService) subtaskSynchronizationService);
      RichTextCasterFactory richTextCasterFactory = new RichTextCasterFactory(configService, stepsToMarkupConverter);
      ServiceCollectionServiceExtensions.AddSingleton<RichTextCasterFactory>(serviceCollection, richTextCasterFactory);
      // The standard and service desk comment services both use basic authentication and the
      // shared clock.
      ZaldaLor.Synchronizer.Services.Jira.Comments.JiraStandardCommentService jiraStandardCommentService = new ZaldaLor.Synchronizer.Services.Jira.Comments.JiraStandardCommentService((IAuthenticationFactory) basicAuthenticationFactory, defaultSystemClock);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Services.Jira.Comments.JiraStandardCommentService>(serviceCollection, jiraStandardCommentService);
      JiraInternalServiceDeskCommentService jiraInternalServiceDeskCommentService = new JiraInternalServiceDeskCommentService((IAuthenticationFactory) basicAuthenticationFactory, defaultSystemClock);
      ServiceCollectionServiceExtensions.AddSingleton<JiraInternalServiceDeskCommentService>(serviceCollection, jiraInternalServiceDeskCommentService);
      // The provider is given both comment services together with the project type key discoverer.
      JiraCommentServiceProvider jiraCommentServiceProvider = new JiraCommentServiceProvider(jiraStandardCommentService, jiraInternalServiceDeskCommentService, jiraProjectTypeKeyDiscoverer);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraCommentServiceProvider>(serviceCollection, (IJiraCommentServiceProvider) jiraCommentServiceProvider);
      // The converter and uploader are built only for CommentSynchronizationService and are not
      // registered.
      TfsCommentToMarkupConverter tfsCommentToMarkupConverter = new TfsCommentToMarkupConverter(richTextCasterFactory, syncFacadeProvider);
      AzureToJiraCommentUploader azureToJiraCommentUploader = new AzureToJiraCommentUploader((IJiraCommentServiceProvider) jiraCommentServiceProvider, (ITfsCommentToMarkupConverter) tfsCommentToMarkupConverter, jiraRichTextLengthControl);
      JiraCommentSource jiraCommentSource = new JiraCommentSource((IHttpClientFactory) httpClientFactory);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraCommentSource>(serviceCollection, (IJiraCommentSource) jiraCommentSource);
      // CommentSynchronizationService is shared by SynchronizationService, the initial pair
      // synchronizer and the single-cycle factory.
      CommentSynchronizationService commentSynchronizationService = new CommentSynchronizationService(richTextCasterFactory, commentPairingService, syncFacadeProvider, azureToJiraCommentUploader, jiraCommentSource);
      ServiceCollectionServiceExtensions.AddSingleton<ICommentSynchronizationService>(serviceCollection, (ICommentSynchronizationService) commentSynchronizationService);
      // One links filter is shared by SynchronizationService, the initial pair synchronizer and
      // the single-cycle factory.
      ITfsLinksFilter tfsLinksFilter = new TfsLinksFilter();
      ServiceCollectionServiceExtensions.AddSingleton<ITfsLinksFilter>(serviceCollection, tfsLinksFilter);
      // SynchronizationService is registered now but receives JiraService, TfsService and the
      // profile service later, as properties.
      SynchronizationService synchronizationService = new SynchronizationService(fieldMapperToJira, synchronizationFactory, (ICommentSynchronizationService) commentSynchronizationService, (ISubtaskSynchronizationService) subtaskSynchronizationService, (IJiraSourceFactory) jiraSourceFactory, tfsLinksFilter, initialSyncLogService, basicAuthenticationFactory, remoteLinkPairingService);
      ServiceCollectionServiceExtensions.AddSingleton<ISynchronizationService>(serviceCollection, (ISynchronizationService) synchronizationService);
      // FilterService logs through the shared initial sync log service and is used by the initial
      // and periodic synchronization paths.
      IFilterService filterService = new FilterService(initialSyncLogService);
      ServiceCollectionServiceExtensions.AddSingleton<IFilterService>(serviceCollection, filterService);
      IInitialSynchronizationAnalyticsService initialSynchronizationAnalyticsService = new InitialSynchronizationAnalyticsService((IGoogleAnalyticsClient) googleAnalyticsClient);
      ServiceCollectionServiceExtensions.AddSingleton<IInitialSynchronizationAnalyticsService>(serviceCollection, initialSynchronizationAnalyticsService);
      // From here to the InitialSynchronizationService registration, only the top-level service is
      // registered. The pair synchronizer, sorter, subset finders, guard and hierarchy links
      // service are reachable only through it. The Jira-to-TFS and TFS-to-Jira services share the
      // pair synchronizer, the guard and the hierarchy links service.
      InitialSynchronizationPairSynchronizer initialSynchronizationPairSynchronizer = new InitialSynchronizationPairSynchronizer(jiraService, tfsService, (ISyncProfileService) syncProfileService, filterService, (ICommentSynchronizationService) commentSynchronizationService, synchronizationFactory, (IJiraSourceFactory) jiraSourceFactory, tfsLinksFilter, (IAuthenticationFactory) basicAuthenticationFactory, remoteLinkPairingService);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.KnownHierarchyLinksService knownHierarchyLinksService = new ZaldaLor.Synchronizer.Tfs4jira2.Services.KnownHierarchyLinksService();
      // The sorter is shared by the Jira and TFS subset finders.
      InitialSyncItemsSorter initialSyncItemsSorter = new InitialSyncItemsSorter(configService);
      StatefulInitialJiraIssueSubsetFinder statefulInitialJiraIssueSubsetFinder = new StatefulInitialJiraIssueSubsetFinder(jiraService, initialSyncItemsSorter);
      // The same guard instance is later given to SingleSynchronizationCycleFactory, so initial
      // and periodic synchronization use one object.
      SynchronizationWithoutFiltersGuard synchronizationWithoutFiltersGuard = new SynchronizationWithoutFiltersGuard(configService);
      InitialSynchronizationJiraToTfsService initialSynchronizationJiraToTfsService = new InitialSynchronizationJiraToTfsService(jiraService, tfsService, synchronizationService, initialSyncLogService, filterService, fieldMapperToTfs, initialSynchronizationPairSynchronizer, initialSynchronizationAnalyticsService, iAnalytics, commentPairingService, attachmentPairingService, remoteLinkPairingService, statefulInitialJiraIssueSubsetFinder, synchronizationWithoutFiltersGuard, knownHierarchyLinksService);
      StatefulInitialTfsItemSubsetFinder statefulInitialTfsItemSubsetFinder = new StatefulInitialTfsItemSubsetFinder(initialSyncItemsSorter, tfsFieldMetaSourceFactory, configService);
      InitialSynchronizationTfsToJiraService initialSynchronizationTfsToJiraService = new InitialSynchronizationTfsToJiraService(jiraService, tfsService, synchronizationService, initialSyncLogService, filterService, fieldMapperToJira, tfsSynchronizedIssueCaster, initialSynchronizationPairSynchronizer, initialSynchronizationAnalyticsService, iAnalytics, attachmentPairingService, remoteLinkPairingService, statefulInitialTfsItemSubsetFinder, synchronizationWithoutFiltersGuard, knownHierarchyLinksService);
      // The top-level initial sync service receives both direction services along with profile,
      // license, analytics and configuration services.
      InitialSynchronizationService initialSynchronizationService = new InitialSynchronizationService(syncProfileService, licenseService, initialSynchronizationAnalyticsService, configService, initialSynchronizationJiraToTfsService, initialSynchronizationTfsToJiraService);
      ServiceCollectionServiceExtensions.AddSingleton<IInitialSynchronizationService>(serviceCollection, (IInitialSynchronizationService) initialSynchronizationService);
      // These registrations give only a type, so the container constructs each one through its
      // constructor on first request and keeps that singleton. None of the locals above are used
      // for them.
      ServiceCollectionServiceExtensions.AddSingleton<MailNotificationsAnalyticsService>(serviceCollection);
      ServiceCollectionServiceExtensions.AddSingleton<SmtpConfigurationRepository>(serviceCollection);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.HtmlToStepsConverter>(serviceCollection);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Repositories.UserMappingRepository>(serviceCollection);
      ServiceCollectionServiceExtensions.AddSingleton<ZaldaLor.Synchronizer.Tfs4jira2.Repositories.UserMappingsConfigurationRepository>(serviceCollection);
      UserEmailMappingStrategy userEmailMappingStrategy = new UserEmailMappingStrategy();
      ServiceCollectionServiceExtensions.AddSingleton<UserEmailMappingStrategy>(serviceCollection, userEmailMappingStrategy);
      ICustomFieldForSyncProfileRetriever customFieldForSyncProfileRetriever = new CustomFieldForSyncProfileRetriever();
      ServiceCollectionServiceExtensions.AddSingleton<ICustomFieldForSyncProfileRetriever>(serviceCollection, customFieldForSyncProfileRetriever);
      // The Jira fields source reads through JiraService plus the custom field retriever.
      IJiraFieldsSource jiraFieldsSource = new JiraFieldsSource(jiraService, customFieldForSyncProfileRetriever);
      ServiceCollectionServiceExtensions.AddSingleton<IJiraFieldsSource>(serviceCollection, jiraFieldsSource);
      // The single-cycle factory collects the services one periodic cycle needs;
      // PeriodicSynchronizer uses it.
      SingleSynchronizationCycleFactory singleSynchronizationCycleFactory = new SingleSynchronizationCycleFactory(synchronizationService, tfsService, jiraService, filterService, syncProfileService, commentSynchronizationService, synchronizationFactory, subtaskSynchronizationService, fieldMapperToTfs, fieldMapperToJira, jiraSourceFactory, tfsLinksFilter, iAnalytics, basicAuthenticationFactory, remoteLinkPairingService, synchronizationWithoutFiltersGuard);
      InitialSynchronizer initialSynchronizer = new InitialSynchronizer(initialSynchronizationService);
      // PeriodicSynchronizer gets a separate DefaultSystemClock, not the shared defaultSystemClock.
      PeriodicSynchronizer periodicSynchronizer = new PeriodicSynchronizer((ISystemClock) new DefaultSystemClock(), realtimeSynchronizationAnalyticsService, singleSynchronizationCycleFactory, (ISynchronizationService) synchronizationService);
      LoggingEventRepository loggingEventRepository = new LoggingEventRepository();
      ServiceCollectionServiceExtensions.AddSingleton<LoggingEventRepository>(serviceCollection, loggingEventRepository);
      // One Delayer is shared by every worker created below.
      IDelay delayer = new Delayer();
      ServiceCollectionServiceExtensions.AddSingleton<IDelay>(serviceCollection, delayer);
      // SynchronizationWorker holds both the initial and the periodic synchronizer, neither of
      // which is registered itself.
      SynchronizationWorker synchronizationWorker = new SynchronizationWorker(syncProfileService, initialSynchronizer, periodicSynchronizer, licenseService, synchronizationContextFactory, jiraService, delayer);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) synchronizationWorker);
      // The repository scanning and check-in scanning workers share the same
      // CheckinsScanningService; only the check-in worker also takes configuration.
      RepositoryScanningWorker repositoryScanningWorker = new RepositoryScanningWorker(checkinsScanningService, delayer);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) repositoryScanningWorker);
      CheckinsScanningWorker checkinsScanningWorker = new CheckinsScanningWorker(checkinsScanningService, configService, delayer);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) checkinsScanningWorker);
      // MailNotificationWorker drives this instance, which is built from the shared buffer, the
      // logging event repository and a new SmtpConfigurationRepository.
      MailNotificationService mailNotificationService = new MailNotificationService(loggingEventsBuffer, loggingEventRepository, new SmtpConfigurationRepository(), configService);
      ServiceCollectionServiceExtensions.AddSingleton<MailNotificationService>(serviceCollection);
      MailNotificationWorker mailNotificationWorker = new MailNotificationWorker(mailNotificationService, delayer);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) mailNotificationWorker);
      // Profile health is composed from a Jira check on basic authentication and a TFS check on
      // the projects and collection source factories.
      JiraHealth jiraHealth = new JiraHealth((IAuthenticationFactory) basicAuthenticationFactory);
      ServiceCollectionServiceExtensions.AddSingleton<JiraHealth>(serviceCollection, jiraHealth);
      TfsProjectsSourceFactory tfsProjectsSourceFactory = new TfsProjectsSourceFactory(tfsRestConnectionFactory, tfsSoapConnectionFactory);
      ServiceCollectionServiceExtensions.AddSingleton<TfsProjectsSourceFactory>(serviceCollection, tfsProjectsSourceFactory);
      TfsHealth tfsHealth = new TfsHealth(tfsProjectsSourceFactory, tfsProjectCollectionSourceFactory, tfsSoapConnectionFactory);
      ServiceCollectionServiceExtensions.AddSingleton<TfsHealth>(serviceCollection, tfsHealth);
      ProfileHealth profileHealth = new ProfileHealth(jiraHealth, tfsHealth);
      ServiceCollectionServiceExtensions.AddSingleton<ProfileHealth>(serviceCollection, profileHealth);
      // The objects from here to ProfilesService form the profile configuration API. Most are
      // plain locals; only a few, such as ProfileConfigurationMapper and ProfilesService, are
      // registered.
      MigrationTokenProvider migrationTokenProvider = new MigrationTokenProvider();
      SynchronizationDirectionWithDoNotSyncMapper directionWithDoNotSyncMapper = new SynchronizationDirectionWithDoNotSyncMapper();
      SynchronizationDirectionMapper directionMapper = new SynchronizationDirectionMapper();
      // This UserMappingRepository local is shared by UsersService, ProfilesService and
      // SendAllProfilesService.
      UserMappingRepository repository = new UserMappingRepository();
      SyncProfileFactory syncProfileFactory = new SyncProfileFactory();
      // Item types and statuses use the plain direction mapper; subtasks and fields use the
      // WithDoNotSync variant.
      ItemTypesService itemTypesService = new ItemTypesService((ISyncProfileService) syncProfileService, directionMapper);
      LinksService linksService = new LinksService((ISyncProfileService) syncProfileService, itemsLinkingConfigurationService);
      StatusesService statusesService = new StatusesService((ISyncProfileService) syncProfileService, directionMapper);
      SubtasksService subtasksService = new SubtasksService((ISyncProfileService) syncProfileService, directionWithDoNotSyncMapper);
      FieldsService fieldsService = new FieldsService((ISyncProfileService) syncProfileService, directionWithDoNotSyncMapper);
      UserMappingsConfigurationRepository configurationRepository = new UserMappingsConfigurationRepository();
      UsersService usersService = new UsersService((ISyncProfileService) syncProfileService, jiraUsersProvider, repository, configurationRepository);
      FiltersMapper filtersMapper = new FiltersMapper();
      // FiltersService combines the filter mapper, the filter query test service and the connector
      // factory.
      FiltersService filtersService = new FiltersService((ISyncProfileService) syncProfileService, filtersMapper, filterQueryTestService, tfsConnectorFactory, configService);
      HierarchyService hierarchyService = new HierarchyService();
      ValueMappingMapper valueMappingMapper = new ValueMappingMapper();
      StatusValueMappingMapper statusValueMappingMapper = new StatusValueMappingMapper();
      // Four generic mapping configuration mappers pair each action type with its DTO. The status
      // one uses StatusValueMappingMapper, and the other three share one ValueMappingMapper.
      MappingConfigurationMapper<ItemTypeAction, ValueMappingDto> itemTypeMappingConfigurationMapper = new MappingConfigurationMapper<ItemTypeAction, ValueMappingDto>(valueMappingMapper);
      MappingConfigurationMapper<ValuesAction, ValueMappingDto> valuesMappingConfigurationMapper = new MappingConfigurationMapper<ValuesAction, ValueMappingDto>(valueMappingMapper);
      MappingConfigurationMapper<StatusAction, StatusValueMappingDto> statusMappingConfigurationMapper = new MappingConfigurationMapper<StatusAction, StatusValueMappingDto>(statusValueMappingMapper);
      MappingConfigurationMapper<SubtasksAction, ValueMappingDto> subtasksMappingConfigurationMapper = new MappingConfigurationMapper<SubtasksAction, ValueMappingDto>(valueMappingMapper);
      // ProfileConfigurationMapper builds its sub-mappers inline, reusing the mapping
      // configuration mappers above and jqlFilterTranslation. It is registered and is also passed
      // to ProfilesService and SendAllProfilesService.
      ProfileConfigurationMapper profileConfigurationMapper = new ProfileConfigurationMapper((IJiraConfigurationMapper)new JiraConfigurationMapper(), (ITfsConfigurationMapper)new TfsConfigurationMapper(), (IHierarchyMapper)new HierarchyMapper(), (IItemTypesMappingMapper)new ItemTypesMappingMapper(directionMapper, itemTypeMappingConfigurationMapper), (IFieldsMappingMapper)new FieldsMappingMapper(directionWithDoNotSyncMapper, valuesMappingConfigurationMapper), (IStatusMappingMapper)new StatusMappingMapper(directionMapper, statusMappingConfigurationMapper), (IFiltersMapper)new FiltersMapper(), (ISubtaskMappingMapper)new SubtaskMappingMapper(directionWithDoNotSyncMapper, subtasksMappingConfigurationMapper), (ILinksMappingMapper)new LinksMappingMapper(), (IJqlFilterTranslation)jqlFilterTranslation);
      ServiceCollectionServiceExtensions.AddSingleton<ProfileConfigurationMapper>(serviceCollection, profileConfigurationMapper);
      SynchronizationDirectionWithDoNotSyncMapper doNotSyncMapper = new SynchronizationDirectionWithDoNotSyncMapper();
      UsersMappingMapper usersMappingMapper = new UsersMappingMapper();
      ActiveDirectoryProfileConfigurationService activeDirectoryProfileConfigurationService = new ActiveDirectoryProfileConfigurationService(tfsIdentityCaster);
      ServiceCollectionServiceExtensions.AddSingleton<IActiveDirectoryProfileConfigurationService>(serviceCollection, (IActiveDirectoryProfileConfigurationService) activeDirectoryProfileConfigurationService);
      // ProfilesService gathers every profile section service and mapper built above;
      // OnDemandGetProfilesService receives it too.
      ProfilesService profilesService = new ProfilesService((ISyncProfileService) syncProfileService, repository, syncProfileFactory, itemTypesService, linksService, statusesService, subtasksService, fieldsService, usersService, filtersService, hierarchyService, profileConfigurationMapper, usersMappingMapper, doNotSyncMapper, activeDirectoryProfileConfigurationService);
      ServiceCollectionServiceExtensions.AddSingleton<ProfilesService>(serviceCollection, profilesService);
      // The on-demand command source, error service, echo service and acknowledge service all
      // carry the synchronizer id read in the constructor.
      ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands.OnDemandCommandSource onDemandCommandSource = new ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands.OnDemandCommandSource(synchronizerId, jsonServiceWrapper);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.OnDemandErrorService onDemandErrorService = new ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.OnDemandErrorService(synchronizerId);
      IConfigurationExportService configurationExportService = (IConfigurationExportService) new ConfigurationExportService(syncProfileService);
      ServiceCollectionServiceExtensions.AddSingleton<IConfigurationExportService>(serviceCollection, configurationExportService);
      RepositoryProjectRepo repositoryProjectRepo = new RepositoryProjectRepo();
      ServiceCollectionServiceExtensions.AddSingleton<IRepositoryProjectRepo>(serviceCollection, (IRepositoryProjectRepo) repositoryProjectRepo);
      // RepositoryProjectService uses check-in scanning, the git client and its repository;
      // RepositoryProjectsUpdateWorker drives it.
      RepositoryProjectService repositoryProjectService = new RepositoryProjectService(checkinsScanningService, (ITfsGitClient) tfsGitClient, (IRepositoryProjectRepo) repositoryProjectRepo);
      ServiceCollectionServiceExtensions.AddSingleton<RepositoryProjectService>(serviceCollection, repositoryProjectService);
      RepositoryProjectsUpdateWorker repositoryProjectsUpdateWorker = new RepositoryProjectsUpdateWorker(repositoryProjectService, delayer, configService);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) repositoryProjectsUpdateWorker);
      // MigrationService is shared by OnDemandGetProfilesService and OnDemandProbingService, and
      // migrationTokenProvider is given to both MigrationService and the probing service.
      MigrationService migrationService = new MigrationService(applicationSettingsService, jsonServiceWrapper, migrationTokenProvider, cryptoService, basicAuthenticationFactory);
      ServiceCollectionServiceExtensions.AddSingleton<IMigrationService>(serviceCollection, (IMigrationService) migrationService);
      // Only the acknowledge service uses the retrying wrapper; the other on-demand services use
      // jsonServiceWrapper directly.
      JsonRetryableServiceWrapper jsonRetryableServiceWrapper = new JsonRetryableServiceWrapper(jsonServiceWrapper);
      ProfileMigrationAcknowledgeService profileMigrationAcknowledgeService = new ProfileMigrationAcknowledgeService(synchronizerId, jsonRetryableServiceWrapper);
      OnDemandGetProfilesService onDemandGetProfilesService = new OnDemandGetProfilesService(applicationSettingsService, migrationService, syncProfileService, profilesService, jsonServiceWrapper, profileMigrationAcknowledgeService);
      SendAllProfilesService sendAllProfilesService = new SendAllProfilesService(syncProfileService, repository, profileConfigurationMapper, synchronizerId, jsonServiceWrapper, usersMappingMapper);
      ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands.OnDemandEchoService onDemandEchoService = new ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands.OnDemandEchoService(synchronizerId);
      // The probing service combines the command source with the echo, error, profile sending,
      // profile fetching and migration services. Its worker is the last IWorker registered.
      OnDemandProbingService onDemandProbingService = new OnDemandProbingService(onDemandCommandSource, onDemandEchoService, onDemandErrorService, sendAllProfilesService, onDemandGetProfilesService, migrationService, migrationTokenProvider);
      OnDemandProbingWorker onDemandProbingWorker = new OnDemandProbingWorker(onDemandProbingService, delayer);
      ServiceCollectionServiceExtensions.AddSingleton<IWorker>(serviceCollection, (IWorker) onDemandProbingWorker);
      // Closes the dependency cycles between JiraService, TfsService, the transitioner,
      // SynchronizationService, SyncProfileService and FilterQueryTestService by assigning
      // properties once every object exists. None of these objects can use these properties during
      // construction, and any new mutual reference between them has to be set here too.
      jiraService.TfsService = tfsService;
      jiraService.ProfileService = syncProfileService;
      jiraService.SynchronizationService = synchronizationService;
      jiraService.SubtasksSynchronizer = subtaskSynchronizationService;
      tfsService.TfsWorkItemTransitionerService = tfsWorkItemTransitionerService;
      tfsService.JiraService = jiraService;
      tfsService.SynchronizationService = synchronizationService;
      tfsService.SubtasksSynchronizer = subtaskSynchronizationService;
      tfsWorkItemTransitionerService.TfsService = tfsService;
      synchronizationService.JiraService = jiraService;
      synchronizationService.TfsService = tfsService;
      synchronizationService.ProfileService = syncProfileService;
      syncProfileService.SynchronizationService = synchronizationService;
      syncProfileService.JiraService = jiraService;
      syncProfileService.ProfileConfigurationAnalyticsService = profileConfigurationAnalyticsService;
      filterQueryTestService.JiraService = jiraService;
      // Static assignment: the logging appender writes through this LogService for the whole
      // process once the resolver has been constructed.
      LogServiceAppender.LogService = logService;
    }

    /// <summary>
    /// Wraps a delegate that builds a new InstanceInfo from the captured synchronizer id and
    /// BuildInfo.Version each time it is invoked.
    /// </summary>
    private static IInstanceInfoProvider CreateInstanceInfoProvider(Guid synchronizerId)
    {
      return (IInstanceInfoProvider) new InstanceInfoProvider((Func<InstanceInfo>) (() => new InstanceInfo(synchronizerId, BuildInfo.Version)));
    }

    /// <summary>
    /// Keeps one scope per HTTP request by storing it in HttpContext.Current.Items under a fixed
    /// key. The first scoped lookup in a request creates the scope and later lookups reuse it, so
    /// scoped resolution needs a current HTTP context.
    /// </summary>
    private IDependencyScope GetOrCreateDependencyScope()
    {
      IDependencyScope dependencyScope = HttpContext.Current.Items["ScopedDependencyResolver"] as IDependencyScope;
      // Assigns and stores in one expression, so the scope just created is both cached for the
      // request and returned.
      if (dependencyScope == null)
        HttpContext.Current.Items["ScopedDependencyResolver"] = (object) (dependencyScope = (IDependencyScope) this.BeginScope());
      return dependencyScope;
    }

    /// <summary>
    /// Scoped types are answered by the request scope, and everything else by the root provider.
    /// For a type with no registration, the root provider returns null instead of throwing.
    /// </summary>
    public object GetService(Type serviceType)
    {
      if (this.scopedTypes.Contains(serviceType))
        return this.GetOrCreateDependencyScope().GetService(serviceType);
      return this.serviceProvider.GetService(serviceType);
    }

    /// <summary>
    /// Same routing as GetService. From the root, an unregistered type yields an empty sequence,
    /// and a type registered several times, such as IWorker, yields every registration in the order
    /// it was added.
    /// </summary>
    public IEnumerable<object> GetServices(Type serviceType)
    {
      if (this.scopedTypes.Contains(serviceType))
        return this.GetOrCreateDependencyScope().GetServices(serviceType);
      return (IEnumerable<object>) Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetServices(this.serviceProvider, serviceType);
    }

    /// <summary>
    /// Creates a fresh child scope from the root on every call and wraps it in
    /// ScopedDependencyResolver. Singletons stay shared, while scoped services are created once per
    /// scope.
    /// </summary>
    public IDependencyScope BeginScope()
    {
      return (IDependencyScope) new ScopedDependencyResolver(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.CreateScope(this.serviceProvider));
    }

    /// <summary>
    /// Releases nothing here; the root provider and the instances registered in AddServices stay
    /// alive.
    /// </summary>
    public void Dispose()
    {
    }
  }
}
