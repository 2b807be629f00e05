namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks
{
    /// <summary>
    /// A web link of an issue or work item. Links read from a server exist already; a copy made
    /// to add a link to the other side is to be created. Two links are equal when their URLs are.
    /// </summary>
    public class RemoteLink
    {
        public string Url { get; }
        public string Title { get; }
        public bool ShouldBeCreated { get; set; }

        public RemoteLink(string url) : this(url, null)
        {
        }

        public RemoteLink(string url, string title)
        {
            Url = url;
            Title = title;
        }

        public RemoteLink(RemoteLink remoteLink) : this(remoteLink.Url, remoteLink.Title)
        {
            ShouldBeCreated = true;
        }

        public override bool Equals(object obj)
        {
            return obj is RemoteLink other && string.Equals(Url, other.Url);
        }

        public override int GetHashCode()
        {
            return Url?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return $"{nameof(RemoteLink)}({Url}, {Title})";
        }
    }
}
