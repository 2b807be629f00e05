/*
 * A work item type known only by its name; the reference name is always set to an empty string.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models
{
    public class TfsSoapWorkItemType : IWorkItemType
    {
        public string Name { get; }
        public string ReferenceName { get; }
        

        public TfsSoapWorkItemType(string Name)
        {
            this.Name = Name;
            ReferenceName = "";
        }
    }
}
