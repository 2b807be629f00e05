namespace ZaldaLor.Synchronizer.Services.Selectors.Meta
{
    using ZaldaLor.Synchronizer.Services.Selectors.RawData;
    using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Handles raw data for getting Jira CreateMeta of a specified project
    /// </summary> 
    public abstract class ICreateMetaSelector : Selector<JiraCreateMeta>
    {
        /// <summary>
        /// Create an ICreateMetaSelector using given raw data fetcher
        /// </summary>
        /// <param name="fetchRawJiraData">Raw Data Fetcher</param>
        protected ICreateMetaSelector(IFetchRawJiraData fetchRawJiraData)
            : base(fetchRawJiraData)
        {
        }
    }
}
