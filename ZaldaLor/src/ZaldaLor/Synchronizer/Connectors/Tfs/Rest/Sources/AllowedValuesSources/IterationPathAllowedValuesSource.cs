/*
 * Serves allowed values for tree-path mapped fields by passing every argument straight to the
 * iteration path view source.
 */
using System.Collections.Generic;
using System.Threading;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public class IterationPathAllowedValuesSource : IAllowedValuesSource
    {
        private readonly TfsRestIterationPathViewSource iterationPathViewSource;
        /// <summary>
        /// Stores the view source as given, with no null check.
        /// </summary>
        public IterationPathAllowedValuesSource(TfsRestIterationPathViewSource iterationPathViewSource)
        {
            this.iterationPathViewSource = iterationPathViewSource;
        }

        public IEnumerable<ValueWithLabel> GetAllowedValues(string projectId, string fieldName, SynchronizationProfile synchronizationProfile, CancellationToken cancellationToken)
        {
            return iterationPathViewSource.GetTreePathFieldAllowedValues(projectId,
                                                                         fieldName,
                                                                         synchronizationProfile,
                                                                         cancellationToken);
        }
    }
}
