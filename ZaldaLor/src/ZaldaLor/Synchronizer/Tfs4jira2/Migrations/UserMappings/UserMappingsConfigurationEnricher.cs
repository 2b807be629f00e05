/*
 * Fills in Jira user data for a user-mappings configuration and saves the results through the two
 * repositories. Enrich first handles the configuration's stored user mappings that still lack key
 * data, saving each one after it is enriched. Then, only when the configuration reports that its
 * Jira defaults need enriching, it fills the defaults. A special default value is copied to all
 * default fields as it is. Any other default is resolved through a temporary UserMapping that goes
 * through the same UserMappingEnricher, and the configuration is then saved.
 */
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Migrations.UserMappings
{
    public class UserMappingsConfigurationEnricher
    {
        private readonly UserMappingRepository userMappingRepository;
        private readonly UserMappingsConfigurationRepository userMappingsConfigurationRepository;
        private readonly UserMappingEnricher userMappingEnricher;

        public UserMappingsConfigurationEnricher(UserMappingRepository userMappingRepository, JiraUsersProvider jiraUsersProvider, UserMappingsConfigurationRepository userMappingsConfigurationRepository)
        {
            this.userMappingRepository = userMappingRepository;
            this.userMappingsConfigurationRepository = userMappingsConfigurationRepository;
            // The enricher is created here rather than injected, so it always uses the same users
            // provider as this class.
            this.userMappingEnricher = new UserMappingEnricher(jiraUsersProvider);
        }

        public void Enrich(SynchronizationProfile synchronizationProfile, UserMappingsConfiguration userMappingsConfiguration)
        {
            EnrichUserMappings(synchronizationProfile, userMappingsConfiguration);
            if (userMappingsConfiguration.RequiresJiraDefaultsEnriching(synchronizationProfile))
            {
                EnrichJiraDefaultValues(synchronizationProfile, userMappingsConfiguration);
            }
        }

        public UserMappingsConfiguration EnrichJiraDefaultValues(SynchronizationProfile synchronizationProfile,
            UserMappingsConfiguration userMappingsConfiguration)
        {
            if (userMappingsConfiguration.IsJiraDefaultTheSpecialValue)
            {
                userMappingsConfiguration.AssignToAllJiraDefaultsSameValue(userMappingsConfiguration.DefaultJiraUsername);
            }
            else
            {
                // This mapping is never saved; it exists only so the default username can reuse
                // UserMappingEnricher's lookup and fallback.
                var unenrichedDefaultMapping = new UserMapping { JiraUsername = userMappingsConfiguration.DefaultJiraUsername };
                var enrichedDefaultMapping = userMappingEnricher.Enrich(synchronizationProfile, unenrichedDefaultMapping);

                // If the lookup fails, the default display name becomes the default username and
                // the account id stays as the new UserMapping left it.
                SetJiraDefaultsFromMapping(userMappingsConfiguration, enrichedDefaultMapping);
            }

            userMappingsConfigurationRepository.Save(userMappingsConfiguration);

            return userMappingsConfiguration;
        }

        public void EnrichUserMappings(SynchronizationProfile synchronizationProfile, UserMappingsConfiguration userMappingsConfiguration)
        {
            var userMappings = userMappingRepository.GetAll(userMappingsConfiguration.Id);

            GetUserMappingsRequiringEnriching(synchronizationProfile.JiraIsCloud, userMappings).ForEach(mapping =>
            {
                var enrichedMapping = userMappingEnricher.Enrich(synchronizationProfile, mapping);
                userMappingRepository.Save(userMappingsConfiguration.Id, enrichedMapping);
            });
        }

        /// <summary>
        /// On Jira Cloud, a mapping is selected when its account id is null or empty; otherwise,
        /// when its display name is null or empty. Example: on a non-Cloud profile, a mapping with
        /// display name "John" but no account id is skipped.
        /// </summary>
        public IList<UserMapping> GetUserMappingsRequiringEnriching(bool isJiraCloud, IList<UserMapping> userMappings)
        {
            if (isJiraCloud)
            {
                return userMappings.Filter(mapping => string.IsNullOrEmpty(mapping.JiraAccountId)).ToList();
            }
            return userMappings.Filter(mapping => string.IsNullOrEmpty(mapping.JiraDisplayName)).ToList();
        }

        /// <summary>
        /// Copies all three values, including the username, which the enricher may have replaced
        /// with the provider's value.
        /// </summary>
        public void SetJiraDefaultsFromMapping(UserMappingsConfiguration userMappingsConfiguration, UserMapping userMapping)
        {
            userMappingsConfiguration.DefaultJiraAccountId = userMapping.JiraAccountId;
            userMappingsConfiguration.DefaultJiraDisplayName = userMapping.JiraDisplayName;
            userMappingsConfiguration.DefaultJiraUsername = userMapping.JiraUsername;
        }
    }
}
