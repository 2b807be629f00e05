/*
 * Wraps the collection of per-issue-type create metadata for a Jira project.
 */
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira
{
    public class JiraCreateMeta
    {
        public ICollection<JiraIssueCreateMeta> JiraIssueCreateMetas;

        public JiraCreateMeta(ICollection<JiraIssueCreateMeta> jiraIssueCreateMetas)
        {
            JiraIssueCreateMetas = jiraIssueCreateMetas;
        }
    }
}
