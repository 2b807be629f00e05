/*
 * Holds NTLM credentials as a NetworkCredential and hands them to the objects that accept
 * credentials, HttpClientHandler and WebClient, instead of writing a header. The HttpClient and
 * HttpWebRequest overloads make no change. Hashing and equality both use the user name, password
 * and domain.
 */
using System;
using System.Net;
using System.Net.Http;
using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Client
{
	public class NtlmAuth : IAuthentication, IHashable, IEquatable<NtlmAuth>
	{
		public const string SCHEMA = "NTLM";

		private readonly NetworkCredential networkCredential;

        private NtlmAuth(string user, string password, string domain)
        {
	        // Only a null domain selects the two-argument constructor; an empty string still goes
	        // to the three-argument one.
	        this.networkCredential = domain == null 
		        ? new NetworkCredential(user, password)
		        : new NetworkCredential(user, password, domain);
        }
        
        public static NtlmAuth Create(string user, string password, string domain = null)
        {
            return new NtlmAuth(user, password, domain);
        }

		public void AddTo(HttpClientHandler httpClientHandler)
		{
			httpClientHandler.Credentials = this.networkCredential;
		}

		public void AddTo(WebClient webClient)
		{
			webClient.Credentials = this.networkCredential;
		}

		public void AddTo(HttpClient httpClient)
		{
			//Not supported. Please use WebRequestHandler implementation correctly.
		}

		/// <summary>
		/// Leaves the request unchanged.
		/// </summary>
		public void AddTo(HttpWebRequest webRequest)
		{
		}

		public string GetStringToHash()
		{
			return "NtlmAuth" + this.networkCredential.UserName + this.networkCredential.Domain +
			       this.networkCredential.Password;
		}

		/// <summary>
		/// Compares the user name, then the password, then the domain, each with ordinal
		/// comparison, and returns false at the first mismatch.
		/// </summary>
		public bool Equals(NtlmAuth other)
		{
			if (null == other)
			{
				return false;
			}

			if (!string.Equals(this.networkCredential.UserName, other.networkCredential.UserName)) 
			{
				return false; 
			}

			if (!string.Equals(this.networkCredential.Password, other.networkCredential.Password)) 
			{
				return false;
			}

			if (!string.Equals(this.networkCredential.Domain, other.networkCredential.Domain))
			{
				return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int hash = 352033288;
				hash = (hash * -1521134295) + this.networkCredential.UserName.GetHashCode();
				hash = (hash * -1521134295) + this.networkCredential.Password.GetHashCode();
				// The domain adds to the hash only when it is non-empty. A null domain and an
				// empty domain therefore hash alike, while Equals still tells them apart.
				if (!string.IsNullOrEmpty(this.networkCredential.Domain))
				{
					hash = (hash * -1521134295) + this.networkCredential.Domain.GetHashCode();
				}
				return hash;
			}
		}
		
	}
}
