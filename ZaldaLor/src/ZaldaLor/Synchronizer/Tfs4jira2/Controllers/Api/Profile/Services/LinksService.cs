/*
 * Replaces the link type mappings of a sync profile with those from an API request. Clear deletes
 * every link type mapping found in the stored profile's linking configuration. SetUpInProfile then
 * converts each DTO to an ItemsLinkTypesMapping and adds it through
 * IItemsLinkingConfigurationService.
 */
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public class LinksService : ILinksService
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly IItemsLinkingConfigurationService itemsLinkingConfigurationService;

        public LinksService(ISyncProfileService syncProfileService, IItemsLinkingConfigurationService itemsLinkingConfigurationService)
        {
            this.itemsLinkingConfigurationService = itemsLinkingConfigurationService;
            this.syncProfileService = syncProfileService;
        }

        public void SetUpInProfile(SyncProfile syncProfile, System.Collections.Generic.IReadOnlyCollection<LinksMapping> links)
        {
            Clear(syncProfile);
            // A null collection leaves the profile with no link type mappings.
            if (links == null)
            {
                return;
            }

            links.ForEach(mapping =>
            {
                var linksTypeMapping = new ItemsLinkTypesMapping
                {
                    JiraLinkType = mapping.JiraLinkTypeId,
                    TfsLinkType = mapping.TfsLinkTypeId,
                    IsLinkDirectionInverted = mapping.IsLinkDirectionInverted
                };

               
                itemsLinkingConfigurationService.AddLinksTypeMapping(syncProfile, linksTypeMapping);

            });
        }

        public void Clear(SyncProfile syncProfile)
        {
            var actualProfile = syncProfileService.Get(syncProfile.Guid);

            // A missing linking configuration or mapping list means there is nothing to delete.
            // Mappings are deleted by Id alone, without reference to the profile.
            itemsLinkingConfigurationService.GetItemsLinkingConfiguration(actualProfile)?.LinkTypesMappings?.ForEach(linksMapping =>
                {
                    itemsLinkingConfigurationService.DeleteLinksTypeMapping(linksMapping.Id);
                });
        }
    }
}
