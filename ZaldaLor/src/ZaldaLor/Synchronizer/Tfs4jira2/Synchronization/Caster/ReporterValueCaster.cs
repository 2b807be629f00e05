/*
 * Copies the Jira reporter's name into the TFS field the sync profile names, and does nothing when
 * no such field is configured. A reporter that is null or has no child values is written as an
 * empty string. FromJira assigns the value every time, while FromJiraForUpdate assigns it only
 * when it differs from the field's current value.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster
{
    public class ReporterValueCaster
    {
        private readonly SyncProfile syncProfile;

        public ReporterValueCaster(SyncProfile syncProfile)
        {
            this.syncProfile = syncProfile;
        }

        public IItem FromJira(JToken jiraIssue, IItem workItem)
        {
            if (this.syncProfile.TfsJiraReporter != null)
            {
                var reporterJson = jiraIssue["fields"]["reporter"];
                workItem.Fields[this.syncProfile.TfsJiraReporter] = reporterJson != null && reporterJson.HasValues
                    ? reporterJson["name"].Value<string>()
                    : "";
            }
            return workItem;
        }
        public IItem FromJiraForUpdate(JToken jiraIssue, IItem workItem)
        {
            if (this.syncProfile.TfsJiraReporter != null)
            {
                var reporterJson = jiraIssue["fields"]["reporter"];
                string jiraReporter = reporterJson != null && reporterJson.HasValues
                ? reporterJson["name"].Value<string>()
                : "";

                // Skipping the assignment when the values already match leaves the field untouched
                // if nothing changed.
                if (!jiraReporter.Equals(workItem.Fields[this.syncProfile.TfsJiraReporter]))
                {
                    workItem.Fields[this.syncProfile.TfsJiraReporter] = jiraReporter;
                }
            }
                return workItem; 
        }
    }
}
