/*
 * Builds a fresh symmetric signing key on each call by Base64-decoding the synchronizer API secret
 * string. Invalid Base64 makes Convert.FromBase64String throw.
 */
using Microsoft.IdentityModel.Tokens;
using ZaldaLor.Synchronizer.Services;
using System;
using System.Security.Cryptography;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
	public class SecretProvider : ISecretProvider
	{
		public SecretProvider(IApiSecretKeySource apiSecretKeySource) { this.apiSecretKeySource = apiSecretKeySource; }

		public SymmetricSecurityKey GetSecurityKey() => new SymmetricSecurityKey(Convert.FromBase64String(apiSecretKeySource.SynchronizerApiSecretKey));

		private readonly IApiSecretKeySource apiSecretKeySource;
	}
}
