/*
 * Passes rich-text TFS values through as plain text, with no markup conversion. Reading stamps
 * every result, empty ones included, with the context's work item id, which is null when there is
 * no context. Writing joins all strings with the mapping's list separator.
 */
using System.Collections.Generic;
using System.Threading;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsRichTextCasterWithoutConversion : TfsCaster
    {
        private readonly FieldMapping mapping;
        private readonly SynchronizationContext context;

        public TfsRichTextCasterWithoutConversion(SynchronizationContext context, FieldMapping mapping)
        {
            this.mapping = mapping;
            this.context = context;
        }

        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            if (tfsValue == null)
            {
                return new IntermediateFieldValue()
                {
                    TfsWorkItemId = context?.TfsWorkItemId
                };
            }
            var value = tfsValue.ToString();
            // Non-empty text becomes a one-element list plus the same text as the unsplit value.
            return value.Length == 0 ? new IntermediateFieldValue()
            {
                TfsWorkItemId = context?.TfsWorkItemId
            } : new IntermediateFieldValue(new List<string> { value }, value, context?.TfsWorkItemId);
        }

        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            if (value.Value.Count == 0)
            {
                // An empty value writes an empty string rather than null.
                return "";
            }
            // With no separator set the parts run together. For example, "a" and "b" with ", "
            // give "a, b", and with no separator they give "ab".
            return string.Join((mapping.TfsListSeparator ?? ""), value.Value.ToArray());
        }
    }
}
