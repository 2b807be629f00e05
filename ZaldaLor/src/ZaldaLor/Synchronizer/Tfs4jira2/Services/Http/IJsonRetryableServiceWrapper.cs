/*
 * Declares an authenticated JSON PUT that expects a given status code and may be retried.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Http
{
	public interface IJsonRetryableServiceWrapper
	{
		/// <summary>
		/// If the caller omits them, headers default to null and attemptCount defaults to 3.
		/// </summary>
		Task<JsonHttpResponse> RetryablePutJson(
			string url,
			IAuthentication auth,
			dynamic json,
			HttpStatusCode expectedCode,
			CancellationToken cancelToken,
			IDictionary<string, string> headers = null,
			int attemptCount = 3);
	}
}
