/*
 * Picks one of two injected authentication factories by an authentication type string. It returns
 * the same instance held since construction rather than building a new one per call.
 */
using ZaldaLor.Synchronizer;

namespace ZaldaLor.Synchronizer.Client
{
    public class AuthenticationFactoryProvider : IAuthenticationFactoryProvider
    {
        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly IAuthenticationFactory ntlmAuthenticationFactory;

        public AuthenticationFactoryProvider(IAuthenticationFactory basicAuthenticationFactory, IAuthenticationFactory ntlmAuthenticationFactory)
        {
            this.basicAuthenticationFactory = basicAuthenticationFactory;
            this.ntlmAuthenticationFactory = ntlmAuthenticationFactory;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "basic" or "ntlm" fall through to the default
        /// branch.
        /// </summary>
        public IAuthenticationFactory ProvideAuthenticationFactory(string authenticationType)
        {
            switch (authenticationType)
            {
                case "Basic":
                    return basicAuthenticationFactory;
                case "NTLM":
                    return ntlmAuthenticationFactory;
                default:
                    // Any other value, null included, throws NotImplementedException with the
                    // requested type as its message.
                    throw new System.NotImplementedException(authenticationType);
            }
        }
    }

    public interface IAuthenticationFactoryProvider
    {
        IAuthenticationFactory ProvideAuthenticationFactory(string authenticationType);
    }
}
