/*
 * Builds the lists of Jira fields, as id/name pairs, that a sync profile can map, using the create
 * metadata that IJiraService returns either for a stored profile or for explicit connection
 * settings. Each public method fetches the issue types, wraps them in a JiraIssueFieldsFilter that
 * merges fields by name, adds the filters it needs and then turns the result into pairs.
 * GetFieldsAvailableToMap also appends pseudo fields for status and resolution and splits time
 * tracking into three fields. GetCustomFieldOfProfile hands the lookup to the injected retriever.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NuGet;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields.JiraIssueFieldsFilters;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
    public class JiraFieldsSource : IJiraFieldsSource
    {
        private readonly IJiraService jiraService;
        private readonly ICustomFieldForSyncProfileRetriever customFieldForSyncProfileRetriever;

        public JiraFieldsSource(
            IJiraService jiraService,
            ICustomFieldForSyncProfileRetriever customFieldForSyncProfileRetriever)
        {
            // Both dependencies are required, so a missing one fails when the object is built
            // rather than on first use.
            this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));
            this.customFieldForSyncProfileRetriever = customFieldForSyncProfileRetriever ?? throw new ArgumentNullException(nameof(customFieldForSyncProfileRetriever));
        }

        /// <summary>
        /// With filterFields false the list keeps every field merged by name, including the
        /// profile's own custom field and fields without a set operation. The status and resolution
        /// extras and the time tracking split still apply.
        /// </summary>
        public IList<KeyValuePair<string, string>> GetFieldsAvailableToMap(SyncProfile syncProfile, bool filterFields = true)
        {
            JiraIssueFieldsFilter issueFieldsFilter = GetIssueFieldsFilter(syncProfile);

            if (filterFields)
            {
                // Each filter only narrows the pending query, so their order does not change the
                // result, and nothing is evaluated until Filter runs.
                issueFieldsFilter
                    .AddFilter(new TfsIdFieldFilter(syncProfile.JiraTfsCustomFieldId))
                    .AddFilter(new RegularFieldsFilter());
            }

            var result = issueFieldsFilter.Filter();

            if (result.Any()) // weak protection - in case filters cleared all fields as nothing was found
            {
                // Status and Resolution are not fields as per REST API docs
                // https://developer.atlassian.com/jiradev/jira-apis/jira-rest-apis/jira-rest-api-tutorials/jira-rest-api-example-create-issue#JIRARESTAPIExample-CreateIssue-Gettingcreatemetadataforprojectsandissuetypes
                // but they are allowed here so that they can still be set.
                result.Add(new KeyValuePair<string, string>("###TFS4JIRA###.JIRA.Status", "Status"));
                result.Add(new KeyValuePair<string, string>("###TFS4JIRA###.JIRA.Resolution", "Resolution"));
            }

            // This runs last, so the three derived time tracking entries end up after Status and
            // Resolution.
            ExplodeTimeTrackingField(result);

            return result;
        }

        public IList<KeyValuePair<string, string>> GetCustomFieldsAvailableToMap(
            string url,
            string project,
            string user,
            string password,
            bool onDemand)
        {
            // Uses the given credentials instead of a stored profile and keeps only text or
            // textarea custom fields. The status, resolution and time tracking changes are not
            // applied here.
            return GetIssueFieldsFilter(url, project, user, password, onDemand).AddFilter(new CustomFieldsFilter()).Filter();
        }

        public KeyValuePair<string, string>? GetCustomFieldOfProfile(SyncProfile syncProfile)
        {
            // Reads the same create metadata without any filter, so the profile's own field can
            // still be found even though TfsIdFieldFilter hides it from GetFieldsAvailableToMap.
            var issueTypes = GetIssueTypeList(syncProfile);
            var customFieldForSyncProfile =
                customFieldForSyncProfileRetriever.FindCustomFieldForSyncProfile(
                    issueTypes,
                    syncProfile.JiraTfsCustomFieldId);

            return customFieldForSyncProfile;
        }

        private JiraIssueFieldsFilter GetIssueFieldsFilter(string url, string project, string user, string password, bool onDemand, bool custom = false)
        {
            return new JiraIssueFieldsFilter(GetIssueTypeList(url, project, user, password, onDemand));
        }

        private JiraIssueFieldsFilter GetIssueFieldsFilter(SyncProfile syncProfile)
        {
            return new JiraIssueFieldsFilter(GetIssueTypeList(syncProfile));
        }

        IEnumerable<JiraIssueCreateMeta> GetIssueTypeList(SyncProfile syncProfile)
        {
            return jiraService.GetCreateMeta(syncProfile).JiraIssueCreateMetas;
        }

        IEnumerable<JiraIssueCreateMeta> GetIssueTypeList(string url, string project, string user, string password, bool onDemand)
        {
            return jiraService.GetCreateMeta(url, project, user, password, onDemand).JiraIssueCreateMetas;
        }

        /// <summary>
        /// Removes TimeTracking field and adds 3 derived fields (TimeTrackingEstimated, TimeTrackingRemaining, TimeTrackingLogged).
        /// </summary>
        /// <param name="customFieldsList">Fields to be converted</param>
        void ExplodeTimeTrackingField(IList<KeyValuePair<string, string>> customFieldsList)
        {
            // Removes every entry whose key is "timetracking" in any letter case. The three
            // derived entries are added once, and only if something was removed, so [summary,
            // timetracking] becomes [summary, timetrackingestimated, timetrackingremaining,
            // timetrackinglogged].
            if (customFieldsList.RemoveAll(
                    customField => "timetracking".Equals(
                        customField.Key,
                        StringComparison.OrdinalIgnoreCase))
                > 0)
            {
                customFieldsList.Add(new KeyValuePair<string, string>(
                        "timetrackingestimated",
                        "Time Tracking Estimated"));
                customFieldsList.Add(new KeyValuePair<string, string>(
                        "timetrackingremaining",
                        "Time Tracking Remaining"));
                customFieldsList.Add(new KeyValuePair<string, string>(
                        "timetrackinglogged",
                        "Time Tracking Logged"));
            }
        }
    }
}
