using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Models
{
    /// <summary>
    /// The revision history of an item, oldest first.
    /// </summary>
    public interface IRevisionCollection : IEnumerable<IRevision>
    {
    }
}
