/*
 * Fetches a URL with the given authentication and yields the response body as a stream,
 * asynchronously.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Client
{
    public interface IRestClient
    {
       Task<Stream> Get(string url, IAuthentication authentication);
    }
}
