/*
 * Authentication that adds nothing to any client type, for endpoints that need no credentials.
 */
using ZaldaLor.Synchronizer.Common.Hash;
using System.Net;
using System.Net.Http;

namespace ZaldaLor.Synchronizer.Common.Http
{
    public struct NullAuth : IAuthentication, IHashable
    {
        /// <summary>
        /// A single shared boxed instance; the struct is stateless, so every copy behaves the same.
        /// </summary>
        public static IAuthentication None { get; } = new NullAuth();

        public void AddTo(HttpClientHandler httpClientHandler)
        {
        }

        public void AddTo(WebClient webClient)
        {
        }

        public void AddTo(HttpClient client)
        {
        }

        public void AddTo(HttpWebRequest httpWebRequest)
        {
        }

        public string GetStringToHash()
        {
            // A constant hash string, so all unauthenticated clients for the same address share
            // one cache key.
            return nameof(NullAuth);
        }
    }
}
