/*
 * Describes one link between two items as seen from both systems: the two Jira issue keys with a
 * Jira link type and id, and the two TFS work item ids with a TFS link type. Each end is an
 * Option, so a link read from one side starts with the other side's ends as None until something
 * fills them. Equality is handed to ItemsLinkPair. The OtherEnd methods walk from a known end to
 * the opposite one.
 */
using System;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    public class ItemsLink
    {
        /// <summary>
        /// Set only by the Jira-side constructors; the TFS-only constructors leave it 0.
        /// </summary>
        public readonly int JiraLinkId;
        public Option<string> JiraIssue1Key;
        public Option<string> JiraIssue2Key;
        public int JiraLinkType;
        public Option<int> TfsWorkItem1Id;
        public Option<int> TfsWorkItem2Id;
        public string TfsLinkType;
        public bool IsTfsNetworkLinkType;
        /// <summary>
        /// Indicates that the direction of the link is inverted
        /// <para>
        /// For instance the issue/workitem set as 'Item2' is listed as dependency
        /// @see <see href="https://docs.microsoft.com/en-us/azure/devops/boards/queries/link-type-reference?view=azure-devops#no-associated-link-type"></see>
        /// </para>
        /// </summary>
        public bool IsLinkDirectionInverted;

        /// <summary>
        /// Jira-side form: keys are converted to Option, and the TFS ids and link type stay None
        /// and null.
        /// </summary>
        public ItemsLink(int jiraLinkId, string jiraIssue1Key, string jiraIssue2Key, int jiraLinkType)
        {
            JiraLinkId = jiraLinkId;
            JiraIssue1Key = jiraIssue1Key;
            JiraIssue2Key = jiraIssue2Key;
            JiraLinkType = jiraLinkType;
        }

        public ItemsLink(int jiraLinkId, string jiraIssueKey1, string jiraIssueKey2, int jiraLinkType, bool invertedDirection) : this(jiraLinkId, jiraIssueKey1, jiraIssueKey2, jiraLinkType)
        {
            this.IsLinkDirectionInverted = invertedDirection;
        }

        /// <summary>
        /// TFS-side form: the keys and JiraLinkId stay unset. The Jira link type is passed in so
        /// ItemsLinkPair can compare types.
        /// </summary>
        public ItemsLink(int jiraLinkType, int tfsWorkItem1Id, int tfsWorkItem2Id, string tfsLinkType)
        {
            JiraLinkType = jiraLinkType;
            TfsWorkItem1Id = tfsWorkItem1Id;
            TfsWorkItem2Id = tfsWorkItem2Id;
            TfsLinkType = tfsLinkType;
        }

        public ItemsLink(int jiraLinkType, int tfsWorkItem1Id, int tfsWorkItem2Id, string tfsLinkType, bool invertedDirection) : this(jiraLinkType, tfsWorkItem1Id, tfsWorkItem2Id, tfsLinkType)
        {
            this.IsLinkDirectionInverted = invertedDirection;
        }

        public ItemsLink(int jiraLinkId, string jiraIssue1Key, string jiraIssue2Key, int jiraLinkType, int tfsWorkItem1Id, int tfsWorkItem2Id, string tfsLinkType)
        {
            JiraLinkId = jiraLinkId;
            JiraIssue1Key = jiraIssue1Key;
            JiraIssue2Key = jiraIssue2Key;
            JiraLinkType = jiraLinkType;
            TfsWorkItem1Id = tfsWorkItem1Id;
            TfsWorkItem2Id = tfsWorkItem2Id;
            TfsLinkType = tfsLinkType;
        }

        public override string ToString() => string.Format("ItemsLink[\"{0}/{1}\"=({2}/{3})=>\"{4}/{5}\"]", JiraIssue1Key, TfsWorkItem1Id, JiraLinkType, TfsLinkType, JiraIssue2Key, TfsWorkItem2Id);

        /// <summary>
        /// Resolves to Equals(ItemsLink), since the pattern variable is typed ItemsLink.
        /// </summary>
        public override bool Equals(object other)
        {
            return other is ItemsLink link && Equals(link);
        }

        /// <summary>
        /// For a link from "A-1" to "A-2", passing "A-1" returns "A-2" and "A-2" returns "A-1". The
        /// first end is tested first, so a link with both ends "A-1" returns its second end. A key
        /// on neither end throws ArgumentException.
        /// </summary>
        public string OtherEndOfJiraLink(string jiraIssueKey)
        {
            if (JiraIssue1Key.IsSome && jiraIssueKey.Equals(JiraIssue1Key.ValueUnsafe()))
            {
                return JiraIssue2Key.ValueUnsafe();
            }
            if (JiraIssue2Key.IsSome && jiraIssueKey.Equals(JiraIssue2Key.ValueUnsafe()))
            {
                return JiraIssue1Key.ValueUnsafe();
            }

            throw new ArgumentException(string.Format("Tried to get other end of Jira link for #{0} which is not part of {1}", jiraIssueKey, this));
        }

        /// <summary>
        /// Same walk over the TFS ids: for ids 5 and 7, passing 5 gives 7. An id on neither end
        /// throws.
        /// </summary>
        public int OtherEndOfTfsLink(int workItemId)
        {
            if (TfsWorkItem1Id.IsSome && workItemId == TfsWorkItem1Id.ValueUnsafe())
            {
                return TfsWorkItem2Id.ValueUnsafe();
            }
            if (TfsWorkItem2Id.IsSome && workItemId == TfsWorkItem2Id.ValueUnsafe())
            {
                return TfsWorkItem1Id.ValueUnsafe();
            }

            throw new ArgumentException(string.Format("Tried to get other end of TFS link for #{0} which is not part of {1}", workItemId, this));
        }

        public bool Equals(ItemsLink otherItemsLink)
        {
            ItemsLinkPair pair = new ItemsLinkPair(this, otherItemsLink);
            return pair.AreEqual();
        }
    }
}
