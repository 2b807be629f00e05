/*
 * Chooses one value mapping from several for a target field. Arguments are checked first. Then
 * four predicates are tried in priority order, and the first mapping that meets the earliest
 * matching predicate is returned: allowed and default, then allowed, then default, then any
 * mapping at all.
 */
using System;
using System.Collections.Generic;
using LanguageExt;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using System.Linq;

namespace ZaldaLor.Synchronizer.Mapping
{
   public class MultiValueMappingResolver : IMultiValueMappingResolver
   {
      /// <summary>
      /// Throws for a null field, a null collection or an empty collection before any selection
      /// runs.
      /// </summary>
      public ValueMapping Single(IReadOnlyCollection<ValueMapping> valueMappings, IField tfsField)
      {
         ValidateArguments(valueMappings, tfsField);
         return SelectFirstApplicableMapping(valueMappings, tfsField);
      }

      private static ValueMapping SelectFirstApplicableMapping(IReadOnlyCollection<ValueMapping> valueMappings, IField tfsField)
      {
         bool isAny(ValueMapping v) { return true; }

         // Order sets priority, not collection order. E.g. with A allowed only and B allowed and
         // default, B wins at the first predicate even though A comes first.
         foreach (var testCase in new Func<ValueMapping, bool>[]
         {
            v => tfsField.Allows(v.TfsValue) && v.IsDefault,
            v => tfsField.Allows(v.TfsValue),
            v => v.IsDefault, // default value
            isAny
         })
         {
            var mp = valueMappings.FirstOrDefault(testCase);
            if (mp != null)
            {
               return mp;
            }
         }

         return valueMappings.First();
      }

      private static void ValidateArguments(IReadOnlyCollection<ValueMapping> valueMappings, IField tfsField)
      {
         if (tfsField == null)
         {
            throw new ArgumentNullException(nameof(tfsField));
         }
         if (valueMappings == null)
         {
            throw new ArgumentNullException(nameof(valueMappings));
         }
         if (valueMappings.Count == 0)
         {
            throw new ArgumentException(nameof(valueMappings));
         }
      }
   }
}
