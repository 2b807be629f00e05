/*
 * Sends to Jira only the remote links of an issue model that are marked to be created, one POST
 * per link. Each link is marked as done right after its POST returns, so a later Save on the same
 * model does not send it again.
 */
using System.Linq;
using System.Net;
using log4net;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sink
{
    /// <summary>
    /// Posts the remote links added to an issue model to Jira. A link without a title gets its
    /// URL as title.
    /// </summary>
    public class JiraRemoteLinksSink
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraRemoteLinksSink));

        private readonly JsonServiceWrapper jsonServiceWrapper;
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly IAuthentication authentication;

        public JiraRemoteLinksSink(JsonServiceWrapper jsonServiceWrapper, SynchronizationProfile synchronizationProfile, IAuthentication authentication)
        {
            this.jsonServiceWrapper = jsonServiceWrapper;
            this.synchronizationProfile = synchronizationProfile;
            this.authentication = authentication;
        }

        public void Save(IJiraIssue jiraIssueModel)
        {
            // An issue model with no remote link list has nothing to send.
            if (jiraIssueModel.RemoteLinks == null)
            {
                return;
            }

            // Only links flagged ShouldBeCreated are sent. Links read from Jira keep the flag
            // false, so they are never posted back.
            foreach (var remoteLink in jiraIssueModel.RemoteLinks.Where(link => link.ShouldBeCreated))
            {
                Log.Debug($"Adding remote link {remoteLink} to Jira issue {jiraIssueModel.Key}");
                // The anonymous object is serialised as {"object": {"url", "title"}}. The @ is
                // needed only because object is a C# keyword. Created is the status passed along
                // as the expected answer.
                jsonServiceWrapper.PostJson($"{synchronizationProfile.JiraUrl}/rest/api/latest/issue/{jiraIssueModel.Key}/remotelink",
                    authentication,
                    new
                    {
                        @object = new
                        {
                            url = remoteLink.Url,
                            title = remoteLink.Title ?? remoteLink.Url
                        }
                    },
                    HttpStatusCode.Created);
                // The flag is cleared only after PostJson returns. If it throws, the loop stops
                // there, and that link and every later one keep the flag for the next Save.
                remoteLink.ShouldBeCreated = false;
            }
        }
    }
}
