namespace ZaldaLor.Synchronizer.Services.Selectors.Projects
{
    using ZaldaLor.Synchronizer.Services.Selectors.RawData;
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Handles raw data from endpoint for getting Jira project ID
    /// </summary> 
    public class JiraProjectSelector : Selector<KeyValuePair<string, string>?>
    {
        /// <summary>
        /// Create a JiraProjectSelector handling parsing of endpoint response ended by GET /rest/project/{key}
        /// </summary>
        public JiraProjectSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        /// <summary>
        /// Return a Jira project parsed out of json
        /// </summary>
        protected override KeyValuePair<string, string>? ExtractFromRawData(JContainer rawData)
        {
            var key = rawData["key"];
            var name = rawData["name"];
            // A reply missing either property yields null instead of throwing.
            if (key == null || name == null)
            {
                return null;
            }

            // Both values come straight from the reply; a JSON null name gives a null string.
            return new KeyValuePair<string, string>(rawData["key"].Value<string>(), rawData["name"].Value<string>());
        }
    }
}
