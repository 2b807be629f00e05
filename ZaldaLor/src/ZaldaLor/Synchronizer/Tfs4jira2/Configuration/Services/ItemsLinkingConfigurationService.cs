/*
 * Reads and edits the link-type mappings kept for a synchronization profile, and lists the link
 * types Jira and TFS offer. Each database method opens its own context and disposes it on return.
 * They all go through GetItemsLinkingConfigurationFromContext, which finds the stored profile by
 * Guid (404 if absent) and uses its first linking configuration, creating and saving an empty one
 * when there is none. Adding a mapping is refused with 409 when it shares a link type with an
 * existing one. Copying works on in-memory profiles and saves nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services
{
    public class ItemsLinkingConfigurationService : IItemsLinkingConfigurationService
    {
        /// <summary>
        /// Both factories are required; the constructor throws ArgumentNullException if either is
        /// null.
        /// </summary>
        private readonly IJiraSourceFactory _jiraSourceFactory;
        private readonly TfsLinkTypesViewSourceFactory _tfsLinkTypesViewSourceFactory;

        public ItemsLinkingConfigurationService(
            IJiraSourceFactory jiraSourceFactory,
            TfsLinkTypesViewSourceFactory tfsLinkTypesViewSourceFactory)
        {
            _jiraSourceFactory = jiraSourceFactory ?? throw new ArgumentNullException(nameof(jiraSourceFactory));
            _tfsLinkTypesViewSourceFactory = tfsLinkTypesViewSourceFactory ?? throw new ArgumentNullException(nameof(tfsLinkTypesViewSourceFactory));
        }

        /// <summary>
        /// Reading can write: a profile with no linking configuration gets one saved. The result is
        /// tracked by a context that is disposed on return, so later edits to it are not saved by
        /// this call.
        /// </summary>
        public ItemsLinkingConfiguration GetItemsLinkingConfiguration(SyncProfile syncProfile)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                return GetItemsLinkingConfigurationFromContext(syncProfile, dbContext);
            }
        }

        /// <summary>
        /// The configuration is loaded into the same context that saves, so adding to its
        /// LinkTypesMappings is what gets persisted. The conflict check runs before Add, so a
        /// rejected mapping never reaches SaveChanges.
        /// </summary>
        public ItemsLinkTypesMapping AddLinksTypeMapping(SyncProfile syncProfile,
            ItemsLinkTypesMapping newLinkTypesMapping)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                ItemsLinkingConfiguration itemsLinkingConfiguration =
                    GetItemsLinkingConfigurationFromContext(syncProfile, dbContext);

                AssertMappingWillNotInterfereWithExistingMappings(newLinkTypesMapping, itemsLinkingConfiguration);
                itemsLinkingConfiguration.LinkTypesMappings.Add(newLinkTypesMapping);
                dbContext.SaveChanges();

                return newLinkTypesMapping;
            }
        }

        public void DeleteLinksTypeMapping(int linkTypesMappingId)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                var mappingToRemove = dbContext.ItemsLinkTypesMappings
                    .FirstOrDefault(mapping => mapping.Id == linkTypesMappingId);

                // An unknown id is ignored: nothing is removed, nothing is saved and no error is
                // raised.
                if (mappingToRemove != null)
                {
                    dbContext.ItemsLinkTypesMappings.Remove(mappingToRemove);
                    dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// The cancellation token reaches only the TFS query; the Jira call does not take it. The
        /// TFS sequence is materialized with ToList so the tuple holds a list.
        /// </summary>
        public Tuple<IList<JiraSource.JiraLinkTypeWithLabels>, IList<TfsLinkTypeWithLabels>>
            GetAvailableValues(SynchronizationProfile synchronizationProfile, System.Threading.CancellationToken cancellationToken)
        {
            IList<JiraSource.JiraLinkTypeWithLabels> availableJiraItemsLinkTypes = _jiraSourceFactory
                .CreateJiraSource()
                .GetAvailableItemsLinkTypes(synchronizationProfile);

            var availableTfsItemsLinkTypes = _tfsLinkTypesViewSourceFactory
                .GetLinkTypesViewSource(synchronizationProfile)
                .GetAvailableItemsLinkTypes(cancellationToken)
                .ToList();

            return new Tuple<IList<JiraSource.JiraLinkTypeWithLabels>,
                    IList<TfsLinkTypeWithLabels>>(availableJiraItemsLinkTypes,
                availableTfsItemsLinkTypes);
        }

        public IList<JiraSource.JiraLinkTypeWithLabels> GetJiraAvailableValues(SynchronizationProfile synchronizationProfile)
        {
            IList<JiraSource.JiraLinkTypeWithLabels> availableJiraItemsLinkTypes = _jiraSourceFactory
                .CreateJiraSource()
                .GetAvailableItemsLinkTypes(synchronizationProfile);

            return availableJiraItemsLinkTypes;
        }

        public SyncProfile CopyItemsLinkingConfiguration(SyncProfile sourceProfile, SyncProfile targetProfile)
        {
            // The target's collection is replaced, so configurations it held before are dropped
            // from it rather than merged.
            targetProfile.ItemsLinkingConfigurations = new List<ItemsLinkingConfiguration>();

            foreach (var itemsLinkingConfiguration in sourceProfile.ItemsLinkingConfigurations)
            {
                var itemLinkingConfiguration = new ItemsLinkingConfiguration()
                {
                    LinkTypesMappings = new List<ItemsLinkTypesMapping>()
                };

                foreach (var linkTypesMapping in itemsLinkingConfiguration.LinkTypesMappings)
                {
                    // Only the two link types and the direction flag are copied; Id and other
                    // properties stay at their defaults, so the copies are new objects, not shared
                    // ones.
                    var linkingTypesMapping = new ItemsLinkTypesMapping
                    {
                        JiraLinkType = linkTypesMapping.JiraLinkType,
                        TfsLinkType = linkTypesMapping.TfsLinkType,
                        IsLinkDirectionInverted = linkTypesMapping.IsLinkDirectionInverted
                    };

                    itemLinkingConfiguration.LinkTypesMappings.Add(linkingTypesMapping);
                }

                targetProfile.ItemsLinkingConfigurations.Add(itemLinkingConfiguration);
            }

            return targetProfile;
        }

        private ItemsLinkingConfiguration GetItemsLinkingConfigurationFromContext(
            SyncProfile syncProfile,
            SynchronizerDbContext dbContext)
        {
            var profile = GetProfileFromContext(dbContext, syncProfile);

            // Only the first configuration is used; any further ones stay untouched.
            ItemsLinkingConfiguration itemsLinkingConfiguration = profile.ItemsLinkingConfigurations
                .FirstOrDefault();

            // if not exists create a new one
            if (itemsLinkingConfiguration == null)
            {
                itemsLinkingConfiguration = new ItemsLinkingConfiguration();
                profile.ItemsLinkingConfigurations.Add(itemsLinkingConfiguration);
                itemsLinkingConfiguration.LinkTypesMappings = new List<ItemsLinkTypesMapping>();
                // Saving here makes the new configuration persistent, so the next call finds it
                // instead of creating another.
                dbContext.SaveChanges();
            }

            return itemsLinkingConfiguration;
        }

        /// <summary>
        /// A mapping conflicts when it shares either side with an existing one. Example: with Jira
        /// type A mapped to TFS type X, a new (A, Y) or (B, X) is refused with 409 Conflict, while
        /// (B, Y) is accepted; IsLinkDirectionInverted is not compared.
        /// </summary>
        private void AssertMappingWillNotInterfereWithExistingMappings(
            ItemsLinkTypesMapping linkTypesMappingToAdd,
            ItemsLinkingConfiguration itemsLinkingConfiguration)
        {
            if (itemsLinkingConfiguration.LinkTypesMappings.Count(mapping =>
                    mapping.JiraLinkType.Equals(linkTypesMappingToAdd.JiraLinkType) ||
                    mapping.TfsLinkType.Equals(linkTypesMappingToAdd.TfsLinkType)) > 0)
            {
                throw new ConfigurationHttpException(HttpStatusCode.Conflict,
                    $"Cannot add links mapping {linkTypesMappingToAdd}, because it interfers with some existing mapping");
            }
        }

        private SyncProfile GetProfileFromContext(SynchronizerDbContext context, SyncProfile syncProfile)
        {
            // Matching is by Guid, not by the entity Id, so a profile object from outside this
            // context works as the key; absence becomes a 404 ConfigurationHttpException.
            var profile = context.Profiles.FirstOrDefault(storedProfile => storedProfile.Guid.Equals(syncProfile.Guid));

            if (profile == null)
            {
                throw new ConfigurationHttpException(HttpStatusCode.NotFound,
                    $"Synchronization profile with guid {syncProfile.Guid} not found");
            }

            return profile;
        }
    }
}
