/*
 * Captures one revision of a work item, keeping only the item id, the state and the two reason
 * fields as strings. GetFieldValue answers only for the two reason reference names and returns
 * null for any other name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Extensions;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestRevision : IRevision
    {
        [ExcludeFromCodeCoverage]
        public int ItemId { get; }

        [ExcludeFromCodeCoverage]
        public string Status { get; }

        private IDictionary<string, string> values = new Dictionary<string, string>();

        public TfsRestRevision(int? itemId, IDictionary<string, object> fields)
        {
            // A revision without an item id is rejected rather than given a default id.
            if (!itemId.HasValue)
            {
                throw new ArgumentNullException(nameof(itemId));
            }

            if (fields == null)
            {
                throw new ArgumentNullException(nameof(fields));
            }

            this.ItemId = itemId.Value;
            this.Status = fields.GetFieldValueOrDefault<string>("System.State");
            this.Map("Microsoft.VSTS.Common.ResolvedReason", fields);
            this.Map("System.Reason", fields);
        }

        /// <summary>
        /// Records the value under its reference name even when it is the default, so both reason
        /// keys are always present. The returned value is not used by the constructor.
        /// </summary>
        private string Map(string key, IDictionary<string, object> fields)
        {
            var value = fields.GetFieldValueOrDefault<string>(key);
            this.values[key] = value;
            return value;
        }

        public object GetFieldValue(string fieldName)
        {
            this.values.TryGetValue(fieldName, out var value);
            return value;
        }
    }
}
