/*
 * Models a Jira Server issue. Here epics are identified by an epic-name field, and parenthood can
 * also live in an epic-link custom field found through the context's field metadata. Parent lookup
 * tries the parent field for subtasks. Otherwise it tries the epic-link field when the profile
 * enables it, then the hierarchy link. SetNewParent queues removal of existing hierarchy links,
 * then writes the epic link or queues a hierarchy link. GetCommentsAsJToken combines raw and
 * rendered comments from the same JSON.
 */
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using static LanguageExt.Prelude;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    /// <summary>
    /// Jira Server issue model
    /// </summary>
    public class ServerIssue : JiraIssue
    {
        public override bool IsEpic { get; }

        public override object ParentKey => Parent.Value.ValueUnsafe();

        public ServerIssue(SynchronizationContext context, JToken issueJToken, IJiraLinksCaster jiraLinksCaster) : base(context, issueJToken, jiraLinksCaster)
        {
            // IsEpic depends only on the JSON and metadata, and Parent is built right after it,
            // via the GetParent override.
            IsEpic = HasEpicName(IssueSourceJToken);
            Parent = new IssueField<Option<string>>(GetParentFieldId(), GetParentFieldValue());
        }

        public override string ToString()
        {
            return Key;
        }

        public override void SetNewParent(Option<IJiraIssue> parentIssueModel)
        {
            Option<string> parentIssueKey = parentIssueModel.Map(parentModel => parentModel.Key);
            // Same early return as the Cloud model: skipped only when a cached parent equals the
            // requested one.
            if (ParentIssueKey.IsSome && parentIssueKey.Equals(ParentIssueKey))
            {
                return;
            }

            Log.Debug($"Setting Jira issue's {Key} parent to: {parentIssueKey}");
            RemoveAllParentLinks();

            parentIssueModel.IfSome(parentModel =>
            {
                // An epic parent with epic links enabled is stored in the epic-link field and gets
                // no hierarchy link.
                if (Context.SynchronizationProfile.HierarchyUseEpicLinks && parentModel.IsEpic)
                {
                    ClearEpicLinkField();
                    SetEpicLinkField(parentModel.Key);
                }
                else
                {
                    // A non-epic parent, or epic links disabled, becomes a hierarchy link; the
                    // epic-link field is cleared only when the profile uses it.
                    if (Context.SynchronizationProfile.HierarchyUseEpicLinks)
                    {
                        ClearEpicLinkField();
                    }

                    AddParentLink(parentModel.Key);
                }
            });

            // A None request clears both the cached key and the field value.
            parentIssueKey.IfNone(() =>
            {
                ParentIssueKey = Option<string>.None;
                Parent.Value = Option<string>.None;
            });
        }

        public JToken GetCommentsAsJToken()
        {
            // Raw comments carry the created timestamp; rendered comments carry the rendered body.
            // Either array missing raises SynchronizationException.
            var comments = IssueSourceJToken["fields"]["comment"]["comments"] as JArray;
            var renderedComments = IssueSourceJToken["renderedFields"]["comment"]["comments"] as JArray;
            if (comments == null || renderedComments == null)
            {
                throw new SynchronizationException($"Could not get comments from issue {Key} JToken");
            }

            // Pairs the two arrays by index and writes into the rendered array, so the loaded
            // issue JSON is changed in place.
            for (int i = 0; i < renderedComments.Count; i++)
            {
                renderedComments[i]["createdDateTimeIso"] = comments[i]["created"];
            }

            return renderedComments;
        }

        protected override Option<string> GetParent(JToken issueJToken)
        {
            // Subtasks take only the parent field, never epic links or hierarchy links.
            if (IsSubtask)
            {
                return GetParentIssueKey(issueJToken);
            }

            if (Context.SynchronizationProfile.HierarchyUseEpicLinks)
            {
                // An empty epic-link value counts as absent, so the search falls through to
                // hierarchy links.
                Option<string> parentEpicKey = GetParentFromEpicLink(issueJToken);
                if (parentEpicKey.IsSome)
                {
                    return parentEpicKey;
                }
            }

            return GetParentFromLinks(issueJToken);
        }

        private Option<string> GetParentFieldId()
        {
            // Takes the first field flagged as epic link in the metadata; with none flagged, the
            // default pair's null key is returned.
            return Context.FieldsMetadata.FirstOrDefault(keyValueFieldMeta => keyValueFieldMeta.Value.IsEpicLinkField).Key;
        }

        private Option<string> GetParentFromEpicLink(JToken issueJToken)
        {
            return GetParentFieldId().Bind((string epicLinkFieldId) =>
                (issueJToken["fields"][epicLinkFieldId]?.Value<string>()).ToOptionIfNotEmpty());
        }
        
        private void ClearEpicLinkField()
        {
            SetEpicLinkField(null);
        }

        private void SetEpicLinkField(string parentKey)
        {
            Parent.Value = parentKey;
        }

        private LanguageExt.Option<string> GetEpicNameFieldId()
        {
            return Context.FieldsMetadata.FirstOrDefault(keyValueFieldMeta => keyValueFieldMeta.Value.IsEpicNameField).Key;
        }

        private bool HasEpicName(JToken issueJToken)
        {
            Option<string> epicNameFieldId = GetEpicNameFieldId();

            // True only when an epic-name field exists in the metadata and the issue has a
            // non-null value in it.
            return epicNameFieldId.Match(
                x => issueJToken["fields"][x]?.Value<string>() != null,
                () => false
                );
        }
    }
}
