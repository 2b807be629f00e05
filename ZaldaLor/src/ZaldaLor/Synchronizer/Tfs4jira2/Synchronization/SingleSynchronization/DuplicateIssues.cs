/*
 * Keep predicate that passes only the first issue seen with a given key; the set of seen keys
 * lives as long as the instance, so a single instance covers a whole pass.
 */
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

public class DuplicateIssues
{
    private readonly System.Collections.Generic.HashSet<string> proccessedIssueKeys = new System.Collections.Generic.HashSet<string>();

    public bool NotADuplicate(Newtonsoft.Json.Linq.JToken issue)
    {
        string issueKey = issue["key"].Value<string>();
        if (proccessedIssueKeys.Contains(issueKey))
        {
            return false;
        }
        proccessedIssueKeys.Add(issueKey);
        return true;
    }
}
