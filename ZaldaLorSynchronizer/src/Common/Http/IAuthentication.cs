/*
 * Applies one set of credentials to each supported HTTP client type; its hash string lets
 * HttpClientFactory tell credential sets apart.
 */
using ZaldaLor.Synchronizer.Common.Hash;
using System.Net;
using System.Net.Http;

namespace ZaldaLor.Synchronizer.Common.Http
{
    public interface IAuthentication : IHashable
    {
        void AddTo(WebClient webClient);

        void AddTo(HttpClient httpClient);

        void AddTo(HttpClientHandler httpClientHandler);

        void AddTo(HttpWebRequest httpWebRequest);
    }
}
