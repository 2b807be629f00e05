/*
 * Enumerable item links with separate views of current, removed and added links. It also handles a
 * single parent, and GetParentId returns a LanguageExt Option rather than a sentinel id. Remove
 * reports through its bool result.
 */
using LanguageExt;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links
{
    public interface IItemsLinkCollection : IEnumerable<IItemsLink>
    {
        IEnumerable<IItemsLink> ItemsLinks { get; }
        IEnumerable<IItemsLink> RemovedItemLinks { get; }
        IEnumerable<IItemsLink> AddedItemLinks { get; }

        void Add(IItemsLink itemsLink);

        bool Remove(IItemsLink itemsLink);

        void AddParent(int parentId);

        void RemoveParent();

        Option<int> GetParentId();
    }
}
