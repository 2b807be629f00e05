/*
 * Returns a stored mapping's Id, its Jira key and display name, and the TFS display name as both
 * key and value.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api
{
    public class UserMappingResponse
    {
        public int Id { get; set; }
        public string JiraUserKey { get; set; }
        public string JiraUserValue { get; set; }
        public string TfsUserKey { get; set; }
        public string TfsUserValue { get; set; }
    }
}
