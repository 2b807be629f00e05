/*
 * Returns one TfsUserIdentity and takes no parameter that would choose which one.
 */
using ZaldaLor.Synchronizer.Models.Tfs;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Sources
{
    public interface ITfsAuthorizedIdentitySource
    {
        TfsUserIdentity GetAuthorizedTfsIdentity();
    }
}
