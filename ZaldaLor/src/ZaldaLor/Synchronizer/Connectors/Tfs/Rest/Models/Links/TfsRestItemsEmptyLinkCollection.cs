/*
 * A null-object link collection shared through the Empty singleton. It enumerates as empty and
 * exposes empty item, added and removed link sequences. Every change or parent query logs a
 * warning instead of throwing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using log4net;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links;
using LanguageExt;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class TfsRestItemsEmptyLinkCollection : IItemsLinkCollection {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestItemsEmptyLinkCollection));
        /// <summary>
        /// One shared instance is enough because the object holds no state.
        /// </summary>
        public static IItemsLinkCollection Empty { get; } = new TfsRestItemsEmptyLinkCollection();

        public IEnumerable<IItemsLink> ItemsLinks => Enumerable.Empty<IItemsLink>();
        public IEnumerable<IItemsLink> RemovedItemLinks => Enumerable.Empty<IItemsLink>();
        public IEnumerable<IItemsLink> AddedItemLinks => Enumerable.Empty<IItemsLink>();

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        public IEnumerator<IItemsLink> GetEnumerator() {
            return Enumerable.Empty<IItemsLink>().GetEnumerator();
        }

        /// <summary>
        /// Add, AddParent and RemoveParent log and ignore the call, so callers holding this object
        /// see no change afterward.
        /// </summary>
        public void Add(IItemsLink itemsLink) {
            Log.Warn("Method invocation on empty item: TfsRestItemsEmptyLinkCollection.Add");
        }

        /// <summary>
        /// Returns false because nothing can be present to remove.
        /// </summary>
        public bool Remove(IItemsLink itemsLink) {
            Log.Warn("Method invocation on empty item: TfsRestItemsEmptyLinkCollection.Remove");
            return false;
        }

        public void AddParent(int parentId) {
            Log.Warn("Method invocation on empty item: TfsRestItemsEmptyLinkCollection.AddParent");
        }

        public void RemoveParent() {
            Log.Warn("Method invocation on empty item: TfsRestItemsEmptyLinkCollection.RemoveParent");
        }

        /// <summary>
        /// After logging, it yields None, the same answer a collection without a parent link gives.
        /// </summary>
        public Option<int> GetParentId() {
            Log.Warn("Method invocation on empty item: TfsRestItemsEmptyLinkCollection.GetParentId");
            return Option<int>.None;
        }
    }
}
