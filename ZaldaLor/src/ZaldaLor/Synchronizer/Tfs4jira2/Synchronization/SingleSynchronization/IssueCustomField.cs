/*
 * Checks that an issue carries the profile's TFS-id custom field at all. A missing field throws
 * instead of returning false, so the issue ends as a JiraIssueSynchronizationException with
 * direction JiraToTfs rather than being skipped quietly.
 */
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

public class IssueCustomField
{
    private readonly ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile;

    public IssueCustomField(ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile)
    {
        this.syncProfile = syncProfile;
    }

    public bool VerifyCustomField(Newtonsoft.Json.Linq.JToken issue)
    {
        // Only absence is tested: a field that is present with a JSON null value is a token, not
        // C# null, so it passes here.
        if (issue["fields"][syncProfile.JiraTfsCustomFieldId] == null)
        {
            string messagePrefix = $"Jira Issue {issue["key"].Value<string>()} of type {issue["fields"]["issuetype"]["name"]}, ";
            string message = messagePrefix + "has no tfs id custom field :" + syncProfile.JiraTfsCustomFieldId + " for related work item id.";
            throw new JiraIssueSynchronizationException(issue, new ZaldaLor.Synchronizer.Exceptions.SynchronizationException(message, ZaldaLor.Synchronizer.Domain.Entity.SynchronizationDirection.JiraToTfs));
        }
        return true;
    }
}
