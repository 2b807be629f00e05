/*
 * Web API authentication filter for Bearer tokens. AuthenticateAsync reads the Authorization
 * header, passes the token and request URI to the auth service, and on success sets the request
 * principal; any failure sets an error result that answers 401. A request with no Authorization
 * header, or with another scheme, is left untouched, with neither a principal nor an error set
 * here. ChallengeAsync then wraps whatever result the pipeline produced, so that a final 401 also
 * carries a Bearer challenge.
 */
using System;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Filters;
using log4net;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Auth
{
    public class AuthenticationFilter : Attribute, IAuthenticationFilter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuthenticationFilter));
        private const string BearerAuthSchemeName = "Bearer";
        /// <summary>
        /// Only the second constructor sets this. If the parameterless one was used, the
        /// ValidateToken call throws inside the try, and the request fails with an "Invalid token:"
        /// reason.
        /// </summary>
        private readonly IApiAuthService apiAuthService;

        /// <summary>
        /// Returning false tells Web API that only one instance of this filter applies at a given
        /// scope.
        /// </summary>
        public bool AllowMultiple
        {
            get { return false; }
        }

        public AuthenticationFilter()
        {
        }

        public AuthenticationFilter(IApiAuthService apiAuthService)
        {
            this.apiAuthService = apiAuthService;
        }

        public async Task AuthenticateAsync(HttpAuthenticationContext context,
            CancellationToken cancellationToken)
        {
            HttpRequestMessage request = context.Request;
            var authorization = request.Headers.Authorization;
            if (authorization == null)
            {
                return;
            }

            // The comparison ignores case, so both "bearer" and "BEARER" are accepted as this
            // scheme.
            if (!string.Equals(authorization.Scheme, BearerAuthSchemeName, StringComparison.OrdinalIgnoreCase))
            {                
                return;
            }

            System.Security.Claims.ClaimsPrincipal principal;

            try
            {
                if (string.IsNullOrEmpty(authorization.Parameter))
                {
                    context.ErrorResult = new AuthenticationFailureResult("Missing credentials", request);
                    return;
                }

                principal = apiAuthService.ValidateToken(authorization.Parameter, request.RequestUri);
            }
            catch (Exception e)
            {
                Log.Warn("Token validation failed with exception: " + e.Message, e);
                // The exception message becomes part of the reason phrase, and
                // AuthenticationFailureResult keeps only the text before its first newline.
                context.ErrorResult = new AuthenticationFailureResult("Invalid token:" + e.Message, request);
                return;
            }

            // A service that returns null instead of throwing is treated as rejecting the token.
            if (principal == null)
            {
                context.ErrorResult = new AuthenticationFailureResult("Invalid token", request);
            }
            else
            {
                context.Principal = principal;
            }
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, 
            CancellationToken cancellationToken)
        {
            var challenge = new System.Net.Http.Headers.AuthenticationHeaderValue(BearerAuthSchemeName);
            // This wraps the existing result rather than replacing it. The Bearer challenge only
            // shows up if that result's final status is 401.
            context.Result = new AddChallengeOnUnauthorizedResult(challenge, context.Result);
            return Task.CompletedTask;
        }
    }
}
