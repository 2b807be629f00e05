namespace ZaldaLor.Synchronizer.Services.Selectors.Projects
{
    using ZaldaLor.Synchronizer.Services.Selectors.RawData;
    using ZaldaLor.Synchronizer.Utils.Jira;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Provides raw data for getting Jira project's hierarchy level
    /// </summary> 
    public class JiraProjectTypeSelector : Selector<JiraProjectType>
    {
        /// <summary>
        /// Create a JiraProjectTypeSelector handling parsing of endpoint response
        /// </summary>
        public JiraProjectTypeSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        /// <summary>
        /// Return a Jira project's type parsed out of json
        /// </summary>
        protected override JiraProjectType ExtractFromRawData(JContainer rawData)
        {
            // Any style other than the two listed, or a missing one, maps to Unknown.
            var projectTypeRawString = rawData?["style"]?.Value<string>();

            switch (projectTypeRawString)
            {
                case "classic":
                    return JiraProjectType.Classic;
                case "next-gen":
                    return JiraProjectType.NextGen;
                default:
                    return JiraProjectType.Unknown;
            }
        }
    }
}
