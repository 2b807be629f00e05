/*
 * Wraps a persisted SyncProfile entity and exposes its settings, mostly by forwarding properties
 * straight to it, some of them writable back into the entity. On top of the stored values it
 * derives decisions: which directions issues, remote links and attachments flow, read as bit
 * flags, and whether a TFS work item counts as a Jira subtask, decided by the field mapping whose
 * Jira name is "###TFS4JIRA###.JIRA.subtask.issuetype". TfsCredentials is built once in the
 * constructor from the entity's TFS values. An implicit conversion lets a SyncProfile be passed
 * wherever this wrapper is expected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanguageExt;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Utils.Jira;
using static LanguageExt.Prelude;

namespace ZaldaLor.Synchronizer.Domain
{
    public class SynchronizationProfile
    {
        virtual public int HierarchyJiraLinkType => syncProfile.HierarchyJiraLinkType;
        public virtual bool HierarchySyncIsOn => syncProfile.HierarchySyncIsOn;
        public virtual bool HierarchyUseEpicLinks => syncProfile.HierarchyUseEpicLinks;
        public virtual bool HierarchyJiraLinkIsInverted => syncProfile.HierarchyJiraLinkIsInverted;
        virtual public string Name => syncProfile.Name;
        virtual public bool JiraIsCloud => syncProfile.OnDemandJira;
        public virtual int? UserMappingsConfigurationId => syncProfile.UserMappingsConfigurationId;
        /// <summary>
        /// The wrapped entity; every forwarding getter reads it and every setter writes into it, so
        /// changes land on the entity object itself.
        /// </summary>
        readonly SyncProfile syncProfile;
        public String TfsLinkTypeForSubtasks => syncProfile.TfsLinkTypeForSubtasks;
        /// <summary>
        /// True when either attachment direction flag is set, in the same flag terms as
        /// ShouldSynchronizeAttachmentsToTfs and ShouldSynchronizeAttachmentsToJira.
        /// </summary>
        public bool AttachmentsSyncIsOn => ShouldSynchronizeAttachmentsToTfs() || ShouldSynchronizeAttachmentsToJira();
        public int AttachmentMappingMode => syncProfile.AttachmentMappingMode;

        public string TfsWorkItemTypeField => syncProfile.TfsWorkItemTypeField;
        public bool HasDefaultTfsWorkItemTypeField => syncProfile.HasDefaultTfsWorkItemTypeField;

        public IEnumerable<FieldMapping> FieldMappings => syncProfile.FieldMappings;

        /// <summary>
        /// A snapshot of the entity's TFS values taken at construction time; it is built from
        /// copied values, not from the entity itself.
        /// </summary>
        public TfsCredentials TfsCredentials { get; }

        public SynchronizationProfile(SyncProfile syncProfile)
        {
            this.syncProfile = syncProfile;

            TfsCredentials = new TfsCredentials(
                syncProfile.HostedTfs,
                syncProfile.TfsUrl,
                syncProfile.TfsUser,
                syncProfile.TfsDomain,
                syncProfile.TfsPassword,
                syncProfile.TfsCollection
            );
        }

        /// <summary>
        /// Leaves syncProfile null, so any member that reads it throws NullReferenceException
        /// unless a subclass overrides that member.
        /// </summary>
        public SynchronizationProfile()
        {
        }


        #region setters & getters
        public virtual Guid Guid
        {
            get => syncProfile.Guid;
            set => syncProfile.Guid = value;
        }

        /// <summary>
        /// With no mapping under the subtask Jira name the result is false. Otherwise the decision
        /// is made by WorkItemMappedAsSubtask, which may throw MappingException.
        /// </summary>
        public bool IsWorkItemMappedAsSubtask(IItem tfsWorkItem) =>
            GetFieldMappingForJiraName("###TFS4JIRA###.JIRA.subtask.issuetype")
                .Some(mappingForSubtasks => WorkItemMappedAsSubtask(tfsWorkItem, mappingForSubtasks))
                .None(() => false);

        private bool WorkItemMappedAsSubtask(IItem tfsWorkItem, FieldMapping mappingForSubtasks)
        {
            // Runs before the default-value check, so a mapping in copy-value mode throws even
            // when a default value is set.
            VerifyMappingModeIsSetToMapValues(mappingForSubtasks);

            // A usable default value makes every work item count as a subtask, whatever its type.
            if (IsWorkItemTypeAsDefaulValueSet(mappingForSubtasks))
            {
                return true;
            }

            // Otherwise the item is a subtask only if some value mapping's TfsValue equals its
            // TypeName. For example, TypeName "Task" matches a value mapping whose TfsValue is
            // "Task". An empty ValueMappings list yields false.
            return mappingForSubtasks.ValueMappings.Find(
                valueMapping => tfsWorkItem.TypeName.Equals(valueMapping.TfsValue)) != null;
        }


        virtual public int RemoteLinksMappingMode
        {
            get => syncProfile.RemoteLinksMappingMode;
            set => syncProfile.RemoteLinksMappingMode = value;
        }

        virtual public String JiraUrl
        {
            get => syncProfile.JiraUrl;
            set => syncProfile.JiraUrl = value;
        }

        virtual public String JiraUser
        {
            get => syncProfile.JiraUser;
            set => syncProfile.JiraUser = value;
        }

        virtual public String JiraPassword
        {
            get => syncProfile.JiraPassword;
            set => syncProfile.JiraPassword = value;
        }

        virtual public String JiraProject
        {
            get => syncProfile.JiraProject;
            set => syncProfile.JiraProject = value;
        }

        virtual public JiraProjectType JiraProjectType
        {
            get => syncProfile.JiraProjectType;
            set => syncProfile.JiraProjectType = value;
        }

        public String TfsUrl => syncProfile.TfsUrl;

        virtual public bool TfsIsCloud => syncProfile.HostedTfs;

        virtual public String TfsUser => syncProfile.TfsUser;

        virtual public String TfsDomain => syncProfile.TfsDomain;

        virtual public String TfsPassword => syncProfile.TfsPassword;

        public String TfsCollection => syncProfile.TfsCollection;

        public String TfsVersion => syncProfile.TfsVersion;

        virtual public String TfsProject
        {
            get => syncProfile.TfsProject;
            set => syncProfile.TfsProject = value;
        }

        virtual public String JiraTfsCustomFieldId
        {
            get => syncProfile.JiraTfsCustomFieldId;
            set => syncProfile.JiraTfsCustomFieldId = value;
        }

        virtual public String TfsCustomFieldNameForIssueKey
        {
            get => syncProfile.TfsJiraCustomFieldName;
            set => syncProfile.TfsJiraCustomFieldName = value;
        }

        public bool TfsUseHistoryToStoreIssueKey
        {
            get => syncProfile.UseTfsHistory;
            set => syncProfile.UseTfsHistory = value;
        }

        virtual public List<ItemsLinkingConfiguration> ItemsLinkingConfigurations
        {
            get => syncProfile.ItemsLinkingConfigurations;
            set => syncProfile.ItemsLinkingConfigurations = value;
        }

        virtual public JiraServiceDeskCommentVisibility JiraServiceDeskCommentVisibility
        {
            get => syncProfile.JiraServiceDeskCommentVisibility;
            set => syncProfile.JiraServiceDeskCommentVisibility = value;
        }

        #endregion setters and getters

        /// <summary>
        /// Only the first mapping with that Jira field is returned when several match.
        /// FirstOrDefault gives null on no match, and the implicit conversion to Option turns that
        /// into None. A null name throws, because Equals is called on it.
        /// </summary>
        public Option<FieldMapping> GetFieldMappingForJiraName(string name)
        {
            return syncProfile.FieldMappings.FirstOrDefault(m => name.Equals(m.JiraField));
        }

        /// <summary>
        /// Same lookup as GetFieldMappingForJiraName, but keyed on JiraCustomFieldName.
        /// </summary>
        public Option<FieldMapping> GetFieldMappingForJiraCustomFieldName(string name)
        {
            return syncProfile.FieldMappings.FirstOrDefault(m => name.Equals(m.JiraCustomFieldName));
        }

        private static void VerifyMappingModeIsSetToMapValues(FieldMapping fieldMappingForSubtasks)
        {
            if (fieldMappingForSubtasks.MappingMode != FieldMapping.MAPPING_MODE_VALUEMAP)
            {
                throw new MappingException(
                    "Subtask mapping mode is set to \"Copy value\", please change it to \"Map values\"",
                    fieldMappingForSubtasks);
            }
        }

        private bool IsWorkItemTypeAsDefaulValueSet(FieldMapping fieldMappingForSubtasks)
        {
            // Null, empty and the marker "-skip-" all count as no default value.
            return !string.IsNullOrEmpty(fieldMappingForSubtasks.TfsDefaultValue)
                   && !"-skip-".Equals(fieldMappingForSubtasks.TfsDefaultValue);
        }

        /// <summary>
        /// Returns the same entity instance this wrapper forwards to, so edits through it are seen
        /// by this wrapper too.
        /// </summary>
        public SyncProfile YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime()
        {
            return syncProfile;
        }

        public bool ShouldSynchronizeToJira()
        {
            // SyncDirection is a bit set, so a profile with both the TfsToJira and JiraToTfs bits
            // set answers true here and in ShouldSynchronizeToTfs.
            return (syncProfile.SyncDirection & Services.SyncDirection.TfsToJira) != 0;
        }

        public bool ShouldSynchronizeToTfs()
        {
            return (syncProfile.SyncDirection & Services.SyncDirection.JiraToTfs) != 0;
        }
        
        public bool ShouldSynchronizeRemoteLinksToJira()
        {
            // Bit 1 means links to Jira and bit 2 means links to TFS. A mode of 3 enables both
            // directions and 0 enables neither.
            return (RemoteLinksMappingMode & 1) != 0;
        }

        public bool ShouldSynchronizeRemoteLinksToTfs()
        {
            return (RemoteLinksMappingMode & 2) != 0;
        }

        public bool ShouldSynchronizeAttachmentsToJira()
        {
            // Attachment mode reuses the SyncDirection flag values, so TfsToJira here means
            // attachments copied into Jira.
            return (syncProfile.AttachmentMappingMode & Services.SyncDirection.TfsToJira) != 0;
        }

        public bool ShouldSynchronizeAttachmentsToTfs()
        {
            return (syncProfile.AttachmentMappingMode & Services.SyncDirection.JiraToTfs) != 0;
        }

        /// <summary>
        /// Any non-zero direction value counts as on, whichever direction it encodes.
        /// </summary>
        public bool CommentsSyncIsOn => syncProfile.CommentSyncDirection != 0;

        /// <summary>
        /// Each conversion builds a new wrapper and a new TfsCredentials, so two conversions of one
        /// entity give distinct wrappers that share that entity.
        /// </summary>
        public static implicit operator SynchronizationProfile(SyncProfile syncProfile)
        {
            return new SynchronizationProfile(syncProfile);
        }
    }
}
