using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching
{
    /// <summary>
    /// Comments that are read from the server by Fetch.
    /// </summary>
    public interface IFetchableCommentCollection : ICommentCollection, IFetchable
    {
    }
}
