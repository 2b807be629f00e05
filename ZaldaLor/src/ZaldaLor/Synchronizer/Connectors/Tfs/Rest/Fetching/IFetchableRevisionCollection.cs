using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching
{
    /// <summary>
    /// A revision history that is read from the server by Fetch.
    /// </summary>
    public interface IFetchableRevisionCollection : IRevisionCollection, IFetchable
    {
    }
}
