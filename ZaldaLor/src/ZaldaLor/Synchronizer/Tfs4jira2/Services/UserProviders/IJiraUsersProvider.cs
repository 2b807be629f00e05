/*
 * Declares how to look up the Jira users of a synchronization profile, either all of them or one
 * by account id, username or email.
 */
using System.Collections.Generic;
using LanguageExt;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders
{
	public interface IJiraUsersProvider
	{
		IList<JiraUserInfo> GetUsersForProfile(SynchronizationProfile synchronizationProfile);
		/// <summary>
		/// Single lookups return a LanguageExt Option, so a missing user is None rather than null.
		/// </summary>
		Option<JiraUserInfo> GetUserForProfileByAccountId(SynchronizationProfile synchronizationProfile, string accountId);
		Option<JiraUserInfo> GetUserForProfileByUsername(
			SynchronizationProfile synchronizationProfile,
			string username);
		Option<JiraUserInfo> GetUserForProfileByEmail(
			SynchronizationProfile synchronizationProfile,
			string email);
	}
}
