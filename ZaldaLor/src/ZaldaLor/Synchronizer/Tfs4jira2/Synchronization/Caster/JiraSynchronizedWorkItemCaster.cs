/*
 * Reads the TFS work item id that a Jira issue stores in the custom field named by the
 * synchronization profile. There are three outcomes for a bad or empty value: a missing field
 * throws MissingCustomFieldException, an empty value gives None, and a non-numeric value throws.
 * The parameterless constructor leaves the profile unset, while the id lookup is virtual.
 */
using log4net;
using LanguageExt;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Exceptions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster
{
    public class JiraSynchronizedWorkItemCaster
    {
        private readonly SynchronizationProfile synchronizationProfile;

        public JiraSynchronizedWorkItemCaster()
        {
            
        }
        public JiraSynchronizedWorkItemCaster(Domain.Entity.SyncProfile syncProfile)
        {
            this.synchronizationProfile = new SynchronizationProfile(syncProfile);
        }
        public JiraSynchronizedWorkItemCaster(SynchronizationProfile synchronizationProfile)
        {
            this.synchronizationProfile = synchronizationProfile;
        }

        public virtual Option<int> GetWorkItemIdFromJiraIssue(JToken jiraIssue)
        {
            JToken workItemIdJToken = jiraIssue["fields"][this.synchronizationProfile.JiraTfsCustomFieldId];

            // A null token means the field is absent from fields. This is different from a field
            // that is present but empty, which returns None below.
            if (workItemIdJToken == null)
            {
                throw new MissingCustomFieldException(jiraIssue["key"].Value<string>(),
                    this.synchronizationProfile.JiraTfsCustomFieldId);
            }

            string tfsIdValue = workItemIdJToken.Value<string>();

            if (string.IsNullOrEmpty(tfsIdValue))
            {
                return Option<int>.None;
            }

            // For example, "123" gives Some(123), while "12a" throws with the issue key, the field
            // id and the bad value in the message.
            if (!int.TryParse(tfsIdValue, out var workItemId))
            {
                throw new System.Exception($"Cannot get related Work Item Id from Jira issue {jiraIssue["key"].Value<string>()} " +
                                         $"because custom field {this.synchronizationProfile.JiraTfsCustomFieldId} contains " +
                                         $"invalid (non-number) value: \"{tfsIdValue}\"");
            }

            return workItemId;
        }
    }
}
