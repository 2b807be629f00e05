using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    /// <summary>
    /// The Jira-to-intermediate half of the casters whose files hold only the writing half: the
    /// value is read as the list of its strings, one per array element.
    /// </summary>
    public partial class JiraArrayCaster
    {
        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            return new IntermediateFieldValue(JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta));
        }
    }

    public partial class JiraUnknownCaster
    {
        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            return new IntermediateFieldValue(JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta));
        }
    }

    public partial class JiraUnknownArrayCaster
    {
        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            return new IntermediateFieldValue(JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta));
        }
    }
}
