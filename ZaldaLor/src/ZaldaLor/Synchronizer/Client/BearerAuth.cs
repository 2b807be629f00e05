/*
 * Attaches a bearer token as an Authorization header to several HTTP client types. The token is
 * prefixed with the scheme name once, in the constructor, and that full header string drives
 * header insertion, hashing and equality.
 */
using System;
using System.Net;
using System.Net.Http;
using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Client
{
    /// <summary>
    /// Bearer token authentication support.
    /// </summary>
    public class BearerAuth : IAuthentication, IHashable, IEquatable<BearerAuth>
    {
        public const string SCHEMA = "Bearer";

        private readonly string token;

        private BearerAuth(string token)
        {
            this.token = $"{SCHEMA} {token}";
        }

        public static BearerAuth Create(string token)
        {
            return new BearerAuth(token);
        }

        public void AddTo(HttpWebRequest webRequest)
        {
            webRequest.Headers.Add("Authorization", this.token);
        }

        public void AddTo(WebClient webClient)
        {
            webClient.Headers.Add("Authorization", this.token);
        }

        public void AddTo(HttpClient httpClient)
        {
            httpClient.DefaultRequestHeaders.Add("Authorization", this.token);
        }

        /// <summary>
        /// Makes no change to the handler, because the token is carried only by the header-based
        /// overloads.
        /// </summary>
        public void AddTo(HttpClientHandler httpClientHandler)
        {
        }

        /// <summary>
        /// The literal type-name prefix marks this hash input as coming from bearer credentials.
        /// </summary>
        public string GetStringToHash()
        {
            return "BearerAuth" + this.token;
        }

        /// <summary>
        /// Equality compares only the stored header strings, using the default ordinal string
        /// comparison.
        /// </summary>
        public bool Equals(BearerAuth other)
        {
            if (other == null)
            {
                return false;
            }

            if (!string.Equals(this.token, other.token))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hashes the header string with the same seed and multiplier as the other authentication
        /// types. The unchecked block lets the arithmetic wrap around.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = 352033288;
                hashCode = (hashCode * -1521134295) + this.token.GetHashCode();
                return hashCode;
            }
        }
    }
}
