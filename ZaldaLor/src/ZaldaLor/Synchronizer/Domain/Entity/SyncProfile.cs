/*
 * Entity Framework entity for one TFS–Jira synchronization profile, holding connection settings,
 * child collections, initial-sync progress and scan timing. Enum values are persisted as int
 * columns and exposed through NotMapped typed wrappers, and most times are stored in UTC columns
 * with NotMapped local-time wrappers. The TFS and Jira passwords are stored only in ciphered form;
 * each read or write goes through CryptoService together with the profile's Guid. The initial-sync
 * lifecycle runs through InitInitialSyncFields (reset), InitializeInitialSyncProfile (start one
 * direction) and StopInitialSync (manual stop). Verify checks the settings a profile needs before
 * it can run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using ZaldaLor.Synchronizer.Context;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Models.Export;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Utils.Jira;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    [ExportAs(typeof(ISyncProfileExport))]
    public class SyncProfile : ISyncProfileExport
    {
        public const bool isRelease = true;

        /// <summary>
        /// The three direction codes are 1, 2 and 3, and 3 is the bitwise OR of 1 and 2.
        /// </summary>
        public const int SYNC_DIRECTION_FROM_TFS = 1;
        public const int SYNC_DIRECTION_FROM_JIRA = 2;
        public const int SYNC_DIRECTION_BOTH = 3;

        [Key]
        public Guid Guid { get; set; }
        [MaxLength(500)]
        public string Name { get; set; }

        [MaxLength(2000)]
        public string TfsUrl { get; set; }

        [MaxLength(256)]
        public string TfsUser { get; set; }

        [MaxLength(500)]
        public string TfsDomain { get; set; }

        /// <summary>
        /// Mapped to the database column named TfsPassword, while the TfsPassword property below is
        /// NotMapped and works through CipheredTfsPassword instead.
        /// </summary>
        [MaxLength(500)]
        [Column("TfsPassword")]
        public string ObsoleteTfsPassword { get; set; }

        /// <summary>
        /// Holds the value produced by CryptPassword, which passes the profile Guid to
        /// CryptoService.
        /// </summary>
        [MaxLength(800)]
        public string CipheredTfsPassword { get; set; }

        [NotMapped]
        public virtual string TfsPassword
        {
            // Each read decodes again with the current Guid, and a decode failure propagates to
            // the caller; TfsPasswordSuppressException returns an empty string for
            // PasswordDecodeException instead.
            get { return DecryptPassword(CipheredTfsPassword); }
            // The value is encoded with the Guid in effect when it is set, which is why CopyFrom
            // assigns Guid before any password.
            set { CipheredTfsPassword = CryptPassword(value); }
        }

        //Project Collection for TFS
        [MaxLength(500)]
        public string TfsCollection { get; set; }

        //TFS Project Name, in TFS it is necessary to specify PC/Project to access the project
        [MaxLength(500)]
        public string TfsProject { get; set; }

        //TFS custom field which is used to store ID of corresponding Jira issue
        [MaxLength(255)]
        public string TfsJiraCustomFieldName { get; set; }

        //User which will be set as reporter when creating work item by Jira to TFS synchronization
        [MaxLength(256)]
        public string TfsJiraReporter { get; set; }

        [MaxLength(2000)]
        public string JiraUrl { get; set; }

        [MaxLength(256)]
        public string JiraUser { get; set; }

        /// <summary>
        /// Mapped to the database column named JiraPassword, while the JiraPassword property below
        /// is NotMapped and works through CipheredJiraPassword instead.
        /// </summary>
        [MaxLength(500)]
        [Column("JiraPassword")]
        public string ObsoleteJiraPassword { get; set; }

        [MaxLength(800)]
        public string CipheredJiraPassword { get; set; }

        [NotMapped]
        public virtual string JiraPassword
        {
            // Decodes on every read with the current Guid; JiraPasswordSuppressException returns
            // an empty string on PasswordDecodeException instead of throwing.
            get { return DecryptPassword(CipheredJiraPassword); }
            set { CipheredJiraPassword = CryptPassword(value); }
        }

        [MaxLength(500)]
        public string JiraProject { get; set; }

        public JiraProjectType JiraProjectType { get; set; }

        //Identifier of field which store corresponding work item identifier
        [MaxLength(255)]
        public string JiraTfsCustomFieldId { get; set; }

        /// <summary>
        /// Virtual navigation collections let Entity Framework lazy-load the child rows; the
        /// constructors create empty lists only for FieldMappings, SynchronizationErrors and
        /// SynchronizationFilters.
        /// </summary>
        public virtual List<FieldMapping> FieldMappings { get; set; }

        public virtual List<SynchronizationError> SynchronizationErrors { get; set; }

        public virtual List<SynchronizationFilter> SynchronizationFilters { get; set; }

        public virtual List<ItemsLinkingConfiguration> ItemsLinkingConfigurations { get; set; }

        public virtual List<KnownItemsLink> KnownItemsLinks { get; set; }

        public virtual List<KnownHierarchyLink> KnownHierarchyLinks { get; set; }

        [MaxLength(40)]
        public string JiraVersion { get; set; }

        [MaxLength(40)]
        public string TfsVersion { get; set; }

        /// <summary>
        /// InitInitialSyncFields sets this to the SQL Compact default date converted to UTC.
        /// </summary>
        public DateTime LastVersionsCheckTimeUtc { get; set; }

        public bool HostedTfs { get; set; }

        public bool UseTfsHistory { get; set; }

        public virtual bool OnDemandJira { get; set; }

        /// <summary>
        /// Holds UTC despite having no Utc suffix: InitializeInitialSyncProfile sets it from
        /// DateTime.UtcNow, and GetInitialSyncDuration subtracts it from DateTime.UtcNow.
        /// </summary>
        public DateTime InitialSyncStartedTime { get; set; }

        /// <summary>
        /// Column names here are shortened with an InitSync prefix, so renaming these properties
        /// does not change the database schema.
        /// </summary>
        [Column("InitSyncTfsToJiraStartTimeUtc")]
        public DateTime InitialSyncTfsToJiraStartTimeUtc { get; set; }
        [Column("InitSyncTfsToJiraFinishTimeUtc")]
        public DateTime InitialSyncTfsToJiraFinishTimeUtc { get; set; }
        [Column("InitSyncJiraToTfsStartTimeUtc")]
        public DateTime InitialSyncJiraToTfsStartTimeUtc { get; set; }
        [Column("InitSyncJiraToTfsFinishTimeUtc")]
        public DateTime InitialSyncJiraToTfsFinishTimeUtc { get; set; }


        /// <summary>
        /// The Issues counters belong to the Jira-to-TFS direction and the WorkItems counters to
        /// TFS-to-Jira; InitializeInitialSyncProfile resets only the set for the direction being
        /// started.
        /// </summary>
        public int InitialSyncIssuesProcessed { get; set; }
        public int InitialSyncIssuesSynchronized { get; set; }
        public int InitialSyncIssuesErrors { get; set; }
        public int InitialSyncIssuesTotal { get; set; }

        public int InitialSyncWorkItemsProcessed { get; set; }
        [Column("InitSyncWorkItemsSynchronized")]
        public int InitialSyncWorkItemsSynchronized { get; set; }
        public int InitialSyncWorkItemsErrors { get; set; }
        public int InitialSyncWorkItemsTotal { get; set; }

        /// <summary>
        /// Cleared both by InitInitialSyncFields and when a new initial sync starts.
        /// </summary>
        public bool InitialSyncErrorsLimitReached { get; set; }

        //This is used to persist class' enum's value
        public int InitialSyncModeInt { get; set; }
        //This is used to persist class' enum's value
        public int InitialSyncStatusInt { get; set; }
        /// <summary>
        /// Stored directly as an enum, unlike the other enum-backed settings. It is only assigned
        /// by InitializeInitialSyncProfile and CopyFrom, and InitInitialSyncFields does not reset
        /// it.
        /// </summary>
        public SynchronizationDirection InitialSyncDirection { get; set; }


        //This is used to persist class' enum's value
        public int JiraFilterMatchingInt { get; set; }
        public bool UseCustomAdUserProperty{ get; set; }

        [MaxLength(2000)]
        public string CustomAdHost{ get; set; }

        [MaxLength(256)]
        public string CustomAdLogin{ get; set; }

        [MaxLength(500)]
        public string CustomAdPassword{ get; set; }

        [MaxLength(500)]
        public string CustomAdIdentityType{ get; set; }

        public int ProfileWizardStep { get; set; }

        //This is used to persist class' enum's value
        public int TfsFilterMatchingInt { get; set; }

        /// <summary>
        /// Synchronization of new/updated/deleted issues from Jira to TFS is performed once per X seconds. This interval has
        /// to be longer than time needed to perform all the synchronization associated with single scan.
        /// </summary>
        public DateTime LastAttemptedScanUtc { get; set; }

        /// <summary>
        /// To test when this value is updated:
        ///  1. Configure working profile
        ///  2. Enable background synchronization
        ///  3. Open the console
        ///  4. Start profile
        ///        time T1
        ///  5. Wait until the status is "Checking for updates in Jira and TFS" (after Jira connection is established after
        ///        a window coming from "Contacting Jira..")
        ///        time T2
        ///  6. Wait until status is "Waiting for"
        ///  7. Repeatedly press F5 to refresh the status
        ///  8. Wait until status says "Checking for updates in Jira and TFS..."
        ///        time T3
        /// 
        /// T3 - T1 is the interval required for this synchronization interval to work as expected.
        /// T2 - T1 is a significant part of this interval
        /// </summary>
        public DateTime LastSuccessfulScanUtc { get; set; }

        /// <summary>
        /// The time in seconds between synchronization scan. For instance the system can try to connect to Jira every 2 minutes in order
        /// to check for new issues or changed issues. 
        /// </summary>
        public int SyncInterval { get; set; }

        //This is used to persist class' enum's value
        public int StateInt { get; set; }


        public int ErrorhandlingMode { get; set; }

        /// <summary>
        /// Defines synchronization of remote links.
        /// </summary>
        public int RemoteLinksMappingMode { get; set; }

        /// <summary>
        /// Defines attachment synchronization mode.
        /// </summary>
        public int AttachmentMappingMode { get; set; }

        /// <summary>
        /// Defines synchronization direction. Synchronization from Jira to TFS, from TFS to Jira or both directions.
        /// </summary>
        public int SyncDirection { get; set; }

        /// <summary>
        /// Defines which comment changes to sync
        /// </summary>
        public int CommentSyncDirection { get; set; }

        /// <summary>
        /// Defines creation of private comment for JIRA Service Desk
        /// </summary>
        public int CommentSyncServiceDeskMode { get; set; }
        
        /// <summary>
        /// Defines direction of subtask synchronization
        /// </summary>
        public int SubtaskSyncDirection { get; set; }

        /// <summary>
        /// Defines link type for subtasks
        /// </summary>
        [MaxLength(500)]
        public string TfsLinkTypeForSubtasks { get; set; }

        public bool HierarchySyncIsOn { get; set; }

        /// <summary>
        /// The parameterless constructor sets this to true; the copy constructor takes it from the
        /// source instead.
        /// </summary>
        public bool HierarchyUseEpicLinks { get; set; }

        public int HierarchyJiraLinkType { get; set; }

        public bool HierarchyJiraLinkIsInverted { get; set; }

        /// <summary>
        /// Navigation to the user mappings, keyed by UserMappingsConfigurationId; CopyFrom copies
        /// the reference, so both profiles then point at the same configuration object.
        /// </summary>
        [ForeignKey("UserMappingsConfigurationId")]
        public UserMappingsConfiguration UserMappingsConfiguration { get; set; }

        /// <summary>
        /// Nullable, so a profile may have no user mappings configuration; the column name uses the
        /// underscore form.
        /// </summary>
        [Column("UserMappingsConfiguration_Id")]
        public int? UserMappingsConfigurationId { get; set; }

        /// <summary>
        /// CopyFrom either creates a copy of this filter or updates the existing one in place,
        /// rather than assigning the source's instance.
        /// </summary>
        public virtual SynchronizationQueryFilter SynchronizationQueryFilter { get; set; }

        /// <summary>
        /// Typed view over InitialSyncStatusInt; the casts do no range check, so any stored number,
        /// including one with no enum member, round-trips unchanged.
        /// </summary>
        [NotMapped]
        public InitialSynchronizationStatus InitialSyncStatus
        {
            get { return (InitialSynchronizationStatus)InitialSyncStatusInt; }
            set { InitialSyncStatusInt = (int)value; }
        }

        /// <summary>
        /// Typed view over CommentSyncServiceDeskMode, using the same unchecked cast as the other
        /// enum wrappers.
        /// </summary>
        [NotMapped]
        public JiraServiceDeskCommentVisibility JiraServiceDeskCommentVisibility
        {
            get { return (JiraServiceDeskCommentVisibility)(CommentSyncServiceDeskMode); }
            set { CommentSyncServiceDeskMode = (int)value; }
        }

        [NotMapped]
        public virtual FilterMatching JiraFilterMatching
        {
            get { return (FilterMatching)JiraFilterMatchingInt; }
            set { JiraFilterMatchingInt = (int)value; }
        }

        [NotMapped]
        public FilterMatching TfsFilterMatching
        {
            get { return (FilterMatching)TfsFilterMatchingInt; }
            set { TfsFilterMatchingInt = (int)value; }
        }


        /// <summary>
        /// Local-time wrappers over the UTC columns. ToUniversalTime treats a DateTime of
        /// unspecified kind as local. For example, in a UTC+2 zone, setting 12:00 stores 10:00 UTC,
        /// and reading it back returns 12:00 local.
        /// </summary>
        [NotMapped]
        public DateTime InitialSyncTfsToJiraStartTime
        {
            get { return InitialSyncTfsToJiraStartTimeUtc.ToLocalTime(); }
            set { InitialSyncTfsToJiraStartTimeUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public DateTime InitialSyncTfsToJiraFinishTime
        {
            get { return InitialSyncTfsToJiraFinishTimeUtc.ToLocalTime(); }
            set { InitialSyncTfsToJiraFinishTimeUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public DateTime InitialSyncJiraToTfsStartTime
        {
            get { return InitialSyncJiraToTfsStartTimeUtc.ToLocalTime(); }
            set { InitialSyncJiraToTfsStartTimeUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public DateTime InitialSyncJiraToTfsFinishTime
        {
            get { return InitialSyncJiraToTfsFinishTimeUtc.ToLocalTime(); }
            set { InitialSyncJiraToTfsFinishTimeUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public InitialSynchronizationMode InitialSyncMode
        {
            get { return (InitialSynchronizationMode)InitialSyncModeInt; }
            set { InitialSyncModeInt = (int)value; }
        }

        /// <summary>
        /// The local form of this value is what ShouldRunAt adds SyncInterval to.
        /// </summary>
        [NotMapped]
        public DateTime LastAttemptedScan
        {
            get { return LastAttemptedScanUtc.ToLocalTime(); }
            set { LastAttemptedScanUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public DateTime LastSuccessfulScan
        {
            get { return LastSuccessfulScanUtc.ToLocalTime(); }
            set { LastSuccessfulScanUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public SyncProfileState State
        {
            get { return (SyncProfileState)StateInt; }
            set { StateInt = (int)value; }
        }

        /// <summary>
        /// Uses the TfsField of the first mapping marked IsIssueTypeMapping, and falls back to
        /// "System.WorkItemType" when there is none. FieldMappings must not be null here.
        /// </summary>
        [NotMapped]
        public virtual string TfsWorkItemTypeField
        {
            get
            {
                FieldMapping mapping = FieldMappings.FirstOrDefault(mapping1 => mapping1.IsIssueTypeMapping);
                if (mapping == null)
                {
                    return "System.WorkItemType";
                }
                else
                {
                    return mapping.TfsField;
                }
            }
        }

        /// <summary>
        /// True only in the remove and create running phases; NeverStarted, StoppedManual and every
        /// other status give false.
        /// </summary>
        [NotMapped]
        public bool IsInitialSyncInProgress
        {
            get
            {
                return (InitialSyncStatus == InitialSynchronizationStatus.RunningRemovePhase) ||
                       (InitialSyncStatus == InitialSynchronizationStatus.RunningCreatePhase);
            }
        }

        /// <summary>
        /// Also true when an issue-type mapping exists whose TfsField is exactly
        /// "System.WorkItemType", because the string comparison is ordinal and case-sensitive.
        /// </summary>
        [NotMapped]
        public bool HasDefaultTfsWorkItemTypeField
        {
            get { return TfsWorkItemTypeField == "System.WorkItemType"; }
        }



        public string DisabledReason { get; set; }






        /// <summary>
        /// A single shared instance built through SyncProfile(Guid), so it carries the same
        /// defaults as any new profile, with Guid.Empty as its key.
        /// </summary>
        public static readonly SyncProfile Empty = new SyncProfile(Guid.Empty);

        /// <summary>
        /// Both scan times start at now, so a fresh profile's ShouldRunAt is now plus SyncInterval.
        /// With the default SyncInterval of 0, that is now itself.
        /// </summary>
        public SyncProfile()
        {
            FieldMappings = new List<FieldMapping>();
            SynchronizationErrors = new List<SynchronizationError>();
            SynchronizationFilters = new List<SynchronizationFilter>();
            InitInitialSyncFields();

            LastSuccessfulScan = DateTime.Now;
            LastAttemptedScan = DateTime.Now;

            HierarchyUseEpicLinks = true;
        }

        /// <summary>
        /// Runs the parameterless constructor first for the defaults, then assigns the key.
        /// </summary>
        public SyncProfile(Guid guid) : this()
        {
            Guid = guid;
        }

        /// <summary>
        /// Does not chain to this(), so InitInitialSyncFields and the HierarchyUseEpicLinks default
        /// are skipped and every setting comes from CopyFrom. Because SynchronizationQueryFilter is
        /// still null here, CopyFrom either leaves it null or takes a CopyForNewProfile copy of the
        /// source's filter.
        /// </summary>
        public SyncProfile(Guid guid, SyncProfile that)
        {
            FieldMappings = new List<FieldMapping>();
            SynchronizationErrors = new List<SynchronizationError>();
            SynchronizationFilters = new List<SynchronizationFilter>();
            CopyFrom(guid, that);
        }

        /// <summary>
        /// Reading TfsPassword here decodes the ciphered value, so a decode failure surfaces from
        /// this call.
        /// </summary>
        public TfsCredentials GetTfsCredentials()
        {
            return new TfsCredentials(
                HostedTfs,
                TfsUrl,
                TfsUser,
                TfsDomain,
                TfsPassword,
                TfsCollection
            );
        }

        /// <summary>
        /// Keeps the source's Guid, so the passwords are re-encoded with that same Guid.
        /// </summary>
        public void CopyFrom(SyncProfile that)
        {
            CopyFrom(that.Guid, that);
        }

        /// <summary>
        /// Copies scalar settings, initial-sync state and the user mappings reference, but leaves
        /// the child collections such as FieldMappings and SynchronizationErrors untouched.
        /// </summary>
        public void CopyFrom(Guid guid, SyncProfile that)
        {
            // Set before the passwords so that the password setters encode with the target Guid.
            this.Guid = guid;
            this.Name = that.Name;
            this.TfsUrl = that.TfsUrl;
            this.TfsUser = that.TfsUser;
            this.TfsDomain = that.TfsDomain;
            // The source getter decodes with that.Guid and this setter re-encodes with this.Guid,
            // so a source password that cannot be decoded makes the whole copy throw partway
            // through.
            this.TfsPassword = that.TfsPassword;
            this.TfsCollection = that.TfsCollection;
            this.TfsProject = that.TfsProject;
            this.TfsJiraCustomFieldName = that.TfsJiraCustomFieldName;
            this.TfsJiraReporter = that.TfsJiraReporter;
            this.JiraUrl = that.JiraUrl;
            this.JiraUser = that.JiraUser;
            this.JiraPassword = that.JiraPassword;
            this.JiraProject = that.JiraProject;
            this.JiraProjectType = that.JiraProjectType;
            this.JiraTfsCustomFieldId = that.JiraTfsCustomFieldId;
            this.JiraVersion = that.JiraVersion;
            this.TfsVersion = that.TfsVersion;
            this.HostedTfs = that.HostedTfs;
            this.UseTfsHistory = that.UseTfsHistory;
            this.SyncInterval = that.SyncInterval;
            this.State = that.State;
            // The scan times pass through the local wrappers in both directions, so the stored UTC
            // value is carried over after a round trip through local time.
            this.LastAttemptedScan = that.LastAttemptedScan;
            this.LastSuccessfulScan = that.LastSuccessfulScan;
            this.SyncDirection = that.SyncDirection;
            this.CommentSyncDirection = that.CommentSyncDirection;
            this.SubtaskSyncDirection = that.SubtaskSyncDirection;
            this.TfsLinkTypeForSubtasks = that.TfsLinkTypeForSubtasks;
            this.AttachmentMappingMode = that.AttachmentMappingMode;
            this.RemoteLinksMappingMode = that.RemoteLinksMappingMode;
            this.OnDemandJira = that.OnDemandJira;

            this.InitialSyncStatus = that.InitialSyncStatus;

            this.InitialSyncStartedTime = that.InitialSyncStartedTime;
            this.InitialSyncIssuesProcessed = that.InitialSyncIssuesProcessed;
            this.InitialSyncIssuesSynchronized = that.InitialSyncIssuesSynchronized;
            this.InitialSyncIssuesTotal = that.InitialSyncIssuesTotal;
            this.InitialSyncWorkItemsProcessed = that.InitialSyncWorkItemsProcessed;
            this.InitialSyncWorkItemsSynchronized = that.InitialSyncWorkItemsSynchronized;
            this.InitialSyncWorkItemsTotal = that.InitialSyncWorkItemsTotal;
            this.InitialSyncIssuesErrors = that.InitialSyncIssuesErrors;
            this.InitialSyncWorkItemsErrors = that.InitialSyncWorkItemsErrors;
            this.InitialSyncTfsToJiraStartTime = that.InitialSyncTfsToJiraStartTime;
            this.InitialSyncTfsToJiraFinishTime = that.InitialSyncTfsToJiraFinishTime;
            this.InitialSyncJiraToTfsStartTime = that.InitialSyncJiraToTfsStartTime;
            this.InitialSyncJiraToTfsFinishTime = that.InitialSyncJiraToTfsFinishTime;
            this.InitialSyncErrorsLimitReached = that.InitialSyncErrorsLimitReached;
            this.InitialSyncMode = that.InitialSyncMode;
            this.UseCustomAdUserProperty = that.UseCustomAdUserProperty;
            this.CustomAdHost = that.CustomAdHost;
            this.CustomAdLogin = that.CustomAdLogin;
            this.CustomAdPassword = that.CustomAdPassword;
            this.CustomAdIdentityType = that.CustomAdIdentityType;
            this.ProfileWizardStep = that.ProfileWizardStep;
            this.JiraFilterMatchingInt = that.JiraFilterMatchingInt;
            this.TfsFilterMatchingInt = that.TfsFilterMatchingInt;
            this.InitialSyncDirection = that.InitialSyncDirection;

            this.HierarchySyncIsOn = that.HierarchySyncIsOn;
            this.HierarchyUseEpicLinks = that.HierarchyUseEpicLinks;
            this.HierarchyJiraLinkType = that.HierarchyJiraLinkType;
            this.HierarchyJiraLinkIsInverted = that.HierarchyJiraLinkIsInverted;
            this.UserMappingsConfiguration = that.UserMappingsConfiguration;

            // There are three cases. If neither profile has a filter, it stays null. If only the
            // target lacks one, it gets a CopyForNewProfile copy of the source's filter. Otherwise
            // the target's existing filter is updated in place and keeps its identity.
            if(this.SynchronizationQueryFilter == null && that.SynchronizationQueryFilter == null)
            {
                this.SynchronizationQueryFilter = null;
            }
            else if(this.SynchronizationQueryFilter == null)
            {
                this.SynchronizationQueryFilter = that.SynchronizationQueryFilter.CopyForNewProfile();
            }
            else
            {
                this.SynchronizationQueryFilter.UpdateWithOtherFilter(that.SynchronizationQueryFilter);
            }

            this.CommentSyncServiceDeskMode = that.CommentSyncServiceDeskMode;
        }


        /// <summary>
        /// Returns the profile to NeverStarted. It uses the SQL Compact default date from
        /// DateTimeUtils as a placeholder for every initial-sync time, and zeroes all progress
        /// counters.
        /// </summary>
        public void InitInitialSyncFields()
        {
            InitialSyncStatus = InitialSynchronizationStatus.NeverStarted;
            DateTime @default = DateTimeUtils.GetSqlCompactDefault();

            InitialSyncStartedTime = @default;
            // These setters convert the placeholder through ToUniversalTime, whereas
            // InitialSyncStartedTime above is stored without conversion.
            InitialSyncTfsToJiraStartTime = @default;
            InitialSyncTfsToJiraFinishTime = @default;
            InitialSyncJiraToTfsStartTime = @default;
            InitialSyncJiraToTfsFinishTime = @default;

            LastVersionsCheckTimeUtc = @default.ToUniversalTime();

            InitialSyncIssuesProcessed = 0;
            InitialSyncIssuesSynchronized = 0;
            InitialSyncIssuesErrors = 0;
            InitialSyncIssuesTotal = 0;

            InitialSyncWorkItemsProcessed = 0;
            InitialSyncWorkItemsSynchronized = 0;
            InitialSyncWorkItemsErrors = 0;
            InitialSyncWorkItemsTotal = 0;

            InitialSyncErrorsLimitReached = false;

            // Sets the mode through the raw column, to whichever InitialSynchronizationMode member
            // has the value 0.
            InitialSyncModeInt = 0;
        }

        /// <summary>
        /// Returns null when no mapping has this Id.
        /// </summary>
        public FieldMapping GetMappingById(int id)
        {
            return FieldMappings.FirstOrDefault(mapping => mapping.Id == id);
        }

        /// <summary>
        /// Queries the Synchronizations set in the given context rather than a navigation on this
        /// entity, filtering by both item ids and this profile's Guid; it returns null when there
        /// is no match.
        /// </summary>
        public virtual Synchronization GetLastSynchronizationFor(SynchronizerDbContext dbContext,
            string issueKey, string workItemId)
        {
            return
                dbContext.Synchronizations
                    .FirstOrDefault(sync => sync.IssueKey == issueKey && sync.WorkItemId == workItemId &&
                                            sync.SyncProfile.Guid == Guid);
        }

        /// <summary>
        /// Sorts errors newest first. A limit of zero or less returns all of them and ignores
        /// offset. Otherwise the count is min(Count, limit, Count − offset): with 10 errors, limit
        /// 3 and offset 8, that gives min(10, 3, 2) = 2, which returns items 8 and 9. An offset
        /// beyond Count gives a negative count, and GetRange throws.
        /// </summary>
        public IEnumerable<SynchronizationError> GetSynchronizationErrors(int limit = -1, int offset = 0)
        {
            var errors = SynchronizationErrors.OrderByDescending(v => v.TimestampUtc).ToList();
            if (limit <= 0)
            {
                return errors;
            }

            return errors.GetRange(offset, Math.Min(Math.Min(errors.Count, limit), errors.Count - offset));
        }


        /// <summary>
        /// Returns the first error in list order that matches both keys, or null if none does.
        /// </summary>
        public virtual SynchronizationError GetLastSynchronizationErrorFor(string issueKey, string workItemId)
        {
            return
                SynchronizationErrors.FirstOrDefault(
                    error => error.JiraIssueKey == issueKey && error.TfsWorkItemId == workItemId);
        }


        /// <summary>
        /// Checks run in a fixed order and throw ArgumentException at the first failure. The Jira
        /// password, TFS domain and TFS password only need to be non-null, so empty strings pass.
        /// Reading either password decodes it, so a decode failure throws its own exception
        /// instead. SyncInterval must be at least 1.
        /// </summary>
        public void Verify()
        {
            if (String.IsNullOrEmpty(Name)) throw new ArgumentException("Profile Name must not be empty");
            if (SyncInterval < 1) throw new ArgumentException("Synchronization Interval must be a positive number");
            if (String.IsNullOrEmpty(JiraUrl)) throw new ArgumentException("Jira URL must not be empty");
            if (String.IsNullOrEmpty(JiraUser)) throw new ArgumentException("Jira User Login must not be empty");
            if (JiraPassword == null) throw new ArgumentException("Jira Password must not be null");
            if (String.IsNullOrEmpty(JiraProject)) throw new ArgumentException("Jira Project must not be empty");
            if (String.IsNullOrEmpty(JiraTfsCustomFieldId))
                throw new ArgumentException("Jira TFS Custom Field Name must not be empty");
            if (String.IsNullOrEmpty(TfsUrl)) throw new ArgumentException("TFS URL must not be empty");
            if (String.IsNullOrEmpty(TfsUser)) throw new ArgumentException("TFS User Login must not be empty");
            if (TfsDomain == null) throw new ArgumentException("TFS Domain must not be null");
            if (TfsPassword == null) throw new ArgumentException("TFS Password must not be null");
            if (String.IsNullOrEmpty(TfsCollection)) throw new ArgumentException("TFS Project Collection must not be empty");
            if (String.IsNullOrEmpty(TfsProject)) throw new ArgumentException("TFS Project must not be empty");
            // The TFS field that stores the Jira id may be left empty only when UseTfsHistory is
            // on.
            if (String.IsNullOrEmpty(TfsJiraCustomFieldName) && !UseTfsHistory)
                throw new ArgumentException("TFS Jira Custom Field Name must not be empty");
        }

        public override string ToString()
        {
            return string.Format("{0}@{1}: name={2}, state={3}", GetType(), GetHashCode(), Name, State);
        }

        /// <summary>
        /// Starts an initial sync in exactly one direction; passing both flags or neither throws.
        /// The resync modes ResyncCreate and ResyncDeleteCreate begin in the create phase, and
        /// every other mode begins in the remove phase. Only the chosen direction's time window and
        /// counters are reset, and the other direction's values are kept.
        /// </summary>
        public void InitializeInitialSyncProfile(bool jiraToTfs, bool tfsToJira,
            DateTime startTime, DateTime endTime, InitialSynchronizationMode mode)
        {
            if ((jiraToTfs && tfsToJira) || (!jiraToTfs && !tfsToJira))
            {
                throw new ArgumentException(string.Format(
                    "Direction has to be defined, but got jiraToTfs: {0}, tfsToJira: {1}", jiraToTfs, tfsToJira));
            }

            // For example, jiraToTfs = true with ResyncCreate gives RunningCreatePhase, zeroed
            // Issues counters and the JiraToTfs direction.
            this.InitialSyncStatus = (mode == InitialSynchronizationMode.ResyncCreate ||
                                      mode == InitialSynchronizationMode.ResyncDeleteCreate)
                ? InitialSynchronizationStatus.RunningCreatePhase
                : InitialSynchronizationStatus.RunningRemovePhase;
            this.InitialSyncErrorsLimitReached = false;
            this.InitialSyncMode = mode;


            if (jiraToTfs)
            {
                this.InitialSyncJiraToTfsStartTime = startTime;
                this.InitialSyncJiraToTfsFinishTime = endTime;
                this.InitialSyncIssuesProcessed = 0;
                this.InitialSyncIssuesSynchronized = 0;
                this.InitialSyncIssuesErrors = 0;
                this.InitialSyncIssuesTotal = 0;
            }


            if (tfsToJira)
            {
                this.InitialSyncTfsToJiraStartTime = startTime;
                this.InitialSyncTfsToJiraFinishTime = endTime;
                this.InitialSyncWorkItemsProcessed = 0;
                this.InitialSyncWorkItemsSynchronized = 0;
                this.InitialSyncWorkItemsErrors = 0;
                this.InitialSyncWorkItemsTotal = 0;
            }

            // After the guard above, exactly one of these two branches runs.
            if (jiraToTfs && !tfsToJira)
            {
                this.InitialSyncDirection = SynchronizationDirection.JiraToTfs;
            }
            if (!jiraToTfs && tfsToJira)
            {
                this.InitialSyncDirection = SynchronizationDirection.TfsToJira;
            }

            this.InitialSyncStartedTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Changes only the status, so counters and times stay as they were and
        /// IsInitialSyncInProgress becomes false.
        /// </summary>
        public void StopInitialSync()
        {
            this.InitialSyncStatus = InitialSynchronizationStatus.StoppedManual;
        }

        public TimeSpan GetInitialSyncDuration()
        {
            // Both operands are UTC, because InitializeInitialSyncProfile stores DateTime.UtcNow.
            return DateTime.UtcNow - InitialSyncStartedTime;
        }

        /// <summary>
        /// Returns a local time. For example, a LastAttemptedScan of 10:00:00 local with a
        /// SyncInterval of 120 gives 10:02:00.
        /// </summary>
        public DateTime ShouldRunAt()
        {
            return LastAttemptedScan.AddSeconds(SyncInterval);
        }

        /// <summary>
        /// Each call creates a new CryptoService and passes this profile's Guid along with the
        /// ciphered text.
        /// </summary>
        private string DecryptPassword(string encryptedPassword)
        {
            return new CryptoService().DecodeSynchronizerPassword(encryptedPassword, Guid);
        }

        private string CryptPassword(string plainTextPassword)
        {
            return new CryptoService().EncodeSynchronizerPassword(plainTextPassword, Guid);
        }

        /// <summary>
        /// Only PasswordDecodeException is turned into an empty string; any other exception from
        /// decoding still propagates.
        /// </summary>
        public string TfsPasswordSuppressException
        {
            get
            {
                try
                {
                    return DecryptPassword(CipheredTfsPassword);
                }
                catch (PasswordDecodeException e)
                {
                    return "";
                }
            }
        }

        public string JiraPasswordSuppressException
        {
            get
            {
                try
                {
                    return DecryptPassword(CipheredJiraPassword);
                }
                catch (PasswordDecodeException e)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Uses ordinal, case-sensitive string equality against each mapping's TfsField.
        /// </summary>
        public bool IsTfsFieldMapped(string tfsFieldName)
        {
            return FieldMappings.Any(mapping => tfsFieldName == mapping.TfsField);
        }

        /// <summary>
        /// Among the mappings for this field, one with IsDefault true comes first, because ordering
        /// by a descending bool puts true first. Ties keep list order, since the ordering is
        /// stable. tfsFieldId must not be null when any mapping exists, because Equals is called on
        /// it.
        /// </summary>
        public FieldMapping GetMappingForTfsField(string tfsFieldId)
        {
            return FieldMappings.Where(m => tfsFieldId.Equals(m.TfsField))
                .OrderByDescending(m => m.IsDefault).FirstOrDefault();
        }
    }
}
