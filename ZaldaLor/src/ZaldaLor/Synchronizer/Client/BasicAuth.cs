/*
 * Builds an HTTP Basic Authorization header value once, in the constructor, and attaches it to
 * whichever HTTP client object a caller passes in. The user, the optional domain and the password
 * are joined into one string, UTF-8 encoded and then Base64 encoded behind the scheme name. That
 * same header string is what hashing and equality compare.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Client
{
	/// <summary>
	/// Basic authentication support.
	/// http://www.ietf.org/rfc/rfc2617.txt
	/// </summary>
	public class BasicAuth : IAuthentication, IHashable, IEquatable<BasicAuth>
	{
		public const string SCHEMA = "Basic";

		private readonly string authorization;
		
		private BasicAuth(string user, string password, string domain)
		{
			// With a domain the credential text takes the form user@domain:password, so user "a",
			// domain "d" and password "p" give "a@d:p". A null or empty domain leaves plain "a:p".
			string basic = string.IsNullOrEmpty(domain) 
				? $"{user}:{password}" 
				: $"{user}@{domain}:{password}";

			this.authorization = $"{SCHEMA} {Convert.ToBase64String(Encoding.UTF8.GetBytes(basic))}";
		}
		
		public static IAuthentication Create(string user, string password, string domain = null)
		{
			return new BasicAuth(user, password, domain);
		}
		
        public void AddTo(HttpRequestMessage requestMessage)
        {
            requestMessage.Headers.Add("Authorization", this.authorization);
        }

        public void AddTo(HttpWebRequest webRequest)
		{
			webRequest.Headers.Add("Authorization", this.authorization);
		}

		public void AddTo(WebClient webClient)
		{
			webClient.Headers.Add("Authorization", this.authorization);
		}

        public void AddTo(HttpClient httpClient)
        {
            httpClient.DefaultRequestHeaders.Add("Authorization", this.authorization);
        }

        /// <summary>
        /// Makes no change to the handler, because the credential is carried only by the
        /// header-based overloads.
        /// </summary>
        public void AddTo(HttpClientHandler httpClientHandler)
        {
        }

        public string GetStringToHash()
        {
	        return this.authorization;
        }

        /// <summary>
        /// Two instances are equal when their encoded header strings match ordinally, so the same
        /// user, password and domain always compare equal.
        /// </summary>
        public bool Equals(BasicAuth other)
        {
	        if (ReferenceEquals(null, other)) return false;
	        
	        return string.Equals(this.authorization, other.authorization, StringComparison.Ordinal);
        }

        /// <summary>
        /// Combines a fixed seed with the header string's hash. The unchecked block lets the
        /// multiplication wrap around instead of throwing on overflow.
        /// </summary>
        public override int GetHashCode()
        {
	        unchecked
	        {
		        int hashCode = 352033288;
		        hashCode = (hashCode * -1521134295) + this.authorization.GetHashCode();
				return hashCode;
	        }
        }
    }
}
