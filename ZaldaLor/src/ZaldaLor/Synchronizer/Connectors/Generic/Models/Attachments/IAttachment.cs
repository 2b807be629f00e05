/*
 * Describes one attachment: a numeric id, a name, a byte size, a URL and a creation flag, plus a
 * method that produces a further Uri.
 */
using System;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments
{
    public interface IAttachment
    {
        long Id { get; }
        string Name { get; }
        long SizeInBytes { get; }
        Uri Url { get; }
        bool ShouldBeCreated { get; }

        Uri GenerateUrlForInnerText();
    }
}
