/*
 * Keeps an in-memory set of Jira user records, indexed three ways (account id, username, email)
 * plus a list in insertion order, all guarded by one private lock. AddOrUpdate finds a previous
 * entry by account id or else by username, strips every index entry that entry owned, then indexes
 * the new record under whichever keys it has. Lookups and GetAll read under the same lock, so
 * readers never see an entry half-removed. Clear empties all four collections and resets
 * LastFetchTime in one step.
 */
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Utils;
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.Common;
using System.Linq;
using LanguageExt;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Models
{
    public class JiraUsersCache
    {
        public int Count => usersList.Count;
        /// <summary>
        /// Set back to null by Clear, in the same locked step that empties the collections.
        /// </summary>
        public DateTime? LastFetchTime;

        /// <summary>
        /// Private lock that every method touching the collections takes, except the Count
        /// property.
        /// </summary>
        private readonly object collectionsAccessLock = new object();
        public readonly object FetchingLock = new object();
        private readonly List<CachedObject<JiraUserInfo>> usersList;
        private readonly Dictionary<string, CachedObject<JiraUserInfo>> usersByAccountId;
        private readonly Dictionary<string, CachedObject<JiraUserInfo>> usersByUsername;
        private readonly Dictionary<string, CachedObject<JiraUserInfo>> usersByEmail;

        public JiraUsersCache()
        {
            usersList = new List<CachedObject<JiraUserInfo>>();
            usersByAccountId= new Dictionary<string, CachedObject<JiraUserInfo>>();
            usersByUsername= new Dictionary<string, CachedObject<JiraUserInfo>>();
            usersByEmail= new Dictionary<string, CachedObject<JiraUserInfo>>();
        }

        public List<JiraUserInfo> GetAll()
        {
            lock (collectionsAccessLock)
            {
                // Copies the values into a new list while locked, so callers can enumerate it
                // after the lock is released.
                return usersList.Select(cachedJiraUserInfo => cachedJiraUserInfo.Value).ToList();
            }
        }

        /// <summary>
        /// Lookups read the dictionary under collectionsAccessLock. A null argument throws, and a
        /// missing user gives None.
        /// </summary>
        public Option<JiraUserInfo> FindByAccountId(string accountId)
        {
            if (accountId == null)
                throw new ArgumentNullException("accountId argumment cannot be null");

            lock (collectionsAccessLock)
            {
                return usersByAccountId.GetValueOrDefault(accountId)?.Value;
            }
        }

        public Option<JiraUserInfo> FindByUsername(string username)
        {
            if (username == null)
                throw new ArgumentNullException("username argumment cannot be null");

            lock (collectionsAccessLock)
            {
                return usersByUsername.GetValueOrDefault(username)?.Value;
            }
        }

        public Option<JiraUserInfo> FindByEmail(string email)
        {
            if (email == null)
                throw new ArgumentNullException("email argumment cannot be null");

            lock (collectionsAccessLock)
            {
                return usersByEmail.GetValueOrDefault(email)?.Value;
            }
        }

        public void AddOrUpdate(JiraUserInfo jiraUserInfo)
        {
            // At least one identity key is required, because GetCachedObject can only match an
            // earlier entry by account id or username; email alone cannot find one.
            var accountIdOption = jiraUserInfo.AccountId;
            var usernameOption = jiraUserInfo.UserName;
            if (accountIdOption.IsNone && usernameOption.IsNone)
                throw new Exception("JiraUserInfo requires either accountId or username");

            var newCachedItem = new CachedObject<JiraUserInfo>(jiraUserInfo);

            lock (collectionsAccessLock)
            {
                // Removal and insertion share one locked block, so old and new keys are never
                // visible together. Example: a cached user with account id A, username u and email
                // e, updated with only account id A and email e2, loses keys u and e and is
                // indexed under A and e2.
                GetCachedObject(accountIdOption, usernameOption).IfSome(
                    (existingItem) => RemoveExistingItem(existingItem));

                AddNewItem(newCachedItem);
            }
        }

        public void Clear()
        {
            lock (collectionsAccessLock)
            {
                usersList.Clear();
                usersByAccountId.Clear();
                usersByUsername.Clear();
                usersByEmail.Clear();
                LastFetchTime = null;
            }
        }

        private void RemoveExistingItem (CachedObject<JiraUserInfo> existingItem)
        {
            // Keys come from the stored record, not the incoming one, so the old record's stale
            // username or email keys are removed too.
            var accountIdOption = existingItem.Value.AccountId;
            var usernameOption = existingItem.Value.UserName;
            var emailOption = existingItem.Value.Email;

            accountIdOption.IfSome((accountId) => usersByAccountId.Remove(accountId));
            usernameOption.IfSome((username) => usersByUsername.Remove(username));
            emailOption.IfSome((email) => usersByEmail.Remove(email));
            usersList.Remove(existingItem);
        }

        private void AddNewItem(CachedObject<JiraUserInfo> newItem)
        {
            var accountIdOption = newItem.Value.AccountId;
            var usernameOption = newItem.Value.UserName;
            var emailOption = newItem.Value.Email;

            // Indexer assignment overwrites any entry already stored under the same key; an absent
            // option adds nothing to that index.
            accountIdOption.IfSome((accountId) => usersByAccountId[accountId] = newItem);
            usernameOption.IfSome((username) => usersByUsername[username] = newItem);
            emailOption.IfSome((email) => usersByEmail[email] = newItem);
            usersList.Add(newItem);
        }

        private Option<CachedObject<JiraUserInfo>> GetCachedObject(Option<string> accountIdOption, Option<string> usernameOption)
        {
            // Account id wins: username is consulted only when there is no account id or no entry
            // for it.
            CachedObject<JiraUserInfo> existingItem = null;

            accountIdOption.IfSome((accountId) =>
                existingItem = usersByAccountId.GetValueOrDefault(accountId));

            if (existingItem == null)
            {
                usernameOption.IfSome((username) =>
                    existingItem = usersByUsername.GetValueOrDefault(username));
            }
            return existingItem;
        }
    }
}
