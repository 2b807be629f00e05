/*
 * A mutable pair of ids whose two type parameters let each side have its own id type.
 */
namespace ZaldaLor.Synchronizer.Connectors.Generic.Models
{
    public interface IPair<TJiraIdType, TTfsIdType>
    {
        TJiraIdType IssueFieldId { get; set; }
        TTfsIdType WorkItemFieldId { get; set; }
    }
}
