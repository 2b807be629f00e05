/*
 * Carries Jira and TFS user keys and display values for adding a mapping or setting defaults.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api
{
    public class UserMappingRequest
    {
        public string JiraUserKey { get; set; }
        public string JiraUserValue { get; set; }
        public string TfsUserKey { get; set; }
        public string TfsUserValue { get; set; }
    }
}
