namespace ZaldaLor.Synchronizer.Services.Selectors.RawData
{
    using ZaldaLor.Synchronizer.Common.Http;
    using ZaldaLor.Synchronizer.Tfs4jira2.Services;
    using System;

    /// <summary>
    /// Factory to create the appropriate FetchRawJiraData instance for the specified authentication
    /// </summary>
    public class FetchRawJiraDataFactory : IFetchRawJiraDataFactory
    {
        /// <summary>
        /// Create a FetchRawJiraData instance to process requests to the specified endpoint using the given authentication
        /// </summary>
        public IFetchRawJiraData CreateFetchRawJiraData(Uri endpoint, IAuthentication authentication)
        {
            // The returned instance issues a single GET to the endpoint as given and returns its
            // reply unchanged; it does no paging.
            return new FetchRawJiraData(endpoint, authentication);
        }

        /// <summary>
        /// Create a FetchRawJiraData instance to process requests to the specified endpoint using the given authentication
        /// </summary>
        /// <param name="jsonServiceWrapper"> a json Wrapper </param>
        public IFetchRawJiraData CreateRawJiraFromNewCreateMeta(Uri endpoint, IAuthentication authentication, IJsonServiceWrapper jsonServiceWrapper, bool jiraCloud)
        {
            // The jiraCloud flag decides which property names the paged replies are read from, so
            // it must match the server the endpoint points at.
            return new FetchRawJiraDataFromNewCreateMeta(endpoint, authentication, jsonServiceWrapper, jiraCloud);
        }
    }
}
