/*
 * Turns a raw Jira issue token into an issue model. When the profile is not Jira Cloud it returns
 * a ServerIssue; otherwise it returns a CloudIssue with a flag saying whether its type is an epic.
 * The epic checker is asked only for Cloud projects whose discovered type is not ServiceDesk;
 * Service Desk issues stay non-epic. All work runs synchronously, and the result comes back as a
 * completed task.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.Hierarchy;
using System;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Services.Jira.Projects;
using ZaldaLor.Synchronizer.Utils.Jira;
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira
{
    public class JiraIssueFactory : IJiraIssueFactory
    {
        private readonly IJiraProjectTypeKeyDiscoverer jiraProjectTypeKeyDiscoverer;
        private readonly IJiraEpicChecker jiraEpicChecker;

        public JiraIssueFactory(IJiraProjectTypeKeyDiscoverer jiraProjectTypeKeyDiscoverer, IJiraEpicChecker jiraEpicChecker)
        {
            this.jiraProjectTypeKeyDiscoverer =
                jiraProjectTypeKeyDiscoverer ?? throw new ArgumentNullException(nameof(jiraProjectTypeKeyDiscoverer));
            this.jiraEpicChecker = jiraEpicChecker ?? throw new ArgumentNullException(nameof(jiraEpicChecker));
        }

        public Task<IJiraIssue> CreateJiraIssueModelAsync(SynchronizationContext context, JToken jToken)
        {
            var jiraLinksCaster = new JiraLinksCaster(context.SynchronizationProfile);

            var isIssueEpic = false;

            // ServerIssue don't have epics,  hence its not needed to check
            if (context.SynchronizationProfile.JiraIsCloud == false)
            {
                // Server issues skip both project type discovery and the epic check.
                return Task.FromResult((IJiraIssue) new ServerIssue(context, jToken, jiraLinksCaster));
            }

            if (jiraProjectTypeKeyDiscoverer.DiscoverProjectType(context.SynchronizationProfile) != JiraProjectTypeKey.ServiceDesk)
            {
                // Requires fields.issuetype.id in the token; a missing fields or issuetype object
                // makes this line throw.
                var issueTypeId = jToken["fields"]["issuetype"]["id"].Value<string>();
                isIssueEpic = jiraEpicChecker.IsIssueEpic(context.SyncProfile, issueTypeId);
            }

            return Task.FromResult((IJiraIssue) new CloudIssue(context, jToken, jiraLinksCaster, isIssueEpic));
        }
    }
}
