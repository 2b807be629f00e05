/*
 * Answers questions about the TFS side of a field mapping: whether it is a user-name field, and
 * what its TfsFieldMeta is. It also lists item type names, and every call is synchronous but takes
 * a cancellation token.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using System.Collections.Generic;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models.Sources
{
    public interface ITfsFieldMetaSource
    {
        bool IsTfsUserNameField(FieldMapping fieldMapping, CancellationToken cancellationToken);

        TfsFieldMeta GetFieldMetadata(FieldMapping mapping, CancellationToken cancellationToken);
        IEnumerable<string> GetAllItemTypeNames(CancellationToken cancellationToken);
    }
}
