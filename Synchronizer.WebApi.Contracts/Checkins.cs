using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Synchronizer.WebApi.Contracts
{
    /// <summary>
    /// Check-in scanning setup: the Jira it reports to, the key its results are ciphered with and
    /// the repositories to scan.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CheckinsConfigurationRequest
    {
        public string JiraUrl { get; set; }

        public string Password { get; set; }

        public TfsRepositoryRequest[] Repositories { get; set; }
    }

    /// <summary>
    /// A repository to scan. GitStartDate is "yyyy-MM-dd HH:mm:ss" or empty.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TfsRepositoryRequest
    {
        public string Url { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public string Domain { get; set; }

        public string Folder { get; set; }

        public string Collection { get; set; }

        public string Project { get; set; }

        public bool IsGitRepo { get; set; }

        public string GitRepoName { get; set; }

        public string GitProject { get; set; }

        public long StartRevision { get; set; }

        public int ScanSize { get; set; }

        public int MaxScannedFiles { get; set; }

        public bool AllRepositories { get; set; }

        public string GitStartDate { get; set; }

        public bool TfsHosted { get; set; }
    }

    /// <summary>
    /// A stored repository as returned; it carries no password.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TfsRepositoryResponse
    {
        public string Guid { get; set; }

        public string Url { get; set; }

        public string Domain { get; set; }

        public string User { get; set; }

        public string Folder { get; set; }

        public string Collection { get; set; }

        public string Project { get; set; }

        public int StartRevision { get; set; }

        public int ScanSize { get; set; }

        public int MaxScannedFiles { get; set; }

        public bool IsGitRepo { get; set; }

        public string GitRepoName { get; set; }

        public string GitProject { get; set; }

        public string GitStartDate { get; set; }

        public bool TfsHosted { get; set; }

        public bool AllRepositories { get; set; }
    }
}
