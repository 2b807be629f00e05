/*
 * Creates fetchable IItem objects in two ways. One is for an existing item id, given credentials,
 * a cloud flag and a project GUID string. The other is an empty item of a given type in a project.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching
{
    public interface IFetchableFactory
    {
        IItem CreateFetchableItem(int itemId, TfsCredentials tfsCredentials, bool isCloudTfs, string projectGuid);
        IItem CreateFetchableEmptyItem(string typeName, IProject project, TfsCredentials tfsCredentials);
    }
}
