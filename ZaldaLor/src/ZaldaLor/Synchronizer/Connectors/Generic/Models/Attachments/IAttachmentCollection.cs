/*
 * A read-only, countable collection of attachments that still accepts new attachments one at a
 * time through Add.
 */
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments
{
    public interface IAttachmentCollection : IReadOnlyCollection<IAttachment>
    {
        void Add(IAttachment attachment);
    }
}
