namespace ZaldaLor.Synchronizer.Services.Selectors.Projects
{
    using ZaldaLor.Synchronizer.Services.Selectors.RawData;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Handles raw data from endpoint for getting Jira project ID's
    /// </summary> 
    public class JiraProjectsSelector : Selector<IEnumerable<KeyValuePair<string, string>>>
    {
        /// <summary>
        /// Create a JiraProjectsSelector handling parsing of endpoint response ended by GET /rest/project
        /// </summary>
        /// <param name="fetchRawJiraData"></param>
        public JiraProjectsSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        /// <summary>
        /// Return a list of Jira projects parsed out of json
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, string>> ExtractFromRawData(JContainer rawData)
        {
            // An empty reply is reported as an error rather than an empty list.
            if (!rawData.HasValues)
            {
                throw new InvalidDataException("Empty project list - probably not authenticated");
            }

            // Evaluated lazily, so a project missing "key" or "name" fails on enumeration, not on
            // return.
            return rawData.Select(p => new KeyValuePair<string, string>(p["key"].Value<string>(), p["name"].Value<string>()));
        }
    }
}
