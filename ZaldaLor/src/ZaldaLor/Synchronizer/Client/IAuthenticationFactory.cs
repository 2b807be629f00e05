/*
 * Builds an IAuthentication from a user name, a password and an optional domain.
 */
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Client
{
    public interface IAuthenticationFactory
    {
        IAuthentication Create(string userName, string password, string domain = null);
    }
}
