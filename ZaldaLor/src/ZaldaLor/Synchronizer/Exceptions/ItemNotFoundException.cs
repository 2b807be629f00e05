/*
 * Builds its message from the item id; for example, 42 gives "Item #42 not found.".
 */
using System;

namespace ZaldaLor.Synchronizer.Exceptions
{
    public class ItemNotFoundException : ApplicationException
    {
        public ItemNotFoundException(int itemId)
            : base($"Item #{itemId} not found.")
        {
        }
    }
}
