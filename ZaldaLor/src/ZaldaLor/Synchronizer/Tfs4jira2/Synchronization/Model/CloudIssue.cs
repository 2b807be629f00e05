/*
 * Models one Jira Cloud issue during synchronization, deciding its parent and recording parent
 * changes as pending edits. On construction it reads the parent key from the issue JSON. It uses
 * the "parent" field when present and otherwise, for non-subtasks, the profile's hierarchy link.
 * SetNewParent then uses the "parent" field when the new parent is an epic and a hierarchy link
 * otherwise. It first queues the issue's existing hierarchy links for removal and clears the
 * field.
 */
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using static LanguageExt.Prelude;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    /// <summary>
    /// Jira Cloud issue model
    /// </summary>
    public class CloudIssue : JiraIssue
    {
        /// <summary>
        /// GetParentFieldValue calls the GetParent override below, which reads only the JSON and
        /// IsSubtask, so assigning IsEpic afterwards does not change the parent found.
        /// </summary>
        public CloudIssue(SynchronizationContext synchronizationContext, JToken issueJToken, IJiraLinksCaster jiraLinksCaster, bool isEpic)
            : base(synchronizationContext, issueJToken,jiraLinksCaster)
        {
            Parent = new IssueField<Option<string>>("parent", GetParentFieldValue());
            IsEpic = isEpic;
        }

        public override bool IsEpic { get; }

        public override object ParentKey {
            get
            {
                // Wraps the current key in an object with a single key property, whereas
                // ServerIssue exposes the bare key string.
                return new { key = Parent.Value.ValueUnsafe() };
            }        
        }
        public override string ToString()
        {
            return Key;
        }

        public override void SetNewParent(Option<IJiraIssue> parentIssueModel)
        {
            Option<string> parentIssueKey = parentIssueModel.Map(parentModel => parentModel.Key);
            // Returns early only when a parent key is already cached and the requested one is
            // equal. A None request on an issue with no cached parent still runs the removal and
            // clearing steps.
            if (ParentIssueKey.IsSome && parentIssueKey.Equals(ParentIssueKey))
            {
                return;
            }

            Log.Debug($"Setting Jira issue's {Key} parent to: {parentIssueKey}");
            RemoveAllParentLinks();
            ClearParentLinkField();

            parentIssueModel.IfSome(parentModel =>
            {
                // The link removal and field clearing above run first, so an earlier parent is
                // dropped in whichever form it had before the new one is written as a field value
                // (epic) or as a queued hierarchy link (non-epic).
                if (parentModel.IsEpic)
                {
                    SetParentLinkField(parentModel.Key);
                }
                else
                {
                    AddParentLink(parentModel.Key);
                }
            });

            ParentIssueKey = parentIssueKey;
        }

        protected override Option<string> GetParent(JToken issueJToken)
        {
            Option<string> parentKeyOption = GetParentIssueKey(issueJToken);

            if (!(parentKeyOption.IsSome || IsSubtask))
            {
                parentKeyOption = GetParentFromLinks(issueJToken);
            }

            return parentKeyOption;
        }

        private void ClearParentLinkField()
        {
            SetParentLinkField(null);
        }

        private void SetParentLinkField(string parentKey)
        {
            Parent.Value = parentKey;
        }
    }
}
