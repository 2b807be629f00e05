/*
 * Users list that also reports how many pairs the bulk email mapping produced.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO
{
    using System.Collections.Generic;

    public class AllUsersMappedByEmail : AllUsers
    {
        /// <summary>
        /// Count of mapped users
        /// </summary>
        public readonly int MappedUsersCounter;

        /// <summary>
        /// The counter is stored as given; nothing here checks it against Mappings.
        /// </summary>
        public AllUsersMappedByEmail(
            IReadOnlyCollection<UserMappingResponse> mappings, 
            IReadOnlyCollection<UserToMap> tfsUsers, 
            IReadOnlyCollection<UserToMap> jiraUsers, 
            int mappedUsersCounter) 
            : base(mappings, tfsUsers, jiraUsers)
        {
            this.MappedUsersCounter = mappedUsersCounter;
        }
    }
}
