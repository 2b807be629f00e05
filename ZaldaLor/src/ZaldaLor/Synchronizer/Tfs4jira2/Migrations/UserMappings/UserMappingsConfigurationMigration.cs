/*
 * Converts synchronization profiles' older value mappings into user mappings configurations, then
 * enriches each profile's existing configuration with Jira user data. Migrate runs the two passes
 * in that order, and each pass builds its own helper from new repositories and the shared
 * JiraUsersProvider. Each pass wraps the work for one profile in a try/catch, so a failing profile
 * is logged and the rest continue. The first pass reads profiles through the injected context; the
 * second opens and disposes a context of its own.
 */
using System.Data.Entity;
using log4net;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders;
using static Microsoft.VisualStudio.Services.Common.EnumerableExtensions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Migrations.UserMappings
{
    public class UserMappingsConfigurationMigration
    {
        private readonly SynchronizerDbContext synchronizerDbContext;
        private readonly JiraUsersProvider jiraUsersProvider;
        private readonly TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory;
        private readonly IConfigService configService;

        public UserMappingsConfigurationMigration(SynchronizerDbContext synchronizerDbContext, JiraUsersProvider jiraUsersProvider, TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory, IConfigService configService)
        {
            this.synchronizerDbContext = synchronizerDbContext;
            this.jiraUsersProvider = jiraUsersProvider;
            // Only tfsFieldMetaSourceFactory and configService are null-checked here; passing null
            // for either throws ArgumentNullException at construction.
            this.tfsFieldMetaSourceFactory = tfsFieldMetaSourceFactory ?? throw new System.ArgumentNullException(nameof(tfsFieldMetaSourceFactory));
            this.configService = configService ?? throw new System.ArgumentNullException(nameof(configService));
        }

        public void Migrate()
        {
            Log.Info("Starting 'ValueMappings to UserMappings' migration");
            // Creation runs first. The enrich step selects profiles by a non-null
            // UserMappingsConfigurationId, so it covers whatever configurations exist when its
            // query runs.
            CreateUserMappingsFromValueMappings(jiraUsersProvider);
            EnrichUserMappingsConfigurations(jiraUsersProvider);
            Log.Info("End of 'ValueMappings to UserMappings' migration");
        }

        private void CreateUserMappingsFromValueMappings(JiraUsersProvider jiraUsersProvider)
        {
            var valueMappingsToUserConfiguration = new ValueMappingsToUserMappingsConfiguration(
                new UserMappingsConfigurationRepository(),
                new UserMappingRepository(),
                jiraUsersProvider,
                tfsFieldMetaSourceFactory,
                configService
            );

            // Only profiles that have no configuration yet and have both a Jira URL and a TFS URL
            // are migrated; all other profiles are skipped without logging.
            synchronizerDbContext.Profiles
                .Filter(syncProfile => syncProfile.UserMappingsConfigurationId == null)
                .Filter(syncProfile => !string.IsNullOrEmpty(syncProfile.JiraUrl) && !string.IsNullOrEmpty(syncProfile.TfsUrl))
                .ForEach(syncProfile =>
                {
                    try
                    {
                        valueMappingsToUserConfiguration.Migrate(syncProfile);
                    }
                    catch (System.Exception e)
                    {
                        Log.Error($"Error occurred when creating UserMappings from ValueMappings for '{syncProfile.Name}' profile", e);
                    }
                });
        }

        private void EnrichUserMappingsConfigurations(JiraUsersProvider jiraUsersProvider)
        {
            var userMappingsConfigurationEnricher = new UserMappingsConfigurationEnricher(new UserMappingRepository(), jiraUsersProvider, new UserMappingsConfigurationRepository());
            // The enumeration inside runs while this context is open, and the context is disposed
            // when enrichment ends.
            using (var dbContext = DbContextProvider.GetContext())
            {
                dbContext.Profiles
                    .Filter(syncProfile => syncProfile.UserMappingsConfigurationId != null)
                    .Include(syncProfile => syncProfile.UserMappingsConfiguration)
                    .ForEach(syncProfile =>
                    {
                        try
                        {
                            // The enricher is given a SynchronizationProfile built from the stored
                            // profile, together with the stored configuration itself.
                            var synchronizationProfile = new SynchronizationProfile(syncProfile);
                            userMappingsConfigurationEnricher.Enrich(synchronizationProfile, syncProfile.UserMappingsConfiguration);
                        }
                        catch (System.Exception e)
                        {
                            Log.Error($"Error occurred when enriching UserMappingsConfiguration(Id={syncProfile.UserMappingsConfigurationId})", e);
                        }
                    });
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(UserMappingsConfigurationMigration));
    }
}
