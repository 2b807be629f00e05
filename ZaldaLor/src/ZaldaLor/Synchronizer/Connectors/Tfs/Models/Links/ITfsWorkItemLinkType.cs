/*
 * A link type with a reference name and separate names for its forward and reversed ends.
 */
namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links
{
    public interface ITfsWorkItemLinkType
    {
        string ReferenceName { get; }
        string ReversedEndName { get; }
        string ForwardEndName { get; }
    }
}
