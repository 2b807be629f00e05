/*
 * Lists a Jira project's assignable users as ValueWithLabel items, using the list interface over a
 * backing list that is filled from Jira on first use. Nearly every member reads through LazyUsers,
 * which runs AssignableUsers once and keeps the result. AssignableUsers requests pages until Jira
 * returns a short page or a configured request limit is reached, then appends a null-string entry
 * and sorts. Add and Clear touch the backing field directly, so calling them before any read skips
 * the fetch. Clone copies only a loaded list.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain.Entity;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using JsonService = ZaldaLor.Synchronizer.Services.JsonService;

namespace ZaldaLor.Synchronizer.Services.FieldMeta
{
    public class JiraAssignableUsers : IList<ValueWithLabel>, ICloneable
    {
        /// <summary>
        /// Page size sent as maxResults on each request; a page shorter than this ends the paging
        /// loop.
        /// </summary>
        private const int MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN_AT_ONCE = 1000;
        /// <summary>
        /// Default cap on fetched users when configuration has no value; with it the loop makes at
        /// most 15000 / 1000 = 15 requests.
        /// </summary>
        private const int DEFAULT_MAX_NUMBER_OF_USERS_TO_FETCH_FROM_JIRA = 15000;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(JiraAssignableUsers));
        /// <summary>
        /// Stays null until the first read or Add; once set it is never reset to null, so an
        /// instance fetches from Jira at most once.
        /// </summary>
        private IList<ValueWithLabel> lazyUsers;
        private readonly SyncProfile syncProfile;
        private readonly IAuthentication jiraAuthentication;
        private readonly IConfigService configService;

        public JiraAssignableUsers(SyncProfile syncProfile, IConfigService configService, IAuthentication jiraAuthentication)
        {
            this.syncProfile = syncProfile;
            this.jiraAuthentication = jiraAuthentication;
            this.configService = configService ?? throw new ArgumentNullException("configService");
        }

        public int IndexOf(ValueWithLabel item)
        {
            return LazyUsers.IndexOf(item);
        }

        public void Insert(int index, ValueWithLabel item)
        {
            LazyUsers.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            LazyUsers.RemoveAt(index);
        }

        public ValueWithLabel this[int index]
        {
            get { return LazyUsers[index]; }
            set { LazyUsers[index] = value; }
        }

        /// <summary>
        /// Creating an empty list here means an Add before any read stops the later fetch, and the
        /// list holds only added items.
        /// </summary>
        public void Add(ValueWithLabel item)
        {
            if (lazyUsers == null)
            {
                lazyUsers = new List<ValueWithLabel>();
            }
            LazyUsers.Add(item);
        }

        /// <summary>
        /// This overload always throws, so only ValueWithLabel items can be added.
        /// </summary>
        public void Add(object ob)
        {
            throw new NotImplementedException("You should not add a user to this list!!!");
        }

        /// <summary>
        /// Checking the field rather than LazyUsers keeps Clear from starting a fetch; after Clear
        /// the list stays empty, because the field is no longer null.
        /// </summary>
        public void Clear()
        {
            if (lazyUsers != null)
            {
                LazyUsers.Clear();
            }
        }

        public bool Contains(ValueWithLabel item)
        {
            return LazyUsers.Contains(item);
        }

        public void CopyTo(ValueWithLabel[] array, int arrayIndex)
        {
            LazyUsers.CopyTo(array, arrayIndex);
        }

        public bool Remove(ValueWithLabel item)
        {
            return LazyUsers.Remove(item);
        }

        public int Count
        {
            get { return LazyUsers.Count; }
        }

        public bool IsReadOnly
        {
            get { return LazyUsers.IsReadOnly; }
        }

        IEnumerator<ValueWithLabel> IEnumerable<ValueWithLabel>.GetEnumerator()
        {
            return LazyUsers.GetEnumerator();
        }

        public IEnumerator GetEnumerator()
        {
            return ((IEnumerable)LazyUsers).GetEnumerator();
        }

        private IList<ValueWithLabel> LazyUsers
        {
            // The first member that reads through here makes the HTTP calls and waits for them, so
            // even Count or an index lookup can be slow or throw network errors.
            get { return lazyUsers ?? (lazyUsers = AssignableUsers()); }
        }

        private List<ValueWithLabel> AssignableUsers()
        {
            Log.Info("Fetching AssignableUsers started");
            var stopwatch = Stopwatch.StartNew();
            // Rounds up so a partial page still gets a request, e.g. a configured 2500 gives
            // ceil(2500 / 1000.0) = 3 requests.
            int maximumRequestsToBeMade = (int)Math.Ceiling(configService.Get("maxNumberOfUsersToFetchFromJira", DEFAULT_MAX_NUMBER_OF_USERS_TO_FETCH_FROM_JIRA) / (float)MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN_AT_ONCE);

            var result = new List<ValueWithLabel> { };
            for (int i = 1; i <= maximumRequestsToBeMade; i++)
            {
                // startAt is the count already collected, so pages follow on: 0, then 1000, then
                // 2000; the tick value gives each request a different URL.
                var json = JsonService.GetJson(
                    syncProfile.JiraUrl + "/rest/api/latest/" +
                    string.Format(
                        "user/assignable/search?project={0}&maxResults={1}&startAt={2}&_={3}",
                        syncProfile.JiraProject,                     //format parameter {0}
                        MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN_AT_ONCE, //format parameter {1}
                        result.Count,                                //format parameter {2}
                        DateTime.Now.Ticks                           //format parameter {3}
                    ),
                    jiraAuthentication);
                
                foreach (JToken jToken in json)
                {
                    // Cloud users are keyed by accountId, other Jira instances by name; each
                    // returned user must carry that key and displayName.
                    var userIdKey = syncProfile.OnDemandJira ? "accountId" : "name";
                    result.Add(new ValueWithLabel(jToken[userIdKey].Value<string>(), jToken["displayName"].Value<string>()));
                }
                // A short page means no more users, e.g. 1000 then 340 stops after two requests; a
                // final page of exactly 1000 costs one more request that returns none.
                if (json.Count < MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN_AT_ONCE)
                {
                    break;
                }
                // Reached only when every allowed request returned a full page, so more users may
                // exist and are left out.
                if (i == maximumRequestsToBeMade)
                {
                    Log.WarnFormat("Max assignable users requests limit reached. Contact https://support.example/mail with this log included.");
                }
            }
            // Adds one entry made from a null string, so the list has one more item than users
            // fetched; the sort then uses ValueWithLabel's default comparison.
            result.Add((string)null);
            result = result.OrderBy(v => v).ToList();
            stopwatch.Stop();
            Log.Info($"AssignableUsers end in {stopwatch.Elapsed}");
            return result;
        }

        public object Clone()
        {
            // If nothing is loaded yet the same instance is returned, so the fetch still happens
            // on it; otherwise the loaded items are copied into a plain List, whichever members
            // were called first.
            return lazyUsers == null ? (object)this : new List<ValueWithLabel>(this);
        }
    }
}
