/*
 * Supplies Basic credentials through IAuthenticationFactory by passing the user name, password and
 * optional domain straight to BasicAuth.Create.
 */
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Client
{
	public class BasicAuthenticationFactory : IAuthenticationFactory
	{
		public IAuthentication Create(string userName, string password, string domain = null)
		{
			return BasicAuth.Create(userName, password, domain);
		}
	}
}
