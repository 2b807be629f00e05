/*
 * Declares how callers obtain a Jira field provider, chosen by a flag.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
    public interface IIssueFieldsProviderFactory
    {
        IJiraIssueFieldsProvider CreateIssueFieldsProvider(bool isCustom);
    }
}
