/*
 * Connection settings of a profile, sent and read as camel-cased JSON through Newtonsoft
 * attributes. They cover the Jira and TFS endpoints, the directory that supplies a custom user
 * name attribute, and the user and password pairs used to change a profile's logins.
 * ProfileConfigurationRequest.FromResponse builds fresh JiraConfiguration and TfsConfiguration
 * objects and takes User and Password from its arguments.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Synchronizer.WebApi.Contracts
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class JiraConfiguration
    {
        public string Url { get; set; }

        public string User { get; set; }

        /// <summary>
        /// In a request built by FromResponse this holds the Jira token, and User holds the Jira
        /// email.
        /// </summary>
        public string Password { get; set; }

        public string Project { get; set; }

        /// <summary>
        /// FromResponse sets this to false when the response has no Jira setup.
        /// </summary>
        public bool IsCloud { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TfsConfiguration
    {
        public string Url { get; set; }

        public string Domain { get; set; }

        public string User { get; set; }

        /// <summary>
        /// FromResponse copies the other TFS settings from the response and takes this value from
        /// its tfsPassword argument.
        /// </summary>
        public string Password { get; set; }

        public string CollectionId { get; set; }

        public string Project { get; set; }

        /// <summary>
        /// As with Jira, a missing TFS setup gives false in FromResponse.
        /// </summary>
        public bool IsCloud { get; set; }
    }

    /// <summary>
    /// The directory used to read a custom user name attribute of TFS users.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ActiveDirectoryConfiguration
    {
        public bool UseCustomUserNameAttribute { get; set; }

        public string ActiveDirectoryServer { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string AttributeName { get; set; }
    }

    /// <summary>
    /// New credentials of a profile; a side left null keeps its stored credentials.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UpdateConnectionsCredentialsRequest
    {
        public ConnectionCredentials JiraConnectionCredentials { get; set; }

        public ConnectionCredentials TfsConnectionCredentials { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ConnectionCredentials
    {
        public string User { get; set; }

        public string Password { get; set; }
    }
}
