/*
 * Checks a migration token, a JWT, and reads its expiry and Jira Cloud URL. IsMigrationTokenValid
 * only requires a token that parses and has an expiration time that has not passed, because
 * issuer, audience, signing key and signature checks are switched off. GetMigrationPayloadIfValid
 * runs that check first and then reads the claims. On any failure it returns false with a null
 * payload instead of throwing.
 */
using log4net;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Migration;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Web.WebPages;
using Microsoft.IdentityModel.Tokens;
using Microsoft.VisualStudio.Services.Common;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration
{
    public class MigrationTokenProvider : IMigrationTokenProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MigrationTokenProvider));

        public bool GetMigrationPayloadIfValid(string token, out MigrationTokenPayload migrationTokenPayload)
        {
            if (!IsMigrationTokenValid(token))
            {
                migrationTokenPayload = null;

                return false;
            }

            try
            {
                // The token is parsed again here without another validation, since the earlier
                // check has already accepted it.
                var jwtToken = new JwtSecurityToken(token);
                var payload = new MigrationTokenPayload
                {
                    Expires = jwtToken.ValidTo.ToUnixEpochTime(),
                    JiraCloudUrl = jwtToken.Claims.First(claim => claim.Type == "jiraCloudUrl").Value.TrimEnd('/')
                };
                migrationTokenPayload = payload;

                return true;
            }
            catch (Exception e)
            {
                Log.Debug($"Migration token could not be deserialized. {e.Message}");
                migrationTokenPayload = null;

                return false;
            }
        }

        public bool IsMigrationTokenValid(string token)
        {
            // Null or empty tokens are rejected before any parsing.
            if (token.IsEmpty())
            {
                return false;
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            var validationParams = new TokenValidationParameters()
            {
                RequireExpirationTime = true,
                ValidateIssuer = false,
                ValidateAudience = false,
                ValidateIssuerSigningKey = false,
                RequireSignedTokens = false,
                SignatureValidator = (k, parameters) => new JwtSecurityToken(k)
            };

            try
            {
                tokenHandler.ValidateToken(token, validationParams, out _);

                return true;
            }
            catch (Exception e)
            {
                // Validation failures are only logged at debug level, and the caller just sees
                // false.
                Log.Debug($"Migration token could not be validated. {e.Message}");

                return false;
            }
        }
    }
}
