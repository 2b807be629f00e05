/*
 * An immutable record that pairs a Jira field key with whether that field can be edited.
 */
namespace ZaldaLor.Synchronizer.Services.Jira.Meta
{
    public class JiraFieldEditMeta
    {
        public readonly string Key;
        public readonly bool IsEditable;
        public JiraFieldEditMeta (string key, bool isEditable)
        {
            Key = key;
            IsEditable = isEditable;
        }
    }
}
