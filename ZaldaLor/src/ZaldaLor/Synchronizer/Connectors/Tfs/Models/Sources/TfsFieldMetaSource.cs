/*
 * Base class for sources of TFS field metadata. It leaves field lookup and type listing to
 * subclasses and provides helpers that add special choices to a field's list of allowed default
 * values. Each helper creates the list when it is null before adding to it. The raise-error choice
 * goes to the front while the do-nothing and empty choices are appended, so the final order
 * depends on the order in which subclasses call the helpers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Domain.Entity;

// ReSharper disable PossibleMultipleEnumeration

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models.Sources
{
    public abstract class TfsFieldMetaSource : ITfsFieldMetaSource
    {
        public abstract bool IsTfsUserNameField(FieldMapping fieldMapping, CancellationToken cancellationToken);
        public abstract TfsFieldMeta GetFieldMetadata(FieldMapping mapping, CancellationToken cancellationToken);
        public abstract IEnumerable<string> GetAllItemTypeNames(CancellationToken cancellationToken);
        
        protected void AddRaiseErrorOption(string tfsFieldName, TfsFieldMeta fieldMeta)
        {
            // One specific field name is excluded from the raise-error choice; every other name
            // gets it.
            if (!new[] { "###TFS4JIRA###.JIRA.subtask.System.WorkItemType" }.Contains(tfsFieldName))
            {
                if (fieldMeta.AllowedDefaultValuesWithLabels == null)
                {
                    fieldMeta.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
                }

                fieldMeta.AllowedDefaultValuesWithLabels.Insert(0, new ValueWithLabel { Value = "-error-", Label = "Raise error" });
            }
        }

        /// <summary>
        /// Unlike the other two helpers, this one adds its choice to every field, whatever its
        /// name.
        /// </summary>
        protected void AddDoNothingOption(TfsFieldMeta meta)
        {
            if (meta.AllowedDefaultValuesWithLabels == null)
            {
                meta.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
            }
            meta.AllowedDefaultValuesWithLabels.Add(new ValueWithLabel { Value = "-skip-", Label = "Do nothing" });

        }
        protected void AddEmptyOption(string tfsFieldName, TfsFieldMeta fieldMeta)
        {
            // Work item type and state fields never get the empty choice. Names are matched
            // exactly, with case included.
            if (!new[] { "System.WorkItemType", "System.State" }.Contains(tfsFieldName))
            {
                if (fieldMeta.AllowedDefaultValuesWithLabels == null)
                {
                    fieldMeta.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
                }

                fieldMeta.AllowedDefaultValuesWithLabels.Add(new ValueWithLabel { Value = "-empty-", Label = "Empty value" });
            }
        }
    }
}
