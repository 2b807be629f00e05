/*
 * Copies the profile's hierarchy settings into the API hierarchy section: sync on or off, the
 * default Jira link type, whether that link is inverted, and the epic-link option.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class HierarchyMapper : IHierarchyMapper
    {
        public Hierarchy Map(SyncProfile syncProfile)
        {
            return new Hierarchy
            {
                JiraDefaultLinkType = syncProfile.HierarchyJiraLinkType,
                IsJiraDefaultLinkTypeInverted = syncProfile.HierarchyJiraLinkIsInverted,
                Enabled = syncProfile.HierarchySyncIsOn,
                UseEpicLinks = syncProfile.HierarchyUseEpicLinks
            };
        }
    }
}
