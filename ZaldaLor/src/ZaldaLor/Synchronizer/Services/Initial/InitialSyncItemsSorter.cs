/*
 * Orders work item types and Jira issues for the initial sync, using comma-separated type lists
 * read from config. The types are grouped by their position in the configured list. Types that are
 * not listed go to the group at the "*" position, or to a group after the last listed type when
 * there is no "*". An empty config value turns sorting off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Services.Initial
{
    /// <summary>
    /// instance of this class can be safely reused since it doesn't keep any state
    /// </summary>
    public class InitialSyncItemsSorter : IInitialSyncItemsSorter
    {
        /// <summary>
        /// value is Azure DevOps item types separated with coma, undefined with asterisk example '*,Bug,Defect,User Story'
        /// </summary>
        private const string SORT_TFS_ITEM_TYPE_DURING_INITIAL = "sortTfsItemTypeDuringInitial";

        /// <summary>
        /// value is Jira issue types separated with coma example 'Bug,User Story'
        /// </summary>
        private const string SORT_JIRA_ISSUE_TYPE_DURING_INITIAL = "sortJiraIssueTypeDuringInitial";

        private const string WILDCARD = "*";

        private const char SEPARATOR = ',';

        private readonly IConfigService configService;

        public InitialSyncItemsSorter(IConfigService configService)
        {
            this.configService = configService;
        }

        public IList<IList<string>> SortTfsTypes(IEnumerable<string> allMappedTypes)
        {
            // When the value is empty, null is returned instead of groups, so callers must handle
            // null.
            var orderValue = configService.Get(SORT_TFS_ITEM_TYPE_DURING_INITIAL, string.Empty);
            if (orderValue == string.Empty)
            {
                return null;
            }

            var order = CreateOrder(orderValue);
            var indexOfUndefinedType = FindUndefinedIndex(order);

            // Example: for "Bug,Defect" there is no "*", so the undefined index is 2 and 3 groups
            // are made, with unlisted types in the last group. For "Bug,*,Defect" the undefined
            // index is 1 and 3 groups are made. Groups that receive no types stay in the result as
            // empty lists.
            var initSize = Math.Max(order.Count, indexOfUndefinedType + 1);
            var result = new List<IList<string>>();
            for (var i = 0; i < initSize; i++)
            {
                result.Add(new List<string>());
            }

            foreach (var mappedType in allMappedTypes)
            {
                // FindIndex returns the first match, so when a type is listed twice, the group for
                // its later position stays empty.
                var index = order.FindIndex(orderItem => StringComparer.OrdinalIgnoreCase.Equals(orderItem, mappedType));
                if (index == -1)
                {
                    result[indexOfUndefinedType].Add(mappedType);
                }
                else
                {
                    result[index].Add(mappedType);
                }
            }

            return result;
        }

        public IEnumerable<JToken> SortJiraIssuesForInitialSync(IEnumerable<JToken> jiraIssues)
        {
            // When the value is empty, the input is returned unchanged.
            var orderValue = configService.Get(SORT_JIRA_ISSUE_TYPE_DURING_INITIAL, string.Empty);
            if (orderValue == string.Empty)
            {
                return jiraIssues;
            }

            var order = CreateOrder(orderValue);
            var indexOfUndefinedType = FindUndefinedIndex(order);

            // OrderBy is stable, so issues of the same rank keep their input order. It is also
            // deferred, so the type lookup runs only when the result is enumerated, and an issue
            // missing fields.issuetype throws at that point.
            return jiraIssues.OrderBy(issue =>
            {
                var issueType = issue["fields"]["issuetype"]["name"].Value<string>();
                var index = order.FindIndex(orderItem => StringComparer.OrdinalIgnoreCase.Equals(orderItem, issueType));
                if (index != -1)
                {
                    return index;
                }

                return indexOfUndefinedType;
            });
        }

        private static int FindUndefinedIndex(IList<string> order)
        {
            var indexOfUndefinedType = order.IndexOf(WILDCARD);
            if (indexOfUndefinedType != -1)
            {
                return indexOfUndefinedType;
            }
            // When there is no "*", unlisted types rank after every listed type.
            return order.Count;
        }

        /// <summary>
        /// Items are trimmed and upper-cased, and blank items are dropped. For example, "Bug, ,user
        /// story" becomes BUG and USER STORY. "*" is not changed by ToUpper.
        /// </summary>
        private static List<string> CreateOrder(string orderValue)
        {
            return orderValue
                .Split(SEPARATOR)
                .Map(s => s.Trim().ToUpper())
                .Where(s => s != string.Empty)
                .ToList();
        }
    }
}
