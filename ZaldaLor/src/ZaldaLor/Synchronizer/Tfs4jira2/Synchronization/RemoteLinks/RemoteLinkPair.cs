using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks
{
    /// <summary>
    /// Records a URL copied between an issue and a work item; the URL is the id on both sides.
    /// Two pairs are equal when their URLs are.
    /// </summary>
    public class RemoteLinkPair : IPair<string, string>
    {
        public string IssueFieldId { get; set; }
        public string WorkItemFieldId { get; set; }

        [JsonIgnore]
        public string Url => IssueFieldId;

        public RemoteLinkPair()
        {
        }

        public RemoteLinkPair(string url)
        {
            IssueFieldId = url;
            WorkItemFieldId = url;
        }

        public override bool Equals(object obj)
        {
            return obj is RemoteLinkPair other && string.Equals(Url, other.Url);
        }

        public override int GetHashCode()
        {
            return Url?.GetHashCode() ?? 0;
        }
    }
}
