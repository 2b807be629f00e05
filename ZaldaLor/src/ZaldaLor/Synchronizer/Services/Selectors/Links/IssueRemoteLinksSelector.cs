/*
 * Builds a remote link collection from an issue's remote-link response. The response is read as a
 * JSON array, and each entry carries an "object" with a url and a title.
 */
using System.Web;
using Microsoft.VisualStudio.Services.Common;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;

namespace ZaldaLor.Synchronizer.Services.Selectors.Links
{
    /// <summary>
    /// Selects Jira issue remote links
    /// </summary>
    public class IssueRemoteLinksSelector : Selector<IRemoteLinkCollection>
    {
        public IssueRemoteLinksSelector(IFetchRawJiraData fetchRawJiraData)
            : base(fetchRawJiraData)
        {
        }

        /// <summary>
        /// Extracts issue remote links from raw data
        /// </summary>
        /// <param name="rawData">Raw data</param>
        /// <returns>Issue remote links</returns>
        protected override IRemoteLinkCollection ExtractFromRawData(Newtonsoft.Json.Linq.JContainer rawData)
        {
            IRemoteLinkCollection remoteLinkCollection = new JiraRemoteLinkCollection();
            // Every array entry becomes one RemoteLink, added in array order. An entry without an
            // "object" stops the loop with an exception to the caller, since nothing is caught
            // here.
            rawData.Value<Newtonsoft.Json.Linq.JArray>().ForEach(link =>
            {
                // The url is URL-decoded first, so for example a%20b is stored as "a b"; the title
                // is kept as sent.
                RemoteLink remoteLink = new RemoteLink(
                    HttpUtility.UrlDecode(link["object"]["url"].Value<string>()),
                    link["object"]["title"].Value<string>());

                remoteLinkCollection.Add(remoteLink);
            });

            return remoteLinkCollection;
        }
    }
}
