/*
 * Jira issue model for classic projects, where a parent is held either in the epic-link field or
 * as an issue link. The epic-link and epic-name field ids are found by scanning the context's
 * field metadata for the flagged field, and an issue counts as an epic when its epic-name field
 * has a value. Reading a parent tries the subtask parent first, then the epic link when the
 * profile enables epic links, then issue links. Setting a parent writes an epic link only for an
 * epic parent under that setting, and a parent link otherwise.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    public class ClassicIssue : JiraIssue
    {
        public override bool IsEpic { get; }

        /// <summary>
        /// Yields null instead of throwing when the issue has no parent.
        /// </summary>
        public override object ParentKey => Parent.Value.ValueUnsafe();

        public ClassicIssue(
            SynchronizationContext context,
            JToken issueJToken, 
            IJiraLinksCaster jiraLinksCaster)
            : base(context, issueJToken, jiraLinksCaster)
        {
            IsEpic = HasEpicName(IssueSourceJToken);
            Parent = new IssueField<Option<string>>(GetParentFieldId(), GetParentFieldValue());
        }

        public override string ToString() => Key;

        public override void SetNewParent(Option<IJiraIssue> parentIssueModel)
        {
            Option<string> newParentKey = parentIssueModel.Map(parentModel => parentModel.Key);
            // Only a known, equal parent returns early; when both old and new are None the
            // clearing below still runs. Example: current PRJ-5 and new PRJ-5 return at once.
            if (ParentIssueKey.IsSome && newParentKey.Equals(ParentIssueKey))
            {
                return;
            }

            Log.Debug($"Setting Jira issue's {Key} parent to: {newParentKey}");

            // Parent links are always removed, and the epic-link field is cleared whenever the
            // profile uses epic links, so no old epic link stays in place.
            RemoveAllParentLinks();
            if (Context.SynchronizationProfile.HierarchyUseEpicLinks)
            {
                ClearEpicLinkField();
            }

            parentIssueModel.IfSome(parentModel =>
            {
                if (Context.SynchronizationProfile.HierarchyUseEpicLinks && parentModel.IsEpic)
                {
                    ClearEpicLinkField();
                    SetEpicLinkField(parentModel.Key);
                }
                else
                {
                    AddParentLink(parentModel.Key);
                }
            });
            // Records the new key so a repeated call with the same parent returns early.
            ParentIssueKey = newParentKey;
        }

        protected override Option<string> GetParent(JToken issueJToken)
        {
            if (IsSubtask)
            {
                return GetParentIssueKey(issueJToken);
            }

            // Subtasks never reach this point; for other issues a non-empty epic link takes
            // precedence over issue links.
            if (Context.SynchronizationProfile.HierarchyUseEpicLinks)
            {
                var parent = GetParentFromEpicLink(issueJToken);
                if (parent.IsSome)
                    return parent;
            }

            return GetParentFromLinks(issueJToken);
        }

        private Option<string> GetParentFieldId()
        {
            // When no field is flagged, FirstOrDefault yields a default pair whose null key
            // converts to None.
            return Context.FieldsMetadata.FirstOrDefault(keyValueFieldMeta => keyValueFieldMeta.Value.IsEpicLinkField).Key;
        }

        private Option<string> GetParentFromEpicLink(JToken issueJToken)
        {
            return GetParentFieldId().Bind(epicLinkFieldId =>
                (issueJToken["fields"][epicLinkFieldId]?.Value<string>()).ToOptionIfNotEmpty());
        }

        private void ClearEpicLinkField()
        {
            SetEpicLinkField(null);
        }

        private void SetEpicLinkField(string parentKey)
        {
            Parent.Value = Prelude.Optional(parentKey);
        }

        private Option<string> GetEpicNameFieldId()
        {
            return Context.FieldsMetadata.FirstOrDefault(keyValueFieldMeta => keyValueFieldMeta.Value.IsEpicNameField).Key;
        }

        private bool HasEpicName(JToken issueJToken)
        {
            var epicNameFieldIdOption = GetEpicNameFieldId();
            // False when the metadata has no epic-name field; a missing or JSON-null value also
            // gives false.
            return epicNameFieldIdOption.Match(epicNameFieldId => 
                issueJToken["fields"][epicNameFieldId]?.Value<string>() != null, 
                    () => false);
        }
    }
}
