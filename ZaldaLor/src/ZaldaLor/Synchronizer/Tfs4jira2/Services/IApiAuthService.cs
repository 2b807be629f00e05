using System;
using System.Security.Claims;
using System.Web;
using log4net;
using Microsoft.IdentityModel.Tokens;
using ZaldaLor.Synchronizer.Exceptions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    /// <summary>
    /// Creates and checks API tokens.
    /// </summary>
    public interface IApiAuthService
    {
        /// <summary>
        /// Also returns the handler so the caller can write the token out.
        /// </summary>
        SecurityToken CreateToken(
            Uri issuerUrl, string subjectClaimValue, out SecurityTokenHandler handler);

        /// <summary>
        /// Returns the token already written as a string.
        /// </summary>
        string CreateToken(Uri issuerUrl, string subjectClaimValue);

        /// <summary>
        /// Validates an {issuerUrl} in audience claim and returns claims from a token.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="requestUri"></param>
        /// <returns></returns>
        ClaimsPrincipal ValidateToken(string value, Uri requestUri);
    }
}
