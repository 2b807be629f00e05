/*
 * Builds a 401 Unauthorized response that carries the originating request and a reason phrase cut
 * at its first newline, and returns it as an already completed task.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Auth
{
    public class AuthenticationFailureResult : IHttpActionResult
    {
        private readonly string reasonPhrase;
        private readonly HttpRequestMessage request;

        public AuthenticationFailureResult(string reasonPhrase, HttpRequestMessage request)
        {
            this.reasonPhrase = reasonPhrase;
            this.request = request;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(
                new HttpResponseMessage(HttpStatusCode.Unauthorized)
                {
                    ReasonPhrase = RemoveAllTextAfterFirstNewLine(reasonPhrase),
                    RequestMessage = request
                });
        }

        private string RemoveAllTextAfterFirstNewLine(string reasonPhrase)
        {
            if ( string.IsNullOrEmpty(reasonPhrase) )
                return string.Empty;

            var index = reasonPhrase.IndexOf('\n');
            
            // An index of -1 (no newline) or 0 (newline as the first character) returns the phrase
            // unchanged. For example, "Invalid token:bad\nmore" has its newline at 17 and becomes
            // "Invalid token:bad", while null or empty input has already become an empty string.
            if ( index <= 0 )
                return reasonPhrase;


            return reasonPhrase.Substring(0, index);
        }
    }
}
