/*
 * Supplies NTLM credentials through IAuthenticationFactory by passing the user name, password and
 * domain straight to NtlmAuth.Create.
 */
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Client
{
    public class NtlmAuthenticationFactory : IAuthenticationFactory
    {
        public IAuthentication Create(string userName, string password, string domain)
        {
            return NtlmAuth.Create(userName, password, domain);
        }
    }
}
