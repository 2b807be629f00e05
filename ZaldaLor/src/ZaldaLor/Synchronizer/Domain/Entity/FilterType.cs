/*
 * The side a filter applies to, numbered from 1, so a zero default matches no named member.
 */
namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public enum FilterType
    {
        Jira = 1,
        Tfs = 2
    }
}
