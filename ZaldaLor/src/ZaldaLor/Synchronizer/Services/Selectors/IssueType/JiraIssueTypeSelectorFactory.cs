namespace ZaldaLor.Synchronizer.Services.Selectors.IssueType
{
    using System;
    using Client;
    using Domain.Entity;
    using Extensions;
    using RawData;

    /// <summary>
    /// Provides factory methods for ICreateMetaSelectors using RawDataType.FetchRawJiraData
    /// </summary> 
    public class JiraIssueTypeSelectorFactory : IJiraIssueTypeSelectorFactory
    {
        private readonly IAuthenticationFactory authenticationFactory;

        /// <summary>
        /// Create a JiraIssueTypeSelectorFactory with given authenticationFactory
        /// </summary>
        /// <param name="authenticationFactory">Authentication Factory</param>
        public JiraIssueTypeSelectorFactory(IAuthenticationFactory authenticationFactory)
        {
            this.authenticationFactory = authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
        }

        /// <summary>
        /// Creates a JiraIssueTypeSelector for given Jira sync profile
        /// </summary>
        /// <param name="syncProfile">Jira sync profile</param>
        /// <param name="issueTypeId">Issue type id</param>
        public ISelector<JiraIssueType> CreateJiraProjectSelector(SyncProfile syncProfile, string issueTypeId)
        {
            // JiraUrl is joined by plain concatenation, so a trailing slash on it gives a double
            // slash in the path.
            var endpoint = new Uri(syncProfile.JiraUrl + "/rest/api/2/issuetype/" + issueTypeId);
            var authentication = authenticationFactory.CreateAuthenticationForJira(syncProfile);
            var fetchRawJiraData = new FetchRawJiraData(endpoint, authentication);
            return new JiraIssueTypeSelector(fetchRawJiraData);
        }
    }
}
