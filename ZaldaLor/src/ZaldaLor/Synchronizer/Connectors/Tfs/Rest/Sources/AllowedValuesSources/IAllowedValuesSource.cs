/*
 * Lists the labelled allowed values of a named field in a project given by id, within a
 * synchronization profile. The call is synchronous and takes a cancellation token.
 */
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using System.Collections.Generic;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public interface IAllowedValuesSource
    {
        IEnumerable<ValueWithLabel> GetAllowedValues(string projectId,
            string fieldName,
            SynchronizationProfile synchronizationProfile,
            CancellationToken cancellationToken);
    }
}
