namespace ZaldaLor.Synchronizer.Services.Selectors.RawData
{
    using ZaldaLor.Synchronizer.Exceptions;
    using System;
    using Helpers;
    using Newtonsoft.Json.Linq;
    using ZaldaLor.Synchronizer.Common.Http;

    /// <summary>
    /// Use jira API https://developer.atlassian.com/cloud/jira/software/rest/api-group-board/#api-rest-agile-1-0-board-get
    /// </summary>
    public class FetchRawJiraDataFromJiraWithPaging : FetchRawJiraData
    {
        /// <summary>
        /// Instantiate a FetchRawJiraDataWithPaging with given endpoint and credentials
        /// </summary>
        /// <param name="endpoint">Jira REST API endpoint</param>
        /// <param name="authentication">Jira credentials</param>
        /// <param name="startAt">StartAt parameter to override in endpoint url, null value if no parameter to override is required</param>
        /// <param name="maxResults">MaxResult paramater to override in endpoint url, null value if no parameter to override is required</param>
        public FetchRawJiraDataFromJiraWithPaging(Uri endpoint, IAuthentication authentication, int? startAt = null, int? maxResults = null)
            : base(endpoint, authentication, startAt, maxResults)
        {
        }

        /// <summary>
        /// Get all pages of Raw Data argument from Jira
        /// </summary>
        /// <returns></returns>
        protected internal override JContainer GetJson()
        {
            JContainer rawJiraDataWithPaging = new JConstructor();

            bool isLast = true;
            Uri endpointWithQueryParam = endpoint;
            // isLast stays true while more pages remain; a reply that lacks "isLast" or has it
            // true stops the loop.
            while (isLast)
            {
                JContainer rawData = JsonService.GetJson($"{endpointWithQueryParam}", authentication);

                if (rawData?["values"] == null)
                    throw new HttpCommunicationException("Getting RawData from Jira ended with an empty result");

                // An empty page ends paging without being added, so a first empty page gives an
                // empty result.
                if (!rawData["values"].HasValues)
                    break;

                rawJiraDataWithPaging.Add(rawData);

                isLast = rawData["isLast"] != null && !rawData["isLast"].Value<bool>();
                if (isLast)
                {
                    // Follows the server-supplied "nextPage" URL verbatim rather than computing an
                    // offset; it must be present whenever isLast is false.
                    endpointWithQueryParam = new Uri(rawData["nextPage"].ToString());
                }
            }

            return rawJiraDataWithPaging;
        }
    }
}
