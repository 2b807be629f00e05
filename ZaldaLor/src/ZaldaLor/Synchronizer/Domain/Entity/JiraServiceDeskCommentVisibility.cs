/*
 * Comment visibility options, where External is zero and therefore the default.
 */
namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public enum JiraServiceDeskCommentVisibility
    {
        External,
        Internal
    }
}
