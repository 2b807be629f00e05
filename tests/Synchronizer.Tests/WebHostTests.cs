/*
 * Drives the running web host over HTTP to check that the admin pages sit behind forms sign-in and
 * that the REST API accepts only bearer tokens this host issues. Anonymous requests and a wrong
 * password are compared with a session from the shared fixture, which is then logged off. A token
 * read from a signed-in page is then compared with no token and with one signed by another issuer
 * and key.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Synchronizer.Tests
{
    /// <summary>Sign-in and the REST API token, through the program as the web host runs it.</summary>
    [Collection("web host")]
    public class WebHostTests
    {
        private readonly WebHostFixture host;

        /// <summary>
        /// xUnit passes in the single fixture shared by every class in the "web host" collection,
        /// and tests in one collection do not run in parallel.
        /// </summary>
        public WebHostTests(WebHostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void Sign_in_reaches_the_profiles_and_sign_out_closes_them()
        {
            var anonymous = new WebSession(host.BaseUrl);
            // A protected page requested without a sign-in must answer 302 toward the logon page,
            // not with content.
            var redirect = anonymous.Get("Tfs/Index");
            Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
            Assert.StartsWith("/Account/LogOn", redirect.Headers.Location.OriginalString);

            // A wrong password re-renders the logon form with 200 instead of redirecting.
            var refused = anonymous.Post("Account/LogOn", ("UserName", "admin"), ("Password", "wrong"));
            Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
            Assert.Contains("<h2>Log on</h2>", refused.Content.ReadAsStringAsync().Result);

            var session = host.SignIn();
            Assert.Contains("Synchronization profiles", session.GetText("Tfs/Index"));
            // Expects an empty list, so no other test on the shared host may leave a profile
            // behind.
            Assert.Equal("[]", session.GetText("Tfs/GetAllProfiles"));

            session.Get("Account/LogOff");
            // The same cookies that reached the page before must be redirected again once logged
            // off.
            Assert.Equal(HttpStatusCode.Found, session.Get("Tfs/Index").StatusCode);
        }

        [Fact]
        public void Api_answers_only_with_the_token_of_this_host()
        {
            var token = host.SignIn().GetText("Account/ApiToken");
            var api = new HttpClient { BaseAddress = new Uri(host.BaseUrl) };

            // Without an Authorization header the API refuses the call.
            Assert.Equal(HttpStatusCode.Unauthorized, api.GetAsync("api/test/testone/hello").Result.StatusCode);

            api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var answer = api.GetAsync("api/test/testone/hello").Result;
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Contains("You've said: hello", answer.Content.ReadAsStringAsync().Result);

            // The token is unexpired and claims the same user, but its issuer and its 32-character
            // HMAC key both differ from the host's; the test only requires that it be refused.
            var foreign = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("http://elsewhere.test", null,
                new[] { new System.Security.Claims.Claim("name", "admin") }, null, DateTime.UtcNow.AddHours(1),
                new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(new string('k', 32))), SecurityAlgorithms.HmacSha256)));
            api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", foreign);
            Assert.Equal(HttpStatusCode.Unauthorized, api.GetAsync("api/test/testone/hello").Result.StatusCode);
        }
    }
}
