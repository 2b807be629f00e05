/*
 * Copy modes for a sync profile: none, copy as a TFS repository, or copy as a Git repository.
 */
namespace ZaldaLor.Synchronizer.Controllers
{
    public enum CopySyncProfileMode
    {
        None,
        CopyAsTfsRepository,
        CopyAsGitRepository
    }
}
