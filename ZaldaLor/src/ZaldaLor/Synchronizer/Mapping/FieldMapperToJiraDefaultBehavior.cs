/*
 * A byte-sized setting for how mapping to Jira handles defaults, where Unspecified is zero and
 * therefore the default.
 */
namespace ZaldaLor.Synchronizer.Mapping
{
    public enum FieldMapperToJiraDefaultBehavior : byte
    {
        Unspecified = 0,
        NoDefault = 1,
        NoEmpty = 2
    }
}
