/*
 * Caches TFS user identities per lowercased guid, indexed four ways: by login name, display name,
 * unique name and email address. Each GetOrLoad method looks in one index. On a miss it calls the
 * supplied loader once and stores the result, including a null result, so repeated lookups skip
 * the loader until prune removes the entries. Successful display-name and login-name loads put one
 * shared Entry into several indexes, which is what lets LoadLoginNameFromIdentity answer later
 * without loading anything; email loads fill only their own index. Every public instance method
 * locks on the instance, because the plain dictionaries are not synchronized.
 */
using log4net;
using ZaldaLor.Synchronizer.Models.Tfs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Mapping
{
    public class TfsIdentityCasterCache
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsIdentityCasterCache));
        /// <summary>
        /// Keyed by the lowercased guid (see getOrCreate); each guid gets its own independent set
        /// of four indexes.
        /// </summary>
        private readonly Dictionary<string, Cache> caches = new Dictionary<string, Cache>();

        public TfsUserIdentity GetOrLoadFromEmailAddress(string guid,
                                                         string emailAddress,
                                                         Func<TfsUserIdentity> byEmailLoader) {
            lock (this) {
                var c = getOrCreate(guid);
                if (!c.byEmail.ContainsKey(emailAddress)) {
                    Log.Debug("GetOrLoadFromEmailAddress: Email address \"" +
                              emailAddress +
                              "\" not found in \"By EmailAddress\" cache, loading from TFS/AD");
                    // Like the other loaders, a null identity is cached as an empty entry, so the
                    // same email is not fetched again until the cache is pruned.
                    var userIdentity = byEmailLoader();
                    // The login name field is filled with the identity's UniqueName here, and the
                    // entry goes into byEmail only, so LoadLoginNameFromIdentity and the other
                    // lookups do not see identities loaded by email.
                    var e = new Entry(userIdentity, userIdentity != null ? userIdentity.UniqueName : null);
                    c.byEmail[emailAddress] = e;
                }
                else
                    Log.Debug("GetOrLoadFromEmailAddress: Email address \"" + emailAddress + "\" found in \"By EmailAddress\" cache");

                // Returns null both for a load that just failed and for a failure cached earlier.
                return c.byEmail[emailAddress].tfsUserIdentity;
            }
        }

        public TfsUserIdentity GetOrLoadFromDisplayName(string guid,
                                                        string displayName,
                                                        Func<TfsUserIdentity> idLoader,
                                                        Func<TfsUserIdentity, string> loginLoader) {
            lock (this) {
                var c = getOrCreate(guid);
                if (!c.byDisplayName.ContainsKey(displayName)) {
                    Log.Debug("GetOrLoadFromDisplayName: Display Name \"" +
                              displayName +
                              "\" not found in \"By DisplayName\" cache, loading from TFS/AD");
                    // idLoader, and loginLoader after it, run only on a cache miss; loginLoader is
                    // called only when idLoader returned an identity.
                    var userIdentity = idLoader();
                    if (userIdentity != null) {
                        var loginName = loginLoader(userIdentity);
                        var e = new Entry(userIdentity, loginName);
                        // The key is the caller's displayName, not the identity's own DisplayName,
                        // so a later lookup must use the same text to hit.
                        c.byDisplayName[displayName] = e;
                        // Storing the same Entry under the unique name lets
                        // LoadLoginNameFromIdentity return this login later; an existing entry
                        // with the same unique name or login is overwritten.
                        c.byIdentity[userIdentity.UniqueName] = e;
                        if (loginName != null) {
                            c.byLogin[loginName] = e;
                        }
                        else {
                            Log.Warn("Unable to determine login name for identity " + userIdentity.UniqueName);
                        }
                    }
                    else {
                        Log.Warn("Unable to load TFS identity from display name=" + displayName);
                        // Negative entry: only the display-name index records the miss, so later
                        // calls with this name return null without calling idLoader until pruned.
                        var e = new Entry(null, null);
                        c.byDisplayName[displayName] = e;
                        return null;
                    }
                }
                else
                    Log.Debug("GetOrLoadFromDisplayName: Display Name \"" + displayName + "\" found in \"By DisplayName\" cache");

                return c.byDisplayName[displayName].tfsUserIdentity;
            }
        }

        public TfsUserIdentity GetOrLoadFromLoginName(string guid, string loginName, Func<TfsUserIdentity> loader) {
            lock (this) {
                var c = getOrCreate(guid);
                if (!c.byLogin.ContainsKey(loginName)) {
                    Log.Debug("GetOrLoadFromLoginName: Login Name " + loginName + " not found in \"By Login\" cache, loading from TFS/AD");
                    var tfsUserIdentity = loader();
                    if (tfsUserIdentity != null) {
                        var e = new Entry(tfsUserIdentity, loginName);
                        c.byLogin[loginName] = e;
                        // Also indexed under the identity's own DisplayName and UniqueName, so
                        // GetOrLoadFromDisplayName with that exact name and
                        // LoadLoginNameFromIdentity then hit the cache.
                        c.byDisplayName[tfsUserIdentity.DisplayName] = e;
                        c.byIdentity[tfsUserIdentity.UniqueName] = e;
                    }
                    else {
                        // Negative entry in the login index only; repeated calls for this login
                        // return null without calling loader until pruned.
                        var e = new Entry(null, null);
                        c.byLogin[loginName] = e;
                        Log.Warn("Unable to load TFS identity from login name=" + loginName);
                        return null;
                    }
                }
                else
                    Log.Debug("GetOrLoadFromLoginName: Login Name " + loginName + " found in \"By Login\" cache");

                // A cached failure holds an Entry with a null identity, so this yields null for
                // it.
                var tfsUserIdentity2 = c.byLogin[loginName] != null ? c.byLogin[loginName].tfsUserIdentity : null;
                if (tfsUserIdentity2 == null) Log.Debug("GetOrLoadFromLoginName: TFS identity for login " + loginName + " is null in \"By Login\" cache");

                return tfsUserIdentity2;
            }
        }

        public string LoadLoginNameFromIdentity(string guid, TfsUserIdentity tfsUserIdentity) {
            lock (this) {
                if (tfsUserIdentity == null) {
                    Log.Debug("LoadLoginNameFromIdentity: TFS identity is null, returning null");
                    return null;
                }

                var c = getOrCreate(guid);
                // Reads byIdentity only and never loads. It yields a login only after
                // GetOrLoadFromDisplayName (with a non-null loginLoader result) or
                // GetOrLoadFromLoginName has cached this UniqueName under the same guid.
                var loginName = c.byIdentity.ContainsKey(tfsUserIdentity.UniqueName) ? c.byIdentity[tfsUserIdentity.UniqueName].loginName : null;
                if (loginName == null) Log.Debug("LoadLoginNameFromIdentity: login name for identity " + tfsUserIdentity.UniqueName + " is null in \"By Identity\" cache");

                return loginName;
            }
        }

        /// <summary>
        /// Prunes all four indexes of one guid with the same age limit, and a null howOld clears
        /// them entirely. Calling it for a guid not seen before creates an empty cache for it.
        /// </summary>
        public void prune(string guid, TimeSpan? howOld = null) {
            lock (this) {
                var c = getOrCreate(guid);
                pruneCache("By Display Name", c.byDisplayName, howOld);
                pruneCache("By Login", c.byLogin, howOld);
                pruneCache("By Identity", c.byIdentity, howOld);
                pruneCache("By Email", c.byEmail, howOld);
            }
        }

        public static string withoutDomain(string domainAndUser) {
            var slash = domainAndUser == null ? -1 : domainAndUser.IndexOf("\\");
            return slash >= 0 ? domainAndUser.Substring(slash + 1) : domainAndUser;
        }

        private void pruneCache(string cacheNameForDebug, IDictionary<string, Entry> cache, TimeSpan? howOld) {
            if (howOld != null) {
                // Expired keys are gathered first and removed afterwards, because a Dictionary
                // cannot be changed while it is being enumerated.
                IList<string> older = new List<string>();
                var now = DateTime.Now;
                foreach (var c in cache) {
                    var addedPlusMax = c.Value.added;
                    addedPlusMax = addedPlusMax.Add((TimeSpan) howOld);
                    // An entry expires when added plus howOld is earlier than now. With an entry
                    // added at 10:00 and howOld of 30 minutes, a prune at 10:31 removes it and a
                    // prune at 10:29 keeps it.
                    if (addedPlusMax.CompareTo(now) < 0) older.Add(c.Key);
                }

                if (older.Any()) Log.Debug("Pruning " + older.Count() + " user identities from cache \"" + cacheNameForDebug + "\"");
                foreach (var o in older) cache.Remove(o);
            }
            else {
                Log.Debug("Pruning all " + cache.Count() + " user identities from cache \"" + cacheNameForDebug + "\"");
                cache.Clear();
            }
        }

        private Cache getOrCreate(string guid) {
            // Lowercasing makes guid lookups case-insensitive, so "ABC" and "abc" share one cache;
            // a null guid throws here.
            var g = guid.ToLowerInvariant();
            if (!caches.ContainsKey(g)) caches.Add(g, new Cache());
            return caches[g];
        }

        private class Entry {
            /// <summary>
            /// Local time at construction, compared by pruneCache; reading the entry does not
            /// refresh it.
            /// </summary>
            public readonly DateTime added;
            /// <summary>
            /// Null for a cached failed load.
            /// </summary>
            public readonly TfsUserIdentity tfsUserIdentity;
            public readonly string loginName;

            public Entry(TfsUserIdentity tfsUserIdentity, string loginName) {
                this.tfsUserIdentity = tfsUserIdentity;
                this.loginName = loginName;
                added = DateTime.Now;
            }
        }

        /// <summary>
        /// One Entry may sit in several of these dictionaries at once; removing it from one leaves
        /// it in the others.
        /// </summary>
        private class Cache {
            public readonly IDictionary<string, Entry> byLogin = new Dictionary<string, Entry>();
            public readonly IDictionary<string, Entry> byDisplayName = new Dictionary<string, Entry>();
            public readonly IDictionary<string, Entry> byIdentity = new Dictionary<string, Entry>();
            public readonly IDictionary<string, Entry> byEmail = new Dictionary<string, Entry>();
        }
    }
}
