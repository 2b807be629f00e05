namespace ZaldaLor.Synchronizer.Services.Selectors.Projects
{
    using ZaldaLor.Synchronizer.Services.Selectors.RawData;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Microsoft.VisualStudio.Services.Common;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Handles raw data from paginated endpoint for getting Jira project ID's
    /// </summary> 
    public class JiraPaginatedProjectsSelector : Selector<IEnumerable<KeyValuePair<string, string>>>
    {
        /// <summary>
        /// Create a JiraPaginatedProjectsSelector handling parsing of endpoint response ended by GET /rest/agile/1.0/board used for getting scrum projects from Jira page by page
        /// </summary>
        /// <param name="fetchRawJiraData"></param>
        public JiraPaginatedProjectsSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        /// <summary>
        /// Return a Jira project parsed out of json
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, string>> ExtractFromRawData(JContainer rawData)
        {
            // Each child here is one page reply collected by the paging fetcher; no pages at all
            // is treated as an error.
            if (!rawData.HasValues)
            {
                throw new InvalidDataException("Empty project list - probably not authenticated");
            }

            IList<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            foreach (var response in rawData)
            {
                // Every page must carry "values"; the paging fetchers only keep pages where it is
                // present and non-empty.
                var res = response["values"].Select(p => new KeyValuePair<string, string>(p["key"].Value<string>(), p["name"].Value<string>()));
                result.AddRange(res);
            }

            return result;
        }
    }
}
