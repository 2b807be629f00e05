using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Synchronizer.WebApi.Contracts.Enums;

namespace Synchronizer.WebApi.Contracts
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UsersMapping
    {
        public DefaultBehaviour<UsersAction> JiraDefaultActionOrUser { get; set; }

        public DefaultBehaviour<UsersAction> TfsDefaultActionOrUser { get; set; }

        public IEnumerable<UserPair> Mapping { get; set; }
    }

    /// <summary>
    /// JiraUser is the account id on Jira Cloud and the username on a Jira server; TfsUser is the
    /// TFS display name.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UserPair
    {
        public string JiraUser { get; set; }

        public string TfsUser { get; set; }
    }
}
