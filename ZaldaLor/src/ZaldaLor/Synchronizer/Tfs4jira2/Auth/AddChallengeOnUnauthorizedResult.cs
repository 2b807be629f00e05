/*
 * Wraps another action result and, once that result has produced its response, adds a
 * WWW-Authenticate challenge if the status is 401 Unauthorized. The inner result always runs first
 * and its response is returned, with the challenge added when needed. The challenge is added only
 * if no existing header already uses the same scheme, so wrapping the same result more than once
 * adds no duplicate.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Auth
{
    public class AddChallengeOnUnauthorizedResult : IHttpActionResult
    {
        private readonly AuthenticationHeaderValue challenge;
        private readonly IHttpActionResult httpActionResult;

        public AddChallengeOnUnauthorizedResult(AuthenticationHeaderValue challenge, IHttpActionResult httpActionResult)
        {
            this.challenge = challenge;
            this.httpActionResult = httpActionResult;
        }

        public async Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            var result = await httpActionResult.ExecuteAsync(cancellationToken);

            if (result.StatusCode == HttpStatusCode.Unauthorized)
            {
                AddSchemeChallengeIfNotPresent(result);
            }

            return result;
        }

        private void AddSchemeChallengeIfNotPresent(HttpResponseMessage response)
        {
            var headers = response.Headers.WwwAuthenticate;

            // The scheme check uses ordinal string inequality, so it is case-sensitive: "bearer"
            // and "Bearer" count as different schemes. An empty header list makes All return true,
            // so the challenge is added.
            if (headers.All(x => x.Scheme != challenge.Scheme))
            {
                headers.Add(challenge);
            }
        }
    }
}
