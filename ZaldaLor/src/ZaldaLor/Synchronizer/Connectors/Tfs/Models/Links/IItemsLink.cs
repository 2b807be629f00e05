/*
 * A link to another item by id and link type, where only the direction flag can be set.
 */
namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links
{
    public interface IItemsLink
    {
        int DestinationItemId { get; }
        string LinkType { get; }
        bool IsReversedDirection { get; set; }
    }
}
