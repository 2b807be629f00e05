using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching
{
    /// <summary>
    /// Item links that are read from the server by Fetch.
    /// </summary>
    public interface IFetchableItemsLinkCollection : IItemsLinkCollection, IFetchable
    {
    }
}
