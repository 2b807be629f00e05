/*
 * Picks a single ValueMapping out of several candidates, with the TFS field as the deciding input.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Mapping
{
    public interface IMultiValueMappingResolver
    {
        ValueMapping Single(
            IReadOnlyCollection<ValueMapping> valueMappings,
            IField tfsField);
    }
}
