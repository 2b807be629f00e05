/*
 * Data for the user mapping screen: the saved mappings, the users on each side, and whether bulk
 * mapping by email can be offered.
 */
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO
{
    public class UsersMappingInitialData
    {
        public IReadOnlyCollection<UserMappingResponse> Mappings { get; }
        public IReadOnlyCollection<UserToMap> JiraUsers { get; }
        public IReadOnlyCollection<UserToMap> AzureUsers { get; }
        public bool BulkMappingByEmailAvailable { get; }

        /// <summary>
        /// The constructor only stores its arguments. It checks nothing, so null collections pass
        /// through as given.
        /// </summary>
        public UsersMappingInitialData(
            IReadOnlyCollection<UserMappingResponse> mappings
            , IReadOnlyCollection<UserToMap> jiraUsers
            , IReadOnlyCollection<UserToMap> azureUsers
            , bool bulkMappingByEmailAvailable)
        {
            this.Mappings = mappings;
            this.BulkMappingByEmailAvailable = bulkMappingByEmailAvailable;
            this.JiraUsers = jiraUsers;
            this.AzureUsers = azureUsers;
        }
    }
}
