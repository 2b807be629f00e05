/*
 * Applies the same first-wins rule as for issues, keyed on work item id: the first call for an id
 * records it and returns true, and later calls for that id return false.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

public class DuplicateWorkItems
{
    private readonly System.Collections.Generic.HashSet<int> proccessedWorkItemIds = new System.Collections.Generic.HashSet<int>();

    public bool NotADuplicate(ZaldaLor.Synchronizer.Connectors.Generic.Models.IItem wi)
    {
        int id = wi.Id;
        if (proccessedWorkItemIds.Contains(id))
        {
            return false;
        }
        proccessedWorkItemIds.Add(id);
        return true;
    }
}
