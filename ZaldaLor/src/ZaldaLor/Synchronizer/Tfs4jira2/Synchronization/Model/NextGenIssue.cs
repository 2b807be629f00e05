/*
 * Jira issue model for next-gen projects, whose parent lives in the fixed "parent" field or in
 * issue links. Epic status is passed in by the caller rather than read from fields. Setting a
 * parent clears both kinds first, then puts an epic parent in the parent field and any other
 * parent in a parent link.
 */
using System;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    public class NextGenIssue : JiraIssue
    {
        public override bool IsEpic { get; }

        /// <summary>
        /// Wraps the raw value, which is null when there is no parent.
        /// </summary>
        public override object ParentKey => new KeyWrapper<string>(Parent.Value.ValueUnsafe());

        public NextGenIssue(SynchronizationContext synchronizationContext, 
            JToken issueJToken, 
            JiraLinksCaster jiraLinksCaster, 
            bool isEpic) : base(synchronizationContext, issueJToken, jiraLinksCaster)
        {
            Parent = new IssueField<Option<string>>(Option<string>.Some("parent"), GetParentFieldValue());
            IsEpic = isEpic;
        }

        public override string ToString() => Key;

        public override void SetNewParent(Option<IJiraIssue> parentIssueModel)
        {
            Option<string> newParentKey = parentIssueModel.Map(parentModel => parentModel.Key);
            // Only a known, equal parent returns early; two None values still go through the
            // clearing below.
            if (ParentIssueKey.IsSome && newParentKey.Equals(ParentIssueKey))
            {
                return;
            }

            Log.Debug($"Setting Jira issue's {Key} parent to: {newParentKey}");

            RemoveAllParentLinks();
            ClearParentLinkField();

            parentIssueModel.IfSome(parentModel =>
            {
                if (parentModel.IsEpic)
                {
                    SetParentLinkField(parentModel.Key);
                }
                else
                {
                    AddParentLink(parentModel.Key);
                }
            });
            ParentIssueKey = newParentKey;
        }

        protected override Option<string> GetParent(JToken issueJToken)
        {
            Option<string> parentIssueKeyOption = GetParentIssueKey(issueJToken);
            // A parent-field value takes precedence; a subtask without one returns None instead of
            // falling back to links.
            if (parentIssueKeyOption.IsSome || IsSubtask)
            {
                return parentIssueKeyOption;
            }

            return GetParentFromLinks(issueJToken);
        }

        private void ClearParentLinkField()
        {
            SetParentLinkField(null);
        }

        private void SetParentLinkField(string parentKey)
        {
            Parent.Value = Prelude.Optional(parentKey);
        }
    }
}
