/*
 * A work item type with a display name and a separate reference name.
 */
namespace ZaldaLor.Synchronizer.Connectors.Generic.Models
{
    public interface IWorkItemType
    {
        string Name { get; }
        string ReferenceName { get; }

    }
}
