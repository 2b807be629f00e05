/*
 * Writes a multi-valued intermediate value as a Jira JSON array. Each element is passed, one at a
 * time, through an element-level conversion delegate that JiraCasterFactory supplies.
 */
using System;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public partial class JiraArrayCaster : IJiraCaster
    {
        /// <summary>
        /// Converts one single-element intermediate value into one array item; the factory's lambda
        /// captures the mapping and field metadata.
        /// </summary>
        private readonly Func<SyncProfile, IntermediateFieldValue, JToken> caster;

        public JiraArrayCaster(Func<SyncProfile, IntermediateFieldValue, JToken> caster)
        {
            this.caster = caster;
        }

        private JToken GetEmptyJiraValue()
        {
            return new JArray();
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            var values = value.Value;

            // An empty list yields an empty JArray without calling the delegate.
            if (values.Count == 0)
            {
                return GetEmptyJiraValue();
            }

            var jArray = new JArray();

            foreach (var val in values)
            {
                var intermediateFieldValue = new IntermediateFieldValue(val);
                // Null elements are dropped, so ["a", null, "b"] produces a two-item array and
                // every item after a null shifts down one position.
                if (val == null)
                {
                    continue;
                }
                jArray.Add(caster(syncProfile, intermediateFieldValue));
            }

            return jArray;
        }
    }
}
