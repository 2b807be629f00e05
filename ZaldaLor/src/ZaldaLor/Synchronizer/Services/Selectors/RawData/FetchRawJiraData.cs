namespace ZaldaLor.Synchronizer.Services.Selectors.RawData
{
    using System;
    using Helpers;
    using Newtonsoft.Json.Linq;
    using ZaldaLor.Synchronizer.Common.Http;

    /// <summary>
    /// Use jira API https://developer.atlassian.com/cloud/jira/server/rest/api-group-project/#api-api-2-project-projectidorkey-get
    /// endpoint : api/2/project/{projectKeyOrId}?expand=issueTypes
    /// </summary>
    public class FetchRawJiraData : IFetchRawJiraData
    {
        /// <summary>
        /// Jira API host
        /// </summary>
        protected readonly Uri endpoint;

        /// <summary>
        /// Jira credentials
        /// </summary>
        protected readonly IAuthentication authentication;

        /// <summary>
        /// Create a FetchRawJiraData to handle requests for data to a Jira API endpoint with given credentials
        /// </summary>
        /// <param name="endpoint">Jira API endpoint</param>
        /// <param name="authentication">Jira credentials</param>
        public FetchRawJiraData(Uri endpoint, IAuthentication authentication)
        {
            // Both arguments are required; every request uses them.
            this.endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            this.authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        }

        /// <summary>
        /// Create a FetchRawJiraData to handle requests for data to a Jira API endpoint with given credentials and paging arguments
        /// </summary>
        /// <param name="endpoint">Jira API endpoint</param>
        /// <param name="authentication">Jira credentials</param>
        /// <param name="startAt">StartAt number of parameter to override in endpoint url, null value if no parameter to override is required</param>
        /// <param name="maxResults">MaxResult number to override in endpoint url, null value if no parameter to override is required</param>
        protected FetchRawJiraData(Uri endpoint, IAuthentication authentication, int? startAt, int? maxResults)
            : this(endpoint, authentication)
        {
            if (startAt != null)
            {
                // The parameter is appended to the endpoint before it is stored, so every request
                // from this instance carries it.
                endpoint = endpoint.AddParameter("startAt", startAt.ToString());
            }
            if (maxResults != null)
            {
                endpoint = endpoint.AddParameter("maxResults", maxResults.ToString());
            }

            // Overwrites the value set by the chained constructor with the endpoint that now
            // carries the paging parameters.
            this.endpoint = endpoint;
        }

        /// <summary>
        /// Get Raw json from Jira
        /// </summary>
        /// <returns></returns>
        public JContainer GetRawData()
        {
            // Any failure, including the null-reply check below, is rethrown as
            // FetchRawDataException carrying the endpoint.
            try
            {
                return GetValidatedRawData();
            }
            catch (Exception exception)
            {
                throw new FetchRawDataException(endpoint, exception);
            }
        }

        /// <summary>
        /// Get raw data from jira
        /// </summary>
        /// <returns>Json response from jira</returns>
        protected internal virtual JContainer GetJson()
        {
            return JsonService.GetJson(endpoint.ToString(), authentication);
        }

        /// <summary>
        /// Get raw data if not null otherwise throw exception
        /// </summary>
        /// <returns>Not Null Raw Data Container</returns>
        /// <exception cref="System.Net.Http.HttpRequestException">When rawData or Jira response is null</exception>
        private JContainer GetValidatedRawData()
        {
            var rawData = GetJson();
            // A null reply is turned into an exception here so callers never receive null from
            // GetRawData.
            if (rawData == null)
                throw new System.Net.Http.HttpRequestException("Received null response from valid endpoint.");
            return rawData;
        }
    }
}
