/*
 * Pairs a work item type field definition with a value. The reference name and allowed values are
 * read from the definition; the value is fixed at construction.
 */
using System;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestField : IField
    {
        private readonly WorkItemTypeFieldInstance workItemTypeFieldInstance;

        public TfsRestField(
            WorkItemTypeFieldInstance workItemTypeFieldInstance,
            object value)
        {
            this.workItemTypeFieldInstance = workItemTypeFieldInstance ?? throw new ArgumentNullException(nameof(workItemTypeFieldInstance));

            Value = value;
        }

        public string ReferenceName => workItemTypeFieldInstance.ReferenceName;

        public object Value { get; }

        public bool Allows(string value)
        {
            // Exact match through Contains, so a field whose definition lists no allowed values
            // rejects every value.
            return workItemTypeFieldInstance.AllowedValues.Contains(value);
        }
    }
}
