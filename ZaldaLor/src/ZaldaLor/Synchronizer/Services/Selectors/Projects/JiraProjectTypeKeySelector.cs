namespace ZaldaLor.Synchronizer.Services.Selectors.Projects
{
    using ZaldaLor.Synchronizer.Services.Selectors.RawData;
    using ZaldaLor.Synchronizer.Utils.Jira;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Provides raw data for getting Jira project's hierarchy level
    /// </summary> 
    public class JiraProjectTypeKeySelector : Selector<JiraProjectTypeKey>
    {
        /// <summary>
        /// Create a JiraProjectTypeSelector handling parsing of endpoint response
        /// </summary>
        public JiraProjectTypeKeySelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        /// <summary>
        /// Return a Jira project's type parsed out of json
        /// </summary>
        protected override JiraProjectTypeKey ExtractFromRawData(JContainer rawData)
        {
            // A missing reply or property falls to Other, as does any value but "service_desk".
            var projectTypeRawString = rawData?["projectTypeKey"]?.Value<string>();
            return projectTypeRawString == "service_desk" ? JiraProjectTypeKey.ServiceDesk : JiraProjectTypeKey.Other;
        }
    }
}
