/*
 * Tests a user-entered filter query by dispatching on its type: WIQL goes through the given TFS
 * connector, JQL through JiraService. Each branch first expands the query with profile data before
 * running it, and an unknown type yields a failed result instead of throwing.
 */
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries;

namespace ZaldaLor.Synchronizer.Services
{
    public class FilterQueryTestService : IFilterQueryTestService
    {
        /// <summary>
        /// Only the JQL branch reads this, so it has to be set before a Jql test runs.
        /// </summary>
        public IJiraService JiraService { get; set; }

        public async Task<TestQueryResult> TestFilterQuery(
            SyncProfile syncProfile,  string query,  FilterQueryType type, ITfsConnector connector)
        {
            TestQueryResult result;
            switch (type)
            {
                case FilterQueryType.Wiql:
                    result = await TestWiqlQuery(syncProfile, query, connector).ConfigureAwait(false);
                    break;
                case FilterQueryType.Jql:
                    result = await TestJqlQuery(syncProfile, query).ConfigureAwait(false);
                    break;
                // Any other enum value, for example one cast from an out-of-range integer, ends
                // here.
                default:
                    result = TestQueryResult.Failed("Invalid query type.");
                    break;
            }
            return result;
        }

        private async Task<TestQueryResult> TestWiqlQuery(
            SyncProfile syncProfile, string query, ITfsConnector connector)
        {
            // The profile stores the TFS project id; the name is looked up because the full WIQL
            // query is built with it.
            string projectName = connector.GetProjectsSource().GetProjectById(syncProfile.TfsProject).Name;
            string fullQuery = WiqlFilterTranslation.GetFullQuery(syncProfile, query, projectName);
            return await connector.GetItemsSource().TestWiqlAsync(syncProfile, fullQuery).ConfigureAwait(false);
        }

        private async Task<TestQueryResult> TestJqlQuery(
            SyncProfile syncProfile, string query)
        {
            string fullQuery = JqlQuery.GetFullQuery(syncProfile, query);
            return await JiraService.TestJqlAsync(syncProfile, fullQuery).ConfigureAwait(false);
        }
    }
}
