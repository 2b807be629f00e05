/*
 * Provides the shared base for Jira issue models built from an issue's JSON. It reads the key,
 * subtask flag and attachments from the JSON, and holds the issue's pending link changes and
 * remote links. Parent lookup works through the Template Method pattern: GetParentFieldValue
 * caches whatever the subclass's GetParent returns. GetParentIssueKey and GetParentFromLinks give
 * subclasses the two common sources, the parent field and the profile's hierarchy link type.
 * AddParentLink and RemoveAllParentLinks only queue changes in IssueLinks and write nothing
 * themselves. IssueField keeps a field's initial value so that later edits can be detected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Services.Common;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using LanguageExt;
using static LanguageExt.Prelude;
using static LanguageExt.List;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    public abstract class JiraIssue : IJiraIssue
    {
        public string Key { get; }
        /// <summary>
        /// Assigned by each subclass constructor rather than here; Cloud names it "parent" while
        /// Server uses the epic-link field id.
        /// </summary>
        public IssueField<LanguageExt.Option<string>> Parent { get; set; }

        public abstract bool IsEpic { get; }
        public bool IsSubtask
        {
            get
            {
                // Read from the JSON as loaded on every access.
                return IssueSourceJToken["fields"]["issuetype"]["subtask"]
                    .Value<bool>();
            }
        }

        public IRemoteLinkCollection RemoteLinks { get; set; }

        public JiraIssueLinks IssueLinks { get; }

        public abstract object ParentKey { get; }

        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(JiraIssue));
        protected readonly SynchronizationContext Context;
        protected readonly JToken IssueSourceJToken;

        /// <summary>
        /// Parent key cache, filled lazily by GetParentFieldValue and compared in the subclasses'
        /// SetNewParent to skip setting an unchanged parent.
        /// </summary>
        protected LanguageExt.Option<string> ParentIssueKey;

        private readonly IJiraLinksCaster jiraLinksCaster;

        /// <summary>
        /// Rebuilt from the JSON on each read, so callers get a new list every time.
        /// </summary>
        public IReadOnlyCollection<JiraAttachment> Attachments => GetAttachments();

        protected JiraIssue(SynchronizationContext synchronizationContext, JToken issueJToken, IJiraLinksCaster jiraLinksCaster)
        {
            Context = synchronizationContext
                ?? throw new ArgumentNullException(nameof(synchronizationContext));
            IssueSourceJToken = issueJToken
                ?? throw new ArgumentNullException(nameof(issueJToken));
            this.jiraLinksCaster = jiraLinksCaster
                ?? throw new ArgumentNullException(nameof(jiraLinksCaster));

            // Read only after the null checks above, so a null token fails with
            // ArgumentNullException instead of failing here.
            Key = issueJToken["key"].Value<string>();
            IssueLinks = new JiraIssueLinks();
            RemoteLinks = new JiraRemoteLinkCollection();
        }

        public abstract void SetNewParent(Option<IJiraIssue> parentIssueModel);

        protected Option<string> GetParentIssueKey(JToken issueJToken)
        {
            // Testing for the nested key first turns an issue without a parent field into None
            // rather than an exception.
            if (issueJToken["fields"]["parent"]?.SelectToken("key") != null)
            {
                return issueJToken["fields"]["parent"]?["key"]
                    .Value<string>();
            } else
            {
                return Option<string>.None;
            }
        }
        protected Option<string> GetParentFieldValue()
        {
            // Only a None value is recomputed, so an issue without a parent calls GetParent again
            // each time, while a found key stays cached.
            if (ParentIssueKey.IsNone)
            {
                ParentIssueKey = GetParent(IssueSourceJToken);
            }

            return ParentIssueKey;
        }
        protected abstract Option<string> GetParent(JToken issueJToken);

        protected Option<string> GetParentFromLinks(JToken issueJToken)
        {
            int hierarchyJiraLinkType = Context.SynchronizationProfile.HierarchyJiraLinkType;
            // Direction must agree with AddParentLink: when not inverted, the parent is the link's
            // inwardIssue. Example: type 10, not inverted, link {type.id:10,
            // inwardIssue.key:"A-1"} gives "A-1".
            string linkDirectionName = Context.SynchronizationProfile.HierarchyJiraLinkIsInverted
                ? "outwardIssue" : "inwardIssue";

            IEnumerable<JToken> issueLinks = issueJToken["fields"]["issuelinks"];
            if (issueLinks is null)
            {
                return Option<string>.None;
            }

            IEnumerable<string> parentIssueKeys = issueLinks
                .Where(linkJToken => linkJToken["type"]["id"].Value<int>() == hierarchyJiraLinkType
                    && linkJToken[linkDirectionName] != null)
                .Select(linkJToken => linkJToken[linkDirectionName]["key"].Value<string>());

            // Two matching links, for example inwardIssue "A-1" and "A-2" of the hierarchy type,
            // make the parent ambiguous, so synchronization of this issue stops with an exception.
            if (parentIssueKeys.Count() > 1)
            {
                throw new SynchronizationException(
                    $"Jira issue {issueJToken["key"]} has linked more than one parent issue");
            }

            // With no match, FirstOrDefault yields null for the Option return value.
            return parentIssueKeys.FirstOrDefault();
        }

        protected void AddParentLink(string parentIssueKey)
        {
            // Link id 0 marks a link not yet created in Jira; JiraIssueLink.Equals then compares
            // by type and keys. Not inverted: inward = parent, outward = this issue.
            JiraIssueLink parentJiraIssueLink = Context.SynchronizationProfile.HierarchyJiraLinkIsInverted
                ? new JiraIssueLink(0, Key, parentIssueKey, Context.SynchronizationProfile.HierarchyJiraLinkType)
                : new JiraIssueLink(0, parentIssueKey, Key, Context.SynchronizationProfile.HierarchyJiraLinkType);

            IssueLinks.Add(parentJiraIssueLink);
        }
        protected void RemoveAllParentLinks()
        {
            // The filter direction flips on the same profile flag that AddParentLink and
            // GetParentFromLinks use.
            JiraLinksCaster.LinkDirectionFilter parentLinkDirectionFilter = Context.SynchronizationProfile.HierarchyJiraLinkIsInverted
                ? JiraLinksCaster.LinkDirectionFilter.Inward : JiraLinksCaster.LinkDirectionFilter.Outward;

            // Links come from the issue JSON as loaded, so links queued in IssueLinks.ToAdd during
            // this run are not touched.
            IEnumerable<JiraIssueLink> currentParentLinks = jiraLinksCaster.GetIssueLinksOfType(IssueSourceJToken,
                Context.SynchronizationProfile.HierarchyJiraLinkType, parentLinkDirectionFilter);

            foreach (JiraIssueLink currentParentLink in currentParentLinks)
            {
                // Remove only queues the link in ToRemove and skips one already queued (by
                // JiraIssueLink.Equals).
                IssueLinks.Remove(currentParentLink);
            }
        }
        private IReadOnlyCollection<JiraAttachment> GetAttachments()
        {
            List<JiraAttachment> attachments = new List<JiraAttachment>();

            var attachmentsJToken = IssueSourceJToken["fields"]["attachment"];
            // An issue without an attachment field yields an empty collection.
            if (attachmentsJToken != null)
            {
                attachments.AddRange(attachmentsJToken.Select(attachment =>
                    new JiraAttachment(attachment["id"].Value<long>(), attachment["content"].Value<string>(), attachment["size"].Value<int>(), attachment["filename"].Value<string>()
                    )));
            }

            return attachments;
        }

    }
    /// <summary>
    /// Custom class allowing to perform custom logic when marking a property as "dirty" (has been modified)
    /// </summary>
    /// <typeparam name="T">Type of the field value</typeparam>
    public class IssueField<T>
    {
        /// <summary>
        /// Name of the issue field
        /// </summary>
        public T Name { get; }

        /// <summary>
        /// Original value of the field retrieved from Jira upon initialization of the IssueField object
        /// </summary>
        private T OriginalValue { get; }

        /// <summary>
        /// Value of the field
        /// </summary>
        public T Value { get; set; }

        /// <summary>
        /// Indicates if the is field has been changed (i.e. has been set to a new value)
        /// </summary>
        public bool IsDirty => IsIssueFieldDirty();

        /// <summary>
        /// Original and current value start equal, so a new field is not dirty.
        /// </summary>
        public IssueField(T name, T value)
        {
            Name = name;
            OriginalValue = value;
            Value = value;
        }

        private bool IsIssueFieldDirty()
        {
            // With a null original, the field is dirty exactly when a non-null value has been set.
            if (OriginalValue == null)
            {
                return Value != null;
            }

            // Uses T's Equals: with Option values, Some("A") changed to Some("B") is dirty, and
            // setting it back to Some("A") makes it clean again.
            return !OriginalValue.Equals(Value);
        }
    }
}
