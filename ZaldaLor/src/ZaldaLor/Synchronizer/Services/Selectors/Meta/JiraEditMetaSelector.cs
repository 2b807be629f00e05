namespace ZaldaLor.Synchronizer.Services.Selectors.Meta
{
    using ZaldaLor.Synchronizer.Services.Jira.Meta;
    using ZaldaLor.Synchronizer.Services.Selectors.RawData;
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Handles raw data for getting Jira EditMeta of a specified issue
    /// </summary> 
    public class JiraEditMetaSelector : Selector<IReadOnlyDictionary<string, JiraFieldEditMeta>>
    {
        /// <summary>
        /// Create a JiraEditMetaSelector parsing raw data for Jira EditMeta with fetcher using given credentials
        /// </summary>
        /// <param name="fetchRawJiraData">Raw Data Fetcher</param>
        public JiraEditMetaSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        /// <summary>
        /// Converts  the raw json data into a readonly dictionary of fields which are editable
        /// </summary>
        /// <returns>a dictionary of fields updatability</returns>
        protected override IReadOnlyDictionary<string, JiraFieldEditMeta> ExtractFromRawData(JContainer rawData)
        {
            var result = new Dictionary<string, JiraFieldEditMeta>();
            foreach (JProperty field in rawData["fields"])
            {
                // A field counts as editable when its "operations" array is non-empty; a missing
                // "operations" throws.
                result.Add(field.Name, new JiraFieldEditMeta(field.Name, field.Value["operations"].HasValues));
            }

            return result;
        }
    }
}
