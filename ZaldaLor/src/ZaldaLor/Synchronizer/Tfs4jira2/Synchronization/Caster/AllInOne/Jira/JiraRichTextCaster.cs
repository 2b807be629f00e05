/*
 * Wraps another Jira caster: reading passes straight through, while writing first shortens the
 * text through IJiraRichTextLengthControl. That control is given a link to the TFS work item to
 * add when the text is cut.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Comments;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    /// <summary>
    /// Writes rich text through another caster after cutting it to the length Jira accepts; the
    /// cut text ends with a link to the work item. Reading is left to the other caster.
    /// </summary>
    public class JiraRichTextCaster : IJiraCaster
    {
        private readonly IJiraRichTextLengthControl jiraRichTextLengthControl;
        private readonly IJiraCaster textCaster;

        public JiraRichTextCaster(IJiraRichTextLengthControl jiraRichTextLengthControl, IJiraCaster textCaster)
        {
            this.jiraRichTextLengthControl = jiraRichTextLengthControl;
            this.textCaster = textCaster;
        }

        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            return textCaster.JiraValueToIntermediateValue(context, jiraValue, mapping, fieldMeta);
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            // Null or empty values pass through uncut, as there is no text to shorten.
            if (value.Value == null || value.Value.Count == 0)
            {
                return textCaster.IntermediateValueToJiraValue(syncProfile, value, mapping, fieldMeta);
            }

            var tfsUrl = $"{syncProfile.TfsUrl}/web/wi.aspx?pcguid={syncProfile.TfsCollection}&id={value.TfsWorkItemId}";
            // The raw value is used when present; otherwise only the first value is used and any
            // further values are dropped.
            var text = value.HasRawValue ? value.RawValue : value.Value[0];
            // The new value is built from the cut text alone, so the other caster gets nothing
            // else from the original value.
            var cutValue = new IntermediateFieldValue(jiraRichTextLengthControl.TruncateTextAndAddInfoIfNeeded(text, tfsUrl));
            return textCaster.IntermediateValueToJiraValue(syncProfile, cutValue, mapping, fieldMeta);
        }
    }
}
