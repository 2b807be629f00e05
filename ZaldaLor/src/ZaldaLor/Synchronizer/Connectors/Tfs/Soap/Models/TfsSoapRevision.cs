/*
 * Captures one TFS revision in plain properties: item id, history, revision number, author, change
 * date and state, each read with GetFieldValueOrDefault. System.Reason and the resolved-reason
 * field are kept in a dictionary with empty strings stored as null. GetFieldValue reads only from
 * that dictionary.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Extensions;

using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapRevision : IRevision
    {
        public string History { get; }
        public int Rev { get; }
        public string ChangedBy { get;}
        public DateTime ChangedDate { get; }
        public string Status { get; }
        public int ItemId { get; }

        /// <summary>
        /// Holds just the two reason keys filled by the constructor, and any other name gives null
        /// from GetFieldValue.
        /// </summary>
        private IDictionary<string, object> values = new Dictionary<string, object>();

        public TfsSoapRevision(Revision tfsRevision)
        {
            if (tfsRevision == null)
            {
                throw new ArgumentNullException("tfsRevision");
            }

            ItemId = tfsRevision.WorkItem.Id;
            History = tfsRevision.Fields.GetFieldValueOrDefault<string>("System.History");
            Rev = tfsRevision.Fields.GetFieldValueOrDefault<int>("System.Rev");
            ChangedBy = tfsRevision.Fields.GetFieldValueOrDefault<string>("System.ChangedBy");
            ChangedDate = tfsRevision.Fields.GetFieldValueOrDefault<DateTime>("System.ChangedDate");
            Status = tfsRevision.Fields.GetFieldValueOrDefault<string>("System.State");
            MapAndReplaceEmptyStringWithNull("System.Reason", tfsRevision);
            MapAndReplaceEmptyStringWithNull("Microsoft.VSTS.Common.ResolvedReason", tfsRevision);
        }

        private void MapAndReplaceEmptyStringWithNull(string key, Revision tfsRevision)
        {
            var val = tfsRevision.Fields.GetFieldValueOrDefault<string>(key);
            // Empty becomes null, so a blank reason reads the same as a missing one.
            values[key] = string.IsNullOrEmpty(val) ? null : val;
        }

        public object GetFieldValue(string fieldName)
        {
            values.TryGetValue(fieldName, out object value);
            return value;
        }
    }
}
