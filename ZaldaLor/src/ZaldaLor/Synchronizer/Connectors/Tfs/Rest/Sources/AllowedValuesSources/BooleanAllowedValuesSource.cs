/*
 * Supplies the fixed allowed values "True" and "False" for Boolean fields, ignoring every
 * argument.
 */
using System.Collections.Generic;
using System.Threading;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public class BooleanAllowedValuesSource : IAllowedValuesSource
    {
        /// <summary>
        /// Builds a new two-item list on each call, so callers may change it freely.
        /// </summary>
        public IEnumerable<ValueWithLabel> GetAllowedValues(string projectId, string fieldName, SynchronizationProfile synchronizationProfile, CancellationToken cancellationToken)
        {
            return new List<ValueWithLabel>
            {
                new ValueWithLabel("True"),
                new ValueWithLabel("False")
            };
        }
    }
}
