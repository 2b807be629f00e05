/*
 * Create metadata for one Jira issue type: its id, its name, whether it is a subtask, and the
 * create metadata of its fields.
 */
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira
{
    public class JiraIssueCreateMeta
    {
        public string Id;
        public string Name;
        public bool Subtask;
        public ICollection<JiraIssueFieldCreateMeta> JiraIssueFieldCreateMetas;

        public JiraIssueCreateMeta(string id, string name, bool subtask,
            ICollection<JiraIssueFieldCreateMeta> jiraIssueFieldCreateMetas)
        {
            Id = id;
            Name = name;
            Subtask = subtask;
            JiraIssueFieldCreateMetas = jiraIssueFieldCreateMetas;
        }
    }
}
