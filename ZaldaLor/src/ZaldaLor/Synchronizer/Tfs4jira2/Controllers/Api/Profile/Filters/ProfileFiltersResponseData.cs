/*
 * Body of the filters GET: the current query filter, the WIQL and JQL parts built from the
 * profile, and the Jira and TFS URL and project.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Filters
{
    public class ProfileFiltersResponseData
    {
        public SynchronizationQueryFilterResponse filtersSynchronization { get; set; }
        public string jqlAppendix { get; set; }
        public string wiqlAppendix { get; set; }
        public string jiraUrl { get; set; }
        public string jiraProject { get; set; }
        public string azureUrl { get; set; }
        public string azureProject { get; set; }
    }
}
