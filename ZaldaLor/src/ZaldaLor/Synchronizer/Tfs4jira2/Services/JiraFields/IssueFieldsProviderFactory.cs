/*
 * Returns a new provider on each call, true giving the custom-field variant and false the regular
 * one, so separate calls do not share a collected map.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
    public class IssueFieldsProviderFactory : IIssueFieldsProviderFactory
    {
        public IJiraIssueFieldsProvider CreateIssueFieldsProvider(bool custom)
        {
            return custom ? (IJiraIssueFieldsProvider) new IssueCustomFieldsProvider() :
                (IJiraIssueFieldsProvider)new IssueRegularFieldsProvider();
        }
    }
}
