/*
 * Issues and checks HMAC-SHA256 signed JWTs for API calls. CreateToken builds a token whose issuer
 * is the authority part of a URI and whose subject is a single Name claim; its lifetime comes from
 * configuration and defaults to one day. The string overload turns that token into its serialized
 * form. ValidateToken builds its parameters from the request URI with the same issuer rule and the
 * same key from the secret provider, so a token passes only when it is presented at the authority
 * it was issued for and was signed with the key the provider returns now. An expiration claim is
 * required, and the audience is not checked.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public class ApiAuthService : IApiAuthService
    {
        private readonly IConfigService configService;
        private readonly ISecretProvider secretProvider;
        private readonly IDateTimeProvider dateTimeProvider;

        public ApiAuthService(IConfigService configService, ISecretProvider secretProvider, IDateTimeProvider dateTimeProvider)
        {
            this.configService = configService;
            this.secretProvider = secretProvider;
            this.dateTimeProvider = dateTimeProvider;
        }

        /// <summary>
        /// The handler that built the token is handed back through the out parameter, so the caller
        /// can serialize the token with it, as the string overload does.
        /// </summary>
        public SecurityToken CreateToken(Uri issuerUrl, string subjectClaimValue, out SecurityTokenHandler handler)
        {
            handler = new JwtSecurityTokenHandler();
            var securityKey = GetSecurityKey();
            var now = dateTimeProvider.Now();
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                IssuedAt = now,
                Expires = now + GetTokenExpiration(),
                Issuer = GetIssuer(issuerUrl),
                Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, subjectClaimValue) }),
                SigningCredentials = new SigningCredentials(
                    securityKey,
                    SecurityAlgorithms.HmacSha256Signature)
            };

            return handler.CreateToken(tokenDescriptor);
        }

        public string CreateToken(Uri issuerUrl, string subjectClaimValue)
        {
            var token = CreateToken(issuerUrl, subjectClaimValue, out var handler);
            return handler.WriteToken(token);
        }

        /// <summary>
        /// A missing configuration entry falls back to one day, so a token issued at 10:00 expires
        /// at 10:00 the next day.
        /// </summary>
        private TimeSpan GetTokenExpiration() =>
            configService.Get("profileRestApiJwtExpirationTimeSpan", TimeSpan.FromDays(1));

        [SuppressMessage("ReSharper", "UnusedVariable")]
        public ClaimsPrincipal ValidateToken(string value, Uri requestUri)
        {
            var handler = new JwtSecurityTokenHandler();

            var parameters = GetTokenValidationParameters(requestUri);
            // JwtSecurityTokenHandler.ValidateToken throws when the signature, issuer or lifetime
            // check fails, so a caller gets a principal only for a token that passed every check.
            var claimsPrincipal = handler.ValidateToken(value, parameters, out var token);

            return claimsPrincipal;
        }

        private TokenValidationParameters GetTokenValidationParameters(Uri issuerUrl)
        {
            var securityKey = GetSecurityKey();

            var parameters = new TokenValidationParameters()
            {
                RequireExpirationTime = true,
                ValidateIssuer = true,
                ValidIssuer = GetIssuer(issuerUrl),
                ValidateAudience = false,
                IssuerSigningKey = securityKey
            };
            
            return parameters;
        }
        
        private SymmetricSecurityKey GetSecurityKey()
        {
            return secretProvider.GetSecurityKey();
        }

        private string GetIssuer(Uri issuerUrl) => issuerUrl.GetLeftPart(UriPartial.Authority);
    }
}
