/*
 * Implements a plain GET for IRestClient by delegating to RestClient.Request with no JSON body, no
 * extra headers and an empty array of expected status codes.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Client
{
    public class DefaultRestClient : IRestClient
    {
        public Task<System.IO.Stream> Get(string url, IAuthentication authentication)
        {
            return Client.RestClient.Request(HttpMethod.Get, url, json: null, expectedCodes: System.Array.Empty<HttpStatusCode>(), authentication, headers: null);
        }
    }
}
