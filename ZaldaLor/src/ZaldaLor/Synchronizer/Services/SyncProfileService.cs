/*
 * Manages the sync profiles stored in the synchronizer database, together with the field mappings,
 * value mappings, filters, errors and synchronization records attached to them. Nearly every
 * public method opens its own context from Db.DbContextProvider, reloads the profile by Guid
 * through GetProfileOrThrowAE, changes that tracked copy and calls SaveChanges, so the SyncProfile
 * passed in serves mostly as a key. To create a field mapping, the service asks JiraService and a
 * TFS field-meta source for field metadata, then uses it to choose the mapping mode and direction.
 * AddDefaultMappings seeds a profile in a fixed order, types before statuses, because the status
 * values are read from the stored type mappings. The JiraService, SynchronizationService and
 * ProfileConfigurationAnalyticsService properties must be assigned before any method that uses
 * them runs.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Jira;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Utils;
using ZaldaLor.Synchronizer.Utils.Jira;

#pragma warning disable CS1591

namespace ZaldaLor.Synchronizer.Services
{
    /// <summary>
    /// Provides operations on <see cref="SyncProfile"/> objects
    /// </summary>
    public class SyncProfileService : ISyncProfileService
    {
        /// <summary>
        /// Configuration key read by GetAll. A stored value of 1 sorts the returned profiles by
        /// name; any other value, including the fallback 0, keeps the enabled-first order.
        /// </summary>
        private const string SYNC_PROFILE_RUN_ORDER_CONFIGURATION_KEY = "SyncProfileRunOrder";
        /// <summary>
        /// Prefix shared by the subtask pseudo-field keys JiraIssueTypeSubtaskField and
        /// TfsWorkItemTypeSubtaskField declared below.
        /// </summary>
        private const string SUBTASK_TYPE_PREFIX = "###TFS4JIRA###.JIRA.subtask.";
        private static readonly ILog Log = LogManager.GetLogger(typeof(SyncProfileService));
        /// <summary>
        /// Injected collaborators. The constructor rejects null for each one, so they are non-null
        /// for the whole life of the service.
        /// </summary>
        private readonly ItemsLinkingConfigurationService _itemsLinkingConfigurationService;
        private readonly TfsSynchronizedIssueCaster _tfsSynchronizedIssueCaster;
        private readonly TfsFieldMetaSourceFactory _tfsFieldMetaSourceFactory;
        private readonly ITfsFieldsSourceFactory _tfsFieldsSourceFactory;
        private readonly IJiraSprintService _jiraSprintService;
        private readonly IConfigService _configService;
        private readonly IProjectsSelectorFactory _projectsSelectorFactory;
        private readonly IFilterQueryTestService _filterQueryTestService;

        /// <summary>
        /// Constructs a <see cref="SyncProfileService"/>
        /// </summary>
        public SyncProfileService(
            ItemsLinkingConfigurationService itemsLinkingConfigurationService,
            TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster,
            TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory,
            ITfsFieldsSourceFactory tfsFieldsSourceFactory,
            IJiraSprintService jiraSprintService,
            IProjectsSelectorFactory projectsSelectorFactory,
            IFilterQueryTestService filterQueryTestService,
            IConfigService configService
        )
        {
            // Each argument is checked here, so a null dependency fails at construction instead of
            // at the first call that needs it.
            this._itemsLinkingConfigurationService = itemsLinkingConfigurationService ?? throw new ArgumentNullException(nameof(itemsLinkingConfigurationService));
            this._tfsSynchronizedIssueCaster = tfsSynchronizedIssueCaster ?? throw new ArgumentNullException(nameof(tfsSynchronizedIssueCaster));
            this._tfsFieldMetaSourceFactory = tfsFieldMetaSourceFactory ?? throw new ArgumentNullException(nameof(tfsFieldMetaSourceFactory));
            this._tfsFieldsSourceFactory = tfsFieldsSourceFactory ?? throw new ArgumentNullException(nameof(tfsFieldsSourceFactory));
            this._jiraSprintService = jiraSprintService ?? throw new ArgumentNullException(nameof(jiraSprintService));
            this._projectsSelectorFactory = projectsSelectorFactory ?? throw new ArgumentNullException(nameof(projectsSelectorFactory));
            this._configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this._filterQueryTestService = filterQueryTestService ?? throw new ArgumentNullException(nameof(filterQueryTestService));
        }

        /// <summary>
        /// These settable dependencies have no constructor check. The null! initializer only
        /// silences the nullable warning, so a method that uses one of them before it is assigned
        /// throws NullReferenceException.
        /// </summary>
        public ISynchronizationService SynchronizationService { get; set; } = null!;
        public IJiraService JiraService { get; set; } = null!;
        public Analytics.IProfileConfigurationAnalyticsService ProfileConfigurationAnalyticsService { get; set; } = null!;

        /// <summary>
        /// Public constants for Jira field types and keys, TFS field reference names and types, and
        /// reserved value-mapping strings. Only some are read in this class, such as the
        /// issue-type, status, subtask, description, String-type and time-tracking keys.
        /// </summary>
        public const string JiraTextField = "com.atlassian.jira.plugin.system.customfieldtypes:textfield";
        public const string JiraTextAreaField = "com.atlassian.jira.plugin.system.customfieldtypes:textarea";
        public const string JiraRequestLanguageField = "com.atlassian.servicedesk.servicedesk-lingo-integration-plugin:sd-request-language";
        public const string JiraDescriptionField = "description";
        /// <summary>
        /// Status pseudo key. AddStatusesDefaultMappings uses it as the Jira side of the default
        /// status mapping, and the subtask issue-type key further down plays the same role for the
        /// subtask mapping.
        /// </summary>
        public const string JiraStatusField = "###TFS4JIRA###.JIRA.Status";
        public const string JiraResolutionField = "###TFS4JIRA###.JIRA.Resolution";
        public const string JiraIssueTypeField = "issuetype";
        public const string JiraIssueTypeSubtaskField = "###TFS4JIRA###.JIRA.subtask.issuetype";
        public const string JiraAssigneeField = "assignee";
        public const string JiraReporterField = "reporter";
        public const string JIRA_ATTACHMENT_FIELD = "attachment";
        public const string JiraPriorityField = "priority";
        public const string JIRA_EPIC_NAME_FIELD_NAME = "Epic Name";
        public const string JIRA_EPIC_ISSUE_TYPE = "Epic";
        public const string JIRA_PARENT_FIELD = "parent";
        public const string JiraCascadingSelectField = "com.atlassian.jira.plugin.system.customfieldtypes:cascadingselect";
        public const string JiraSprintField = "com.pyxis.greenhopper.jira:gh-sprint";
        public const string JiraEpicLinkField = "com.pyxis.greenhopper.jira:gh-epic-link";
        public const string JIRA_EPIC_NAME_FIELD_SCHEMA = "com.pyxis.greenhopper.jira:gh-epic-label";
        public const string TfsTagsField = "System.Tags";
        public const string TFS_AREA_PATH_FIELD = "System.AreaPath";
        public const string TFS_ITERATION_PATH_FIELD = "System.IterationPath";
        public const string TfsTestStepsField = "Microsoft.VSTS.TCM.Steps";
        public const string TfsTreePathFieldType = "TreePath";
        public const string TfsHtmlFieldType = "Html";
        public const string TfsStringFieldType = "String";
        public const string TfsPlainTextFieldType = "PlainText";
        public const string JIRA_USER_FIELD_TYPE = "user";
        public const string JIRA_TIME_TRACKING_FIELD = "timetracking";
        /// <summary>
        /// Time-tracking pseudo keys that IsTimeTrackingField recognises. The aggregate
        /// JIRA_TIME_TRACKING_FIELD is not one of them.
        /// </summary>
        public const string JiraTimeTrackingEstimatedField = "timetrackingestimated";
        public const string JiraTimeTrackingEstimatedFieldName = "Time Tracking Estimated";
        public const string JiraTimeTrackingRemainingField = "timetrackingremaining";
        public const string JiraTimeTrackingRemainingFieldName = "Time Tracking Remaining";
        public const string JiraTimeTrackingLoggedField = "timetrackinglogged";
        public const string JiraTimeTrackingLoggedFieldName = "Time Tracking Logged";
        public const string TfsStatusField = "System.State";
        public const string TfsResolutionField = "Microsoft.VSTS.Common.ResolvedReason";
        public const string TfsChangedDateField = "System.ChangedDate";
        public const string TfsCreatedByField = "System.CreatedBy";
        public const string DefaultTfsWorkItemTypeField = "System.WorkItemType";
        public const string TfsWorkItemTypeSubtaskField = "###TFS4JIRA###.JIRA.subtask.System.WorkItemType";
        public const string TFS_REASON_FIELD = "System.Reason";
        public const string HIERARCHY_LINK_REFERENCE_NAME = "System.LinkTypes.Hierarchy";
        public const string TFS_TEAM_PROJECT_FIELD = "System.TeamProject";
        public const string ValueMappingSkipSpecialValue = "-skip-";
        public const string ValueMappingEmptySpecialValue = "-empty-";
        public const string ValueMappingRaiseErrorSpecialValue = "-error-";


        /// <summary>
        /// Each call opens a new context from the shared provider. The caller owns it and must
        /// dispose it, which is why each method here wraps it in using.
        /// </summary>
        public SynchronizerDbContext GetContext()
        {
            return Db.DbContextProvider.GetContext();
        }

        /// <summary>
        /// Returns the same kind of context, typed as the settings interface, so the provider's
        /// context must implement IApplicationSettingsContext for this to compile.
        /// </summary>
        public IApplicationSettingsContext GetApplicationSettingsContext()
        {
            return Db.DbContextProvider.GetContext();
        }

        /// <summary>
        /// The as cast yields null, not an exception, when the context is not a T. Nothing is
        /// disposed here, so the caller owns the result.
        /// </summary>
        public T? GetContext<T>()
            where T : class, ISynchronizerContext
        {
            return Db.DbContextProvider.GetContext() as T;
        }


        /// <summary>
        /// In-app build-in <see cref="UserMappingsConfiguration"/>
        /// </summary>
        /// <param name="profile"></param>
        public void CreateUserMappingsConfigurationIfNeeded(SyncProfile profile)
        {
            // A configuration is created only when both URLs are filled in and the profile has no
            // configuration yet; otherwise the method does nothing.
            var projectsAreSelected = !string.IsNullOrEmpty(profile.JiraUrl) && !string.IsNullOrEmpty(profile.TfsUrl);
            if (!profile.UserMappingsConfigurationId.HasValue && projectsAreSelected)
            {
                var repo = new UserMappingsConfigurationRepository();
                var configuration = profile.UserMappingsConfigurationId.IsNull()
                    ? new UserMappingsConfiguration(profile)
                    : repo.GetById(Convert.ToInt32(profile.UserMappingsConfigurationId));
                // Only the profile's id property changes here, so the caller must save the profile
                // for the link to persist. Save does this by calling the method on its tracked
                // copy before SaveChanges.
                profile.UserMappingsConfigurationId = repo.Save(configuration).Id;
            }
        }

        /// <summary>
        /// Looks in the FieldMappings already loaded on the given profile, not in the database, for
        /// an existing subtask issue-type mapping. If there is none, it adds that mapping plus one
        /// value mapping from the Jira subtask type to TFS Task.
        /// </summary>
        public void AddDefaultSubtasksMappingIfAbsent(SynchronizerDbContext context, SyncProfile profile,
            CancellationToken cancellationToken)
        {
            if (profile.FieldMappings.Find(m => m.JiraField.Equals(JiraIssueTypeSubtaskField)) != null)
            {
                return;
            }

            // The Jira value is Subtask for NextGen projects and Sub-task for every other project
            // type. For example, a NextGen profile gets the value mapping Subtask <-> Task.
            var jiraSubtask = profile.JiraProjectType == JiraProjectType.NextGen ? "Subtask" : "Sub-task";
            // Both calls share the caller's context and each saves its own changes, so a failure
            // while adding the value mapping leaves the field mapping already stored.
            var mapping = AddMapping(context, profile, JiraIssueTypeSubtaskField, TfsWorkItemTypeSubtaskField, cancellationToken);
            AddValueMappingToMapping(context, profile, mapping, jiraSubtask, "Task");
        }

        /// <summary>
        /// Opens and disposes its own context around the shared-context overload.
        /// </summary>
        public void AddDefaultSubtasksMappingIfAbsent(SyncProfile profile, CancellationToken cancellationToken)
        {
            using (var context = GetContext())
            {
                AddDefaultSubtasksMappingIfAbsent(context, profile, cancellationToken);
            }
        }

        /// <summary>
        /// Order matters: status allowed values are read from the stored profile, so the type
        /// mappings must already be saved. Each step commits as it goes, so an exception from the
        /// type or status step leaves the mappings saved before it in place.
        /// </summary>
        public void AddDefaultMappings(SyncProfile profile, CancellationToken cancellationToken)
        {
            AddTypesDefaultMappings(profile, cancellationToken);
            AddDefaultSubtasksMappingIfAbsent(profile, cancellationToken);
            AddStatusesDefaultMappings(profile, cancellationToken);
            AddFieldsDefaultMappings(profile, cancellationToken);
        }

        /// <summary>
        /// Maps TFS Bug -> JIRA Bug and TFS Task -> JIRA Task
        /// </summary>
        /// <param name="profile">Sync profile</param>
        private void AddTypesDefaultMappings(SyncProfile profile, CancellationToken cancellationToken)
        {
            // AddMapping throws when both issuetype and System.WorkItemType are already mapped,
            // and that exception propagates out of AddDefaultMappings.
            var mapping = AddMapping(profile, JiraIssueTypeField, DefaultTfsWorkItemTypeField, cancellationToken);

            var jiraIssueData = JiraService.GetFieldMetadata(profile, mapping);
            var jiraAllowedValues = jiraIssueData.AllowedValues;
            // Allowed values for the new mapping are fetched from both systems so that only pairs
            // present on both sides are seeded.
            var tfsAllowedValues = _tfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile), _configService).GetFieldMetadata(mapping, cancellationToken).AllowedValues;

            // Each pair is added only when Jira allows the first value and TFS allows the second.
            // For example, a Jira project without New Feature gets no User Story pair, while Bug
            // and Task can still be added.
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Bug", "Bug", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Task", "Task", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "New Feature", "User Story", jiraAllowedValues, tfsAllowedValues);

            // The Jira default is checked against the TFS allowed list and the TFS default against
            // the Jira list. Each default is stored only when the list it is checked against
            // contains Bug.
            SetMappingJiraDefaultIfValueExists(profile, mapping, "Bug", tfsAllowedValues);
            SetMappingTfsDefaultIfValueExists(profile, mapping, "Bug", jiraAllowedValues);
        }

        private void AddStatusesDefaultMappings(SyncProfile profile, CancellationToken cancellationToken)
        {
            var mapping = AddMapping(profile, JiraStatusField, TfsStatusField, cancellationToken);

            var jiraIssueData = JiraService.GetFieldMetadata(profile, mapping);
            var jiraAllowedValues = jiraIssueData.AllowedValues;
            // The states come from the work item types mapped above, so the stored profile (with those mappings) is read.
            var tfsAllowedValues = _tfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(Get(profile.Guid)), _configService).GetFieldMetadata(mapping, cancellationToken).AllowedValues;

            // The TFS side is chosen from what TFS offers. If New is in the state list, Open pairs
            // with New, otherwise with Active; likewise Closed pairs with Done when Done exists,
            // otherwise with Closed. Each pair is still skipped unless both sides allow it.
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Open", tfsAllowedValues.Contains((ValueWithLabel)"New") ? "New" : "Active", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Closed", tfsAllowedValues.Contains((ValueWithLabel)"Done") ? "Done" : "Closed", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "In Progress", "In Progress", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Resolved", "Resolved", jiraAllowedValues, tfsAllowedValues);

            // Use "Active" as default value if "New" is not available in TFS
            SetMappingJiraDefaultIfValueExists(profile, mapping, tfsAllowedValues.Contains((ValueWithLabel)"New") ? "New" : "Active", tfsAllowedValues);
            // TfsDefaultValue becomes Open only when the Jira status list contains Open.
            SetMappingTfsDefaultIfValueExists(profile, mapping, "Open", jiraAllowedValues);
        }

        /// <summary>
        /// Maps "summary", "description" and "environment" when the fields exist
        /// </summary>
        /// <param name="profile">Sync profile</param>
        private void AddFieldsDefaultMappings(SyncProfile profile, CancellationToken cancellationToken)
        {
            // Jira field metadata, keyed by field id, and the full TFS field list of the profile's
            // project are read once and reused for all three checks below.
            var jiraDefaultFields = JiraService.GetCachedFieldsMetadata(profile, null);
            var synchronizationProfile = new SynchronizationProfile(profile);
            var tfsDefaultFields = _tfsFieldsSourceFactory.CreateFieldsSource(synchronizationProfile.TfsCredentials).GetAllFields(synchronizationProfile.TfsProject, cancellationToken).ToList();

            // Each default field mapping is attempted in its own try, so one failure, such as a
            // field already mapped or missing metadata, does not stop the other two. Failures get
            // no further handling here.
            try
            {
                AddMappingIfFieldsExist(profile, "summary", "System.Title", jiraDefaultFields, tfsDefaultFields, cancellationToken);
            }
            catch
            {
                //ignored
            }

            try
            {
                AddMappingIfFieldsExist(profile, JiraDescriptionField, "System.Description", jiraDefaultFields,
                    tfsDefaultFields, cancellationToken);
            }
            catch
            {
                //ignored
            }

            try
            {
                AddMappingIfFieldsExist(profile, "environment", "Microsoft.VSTS.TCM.SystemInfo", jiraDefaultFields,
                    tfsDefaultFields, cancellationToken);
            }
            catch
            {
                //ignored
            }
        }

        /// <summary>
        /// Gets profile by GUID
        /// </summary>
        /// <param name="guid">profile GUID</param>
        /// <returns><see cref="SyncProfile"/></returns>
        public SyncProfile Get(Guid guid)
        {
            // Returns null when no profile has that GUID, despite the non-nullable return type.
            // The context is disposed before the caller receives the entity.
            using var context = this.GetContext();
            return GetInternal(context, guid);
        }


        /// <summary>
        /// Shared lookup behind every profile read in this class. It is static so that static
        /// helpers such as SaveSynchronization can call it with their own context.
        /// </summary>
        public static SyncProfile GetInternal(SynchronizerDbContext context, Guid guid)
        {
            return context.Profiles
                .Where(p => p.Guid == guid)
                .FirstOrDefault();
        }

        /// <summary>
        /// The profile is inserted as given and saved at once, and the log line names it.
        /// </summary>
        public void Add(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                context.Profiles.Add(profile);
                context.SaveChanges();
                Log.Info($"Created profile \"{profile.Name}\"");
            }
        }
        public ICollection<SyncProfile> GetAll(CancellationToken cancellationToken)
        {
            using (var context = GetContext())
            {
                // Enabled profiles are queried with their query filter and field mappings
                // included, so the subtask check below sees the stored mappings.
                var enabledAndRunningProfiles = context.Profiles
                    .Where(p => p.StateInt == (int)SyncProfileState.Enabled)
                    .Include(p => p.SynchronizationQueryFilter)
                    .Include(profile => profile.FieldMappings);

                // Enumerating the query runs it. Each profile gets the default subtask mapping if
                // it lacks one, and a failure for one profile is only logged, so the remaining
                // profiles still load.
                foreach (var profile in enabledAndRunningProfiles)
                {
                    try
                    {
                        AddDefaultSubtasksMappingIfAbsent(context, profile, cancellationToken);
                    }
                    catch (Exception e)
                    {
                        Log.Warn("Failed to add the default subtask mapping", e);
                    }
                }

                // Every profile whose state is not Enabled, queried separately so that these
                // profiles can follow the enabled ones in the result.
                var enabledOrFailedProfiles = context.Profiles
                    .Where(p => p.StateInt != (int)SyncProfileState.Enabled);

                // ToList runs the enabled query again on the same context, after any subtask
                // mappings were saved. The result lists all enabled profiles first, then all the
                // others.
                var result = enabledAndRunningProfiles.ToList();
                result.AddRange(enabledOrFailedProfiles.ToList());


                // When the run-order key holds 1, the combined list is sorted by name. For
                // example, enabled Beta and disabled Alpha come back as Beta, Alpha by default,
                // but as Alpha, Beta when the key is set.
                if (_configService.Get(SYNC_PROFILE_RUN_ORDER_CONFIGURATION_KEY, 0) == 1)
                {
                    return result.OrderBy(profile => profile.Name).ToList();
                }
                else
                {
                    return result;
                }
            }
        }

        public ICollection<Guid> GetAllIds(CancellationToken cancellationToken)
        {
            using (var context = GetContext())
            {
                // Only Disabled and Enabled profiles are returned; every other state is left out.
                // GetAll, by contrast, returns every profile.
                var result = context.Profiles
                    .Where(p => p.StateInt == (int)SyncProfileState.Disabled ||
                                p.StateInt == (int)SyncProfileState.Enabled)
                    .Select(p => p.Guid)
                    .ToList();

                Log.Info("Finished fetching all ids");

                return result;
            }
        }

        /// <summary>
        /// Opens a context for one mapping. When either field name is the literal defaultValue, the
        /// call goes to AddDefaultValueMapping, which skips the metadata lookup for that side.
        /// </summary>
        public FieldMapping AddMapping(SyncProfile profile, string jiraField, string tfsField,
            CancellationToken cancellationToken)
        {
            using (var context = GetContext())
            {
                if (jiraField.Equals("defaultValue") || tfsField.Equals("defaultValue"))
                {
                    return AddDefaultValueMapping(context, profile, jiraField, tfsField, cancellationToken);
                }
                else
                {
                    return AddMapping(context, profile, jiraField, tfsField, cancellationToken);
                }
            }
        }

        public FieldMapping SetFieldMappingAsDefault(SyncProfile profile, int mappingId)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                var fieldMapping = GetFieldMappingOrThrowAE(mappingId, dbProfile);

                // IsDefault is cleared on every mapping that shares the chosen one's Jira field or
                // TFS field, then set on the chosen one. For example, choosing (A, X) clears (A,
                // Y) but leaves (B, Y) alone, since only mappings sharing A or X are touched.
                foreach (var mapping in dbProfile.FieldMappings.Where(fm => fm.JiraField.Equals(fieldMapping.JiraField) || fm.TfsField.Equals(fieldMapping.TfsField)))
                {
                    mapping.IsDefault = false;
                }

                fieldMapping.IsDefault = true;
                context.SaveChanges();

                return fieldMapping;
            }
        }

        /// <summary>
        /// Shared-context entry point. It repeats the defaultValue routing because callers such as
        /// AddDefaultSubtasksMappingIfAbsent reach it directly, without the public overload.
        /// </summary>
        public FieldMapping AddMapping(SynchronizerDbContext context, SyncProfile profile, string jiraField,
            string tfsField, CancellationToken cancellationToken)
        {
            if (jiraField.Equals("defaultValue") || tfsField.Equals("defaultValue"))
            {
                return AddDefaultValueMapping(context, profile, jiraField, tfsField, cancellationToken);
            }
            // Any failure from the lookup, the one-to-one check or the metadata calls is logged
            // with its message and rethrown unchanged.
            try
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                AssertIsPossibleToAddMapping(jiraField, tfsField, dbProfile.FieldMappings);
                return CreateFieldMapping(context, dbProfile, jiraField, tfsField, cancellationToken);
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }



        /// <summary>
        /// It achieves the one-to-one semantics between Jira and Tfs fields.
        /// </summary>
        /// <param name="jiraField">The jira field's key</param>
        /// <param name="tfsField">The tfs field's key</param>
        /// <param name="fieldsMappings">Current list of field mappings in profile</param>
        private void AssertIsPossibleToAddMapping(string jiraField, string tfsField, List<FieldMapping> fieldsMappings)
        {
            var isThisTfsFieldAlreadyMapped = fieldsMappings.Any(mapping => mapping.TfsField.Equals(tfsField));
            var isThisJiraFieldAlreadyMapped = fieldsMappings.Any(mapping => mapping.JiraField.Equals(jiraField));

            // If both fields are already mapped, the new pair would join two existing mappings,
            // and it is refused outright.
            if (isThisJiraFieldAlreadyMapped & isThisTfsFieldAlreadyMapped)
            {
                throw new ArgumentException($"Both Jira {jiraField} field and TFS {tfsField} field are already mapped.");
            }

            // A TFS field may gain a second Jira partner only if each of its existing Jira
            // partners is mapped to nothing else. For example, with summary <-> System.Title
            // stored, adding description <-> System.Title passes, but it throws if summary is also
            // mapped to another TFS field.
            if (isThisTfsFieldAlreadyMapped)
            {
                foreach (var mapping in fieldsMappings.Where(mapping => mapping.TfsField.Equals(tfsField)))
                {
                    if (IsJiraFieldMappedToOtherTfsFields(mapping.Id, mapping.JiraField, fieldsMappings))
                    {
                        throw new ArgumentException($"Mapping for fields {jiraField} <-> {tfsField} cannot be added.");
                    }
                }
            }

            // Mirror rule for an already mapped Jira field: each TFS field currently paired with
            // it must have no other Jira partner, so no group of mappings becomes many-to-many.
            if (isThisJiraFieldAlreadyMapped)
            {
                foreach (var mapping in fieldsMappings.Where(mapping => mapping.JiraField.Equals(jiraField)))
                {
                    if (IsTfsFieldMappedToOtherJiraFields(mapping.Id, mapping.TfsField, fieldsMappings))
                    {
                        throw new ArgumentException($"Mapping for fields {jiraField} <-> {tfsField} cannot be added.");
                    }
                }
            }
        }

        /// <summary>
        /// True when a mapping other than the one with fieldMappingId uses the same TFS field.
        /// Excluding the id keeps the mapping under test from matching itself.
        /// </summary>
        private bool IsTfsFieldMappedToOtherJiraFields(int fieldMappingId, string tfsField, List<FieldMapping> fieldsMappings)
        {
            return fieldsMappings.Any(mapping => !mapping.Id.Equals(fieldMappingId) && mapping.TfsField.Equals(tfsField));
        }

        private bool IsJiraFieldMappedToOtherTfsFields(int fieldMappingId, string jiraField, List<FieldMapping> fieldsMappings)
        {
            return fieldsMappings.Any(mapping => !mapping.Id.Equals(fieldMappingId) && mapping.JiraField.Equals(jiraField));
        }

        /// <summary>
        /// Searches only the profile's own mappings, so an id that belongs to another profile is
        /// reported as not found.
        /// </summary>
        private FieldMapping GetFieldMappingOrThrowAE(int mappingId, SyncProfile dbProfile)
        {
            var mapping = dbProfile.FieldMappings.FirstOrDefault(fm => fm.Id == mappingId);
            if (mapping == null)
            {
                throw new ArgumentException($"FieldMapping with id={mappingId} was not found");
            }
            return mapping;
        }

        /// <summary>
        /// Mode and direction start from FieldMapping's own defaults and are adjusted from the
        /// metadata. The profile argument feeds the metadata calls, while dbProfile is the tracked
        /// copy that receives the new row.
        /// </summary>
        private FieldMapping CreateFieldMapping(SynchronizerDbContext context, SyncProfile profile, string jiraField, string tfsField, CancellationToken cancellationToken)
        {
            var mapping = new FieldMapping {JiraField = jiraField, TfsField = tfsField};
            var dbProfile = GetProfileOrThrowAE(context, profile);

            Log.Debug("calling JiraService.GetFieldMetadata()...");
            var jiraMeta = JiraService.GetFieldMetadata(profile, mapping);
            // A null metadata result from either system aborts before anything is added to the
            // profile.
            if (jiraMeta == null)
            {
                throw new Exception("Error getting available fields data from Jira");
            }

            Log.Debug("calling tfsFieldMetaSource.GetFieldMetadata()...");
            var tfsMeta = _tfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile), _configService).GetFieldMetadata(mapping, cancellationToken);
            if (tfsMeta == null)
            {
                throw new Exception("Error getting available fields data from TFS");
            }

            mapping.JiraType = jiraMeta.Type;
            mapping.JiraCustomFieldName = jiraMeta.CustomFieldName;
            mapping.TfsType = tfsMeta.Type;

            // Value-map mode needs allowed-value lists on both sides and is skipped for user
            // fields. User fields get user-map mode just below instead.
            if (jiraMeta.AllowedValues != null && tfsMeta.AllowedValues != null && !mapping.IsUserMapping(jiraMeta, tfsMeta))
            {
                mapping.MappingMode = FieldMapping.MAPPING_MODE_VALUEMAP;
            }
            if (mapping.IsUserMapping(jiraMeta, tfsMeta))
            {
                mapping.MappingMode = FieldMapping.MAPPING_MODE_USERMAP;
            }
            // The direction checks run in sequence and later ones win. A field that cannot map to
            // TFS is set to flow to Jira; if it also cannot map to Jira, that is overwritten to
            // flow to TFS. The create-only flag is then ORed into whichever direction is left.
            if (!mapping.IsMappableToTfs())
            {
                mapping.MappingDirection = FieldMapping.MAPPING_DIRECTION_TO_JIRA;
            }
            if (!mapping.IsMappableToJira(jiraMeta))
            {
                mapping.MappingDirection = FieldMapping.MAPPING_DIRECTION_TO_TFS;
            }
            if (mapping.IsMappableOnlyOnCreate(jiraMeta))
            {
                mapping.MappingDirection = mapping.MappingDirection | FieldMapping.MAPPING_DIRECTION_FOR_CREATE_ONLY;
            }
            // The mapping is saved before the analytics event is sent, so a failure in reporting
            // leaves the mapping stored.
            dbProfile.FieldMappings.Add(mapping);
            context.SaveChanges();
            ProfileConfigurationAnalyticsService.FieldsMapped($"{mapping.JiraField} - {mapping.TfsField}");

            return mapping;
        }


        /// <summary>
        /// The duplicate checks ignore the defaultValue side, so several mappings may use
        /// defaultValue there, while each real field is still allowed only once in the profile.
        /// </summary>
        private FieldMapping AddDefaultValueMapping(SynchronizerDbContext context, SyncProfile profile, string jiraField, string tfsField, CancellationToken cancellationToken)
        {
            try
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                foreach (var fieldMapping in dbProfile.FieldMappings)
                {
                    if (fieldMapping.JiraField.Equals(jiraField) && !jiraField.Equals("defaultValue"))
                    {
                        throw new ArgumentException($"Mapping for {jiraField} already exists");
                    }
                    if (fieldMapping.TfsField.Equals(tfsField) && !tfsField.Equals("defaultValue"))
                    {
                        throw new ArgumentException($"Mapping for {tfsField} already exists");
                    }
                }

                var mapping = new FieldMapping { JiraField = jiraField, TfsField = tfsField };

                Log.Debug("calling JiraService.GetFieldMetadata()...");
                var jiraMeta = JiraService.GetFieldMetadata(profile, mapping);
                // Jira metadata is requested even for the defaultValue side, but a null result is
                // accepted only there; JiraType then falls back to the TFS String type name.
                if (jiraMeta == null && !jiraField.Equals("defaultValue"))
                {
                    throw new Exception("Error getting available fields data from Jira");
                }

                mapping.JiraType = jiraMeta == null ? TfsStringFieldType : jiraMeta.Type;

                Log.Debug("calling TfsService.GetFieldMetadata()...");
                TfsFieldMeta? tfsMeta = null;
                // TFS metadata is not requested for the defaultValue side, and its type likewise
                // falls back to String.
                if (!tfsField.Equals("defaultValue"))
                {
                    tfsMeta = _tfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile), _configService).GetFieldMetadata(mapping, cancellationToken);
                    if (tfsMeta == null)
                    {
                        throw new Exception("Error getting available fields data from TFS");
                    }
                }
                mapping.TfsType = tfsMeta == null ? TfsStringFieldType : tfsMeta.Type;

                // The mode is always value-map. Direction points away from the defaultValue side:
                // defaultValue on the TFS side sends values to Jira, and every other case,
                // including defaultValue on the Jira side, sends them to TFS.
                mapping.MappingMode = FieldMapping.MAPPING_MODE_VALUEMAP;

                if (tfsField.Equals("defaultValue"))
                {
                    mapping.MappingDirection = FieldMapping.MAPPING_DIRECTION_TO_JIRA;
                }
                else
                {
                    mapping.MappingDirection = FieldMapping.MAPPING_DIRECTION_TO_TFS;
                }

                dbProfile.FieldMappings.Add(mapping);
                context.SaveChanges();

                return mapping;
            }
            catch (System.Exception ex)
            {
                // The full exception goes to the debug log and a short summary to the error log,
                // then the exception is rethrown.
                Log.Debug(ex.Message, ex);
                Log.Error($"Mapping for fields [{jiraField} <-> {tfsField}] cannot be added.");
                throw;
            }
        }

        /// <summary>
        /// Delegates to the injected filter query test service and returns its task unchanged.
        /// </summary>
        public Task<TestQueryResult> TestFilterQuery(
    SyncProfile syncProfile,
    string query,
    FilterQueryType type,
    ITfsConnector connector,
    IJiraService jiraService)
        {
            return this._filterQueryTestService.TestFilterQuery(syncProfile, query, type, connector);
        }

        public SynchronizationQueryFilter SetSynchronizationQueryFilter(
            Guid profileGuid,
            SynchronizationQueryFilter filterData
        )
        {
            using (var context = GetContext())
            {
                var syncProfile = GetProfileOrThrowAE(context, profileGuid);
                // The filter's Id is set to the profile GUID, so each profile has a single query
                // filter keyed by its own GUID. If one already exists it is updated from
                // filterData; otherwise filterData itself is attached.
                filterData.Id = profileGuid;
                var synchronizationFilter =
                    syncProfile.SynchronizationQueryFilter != null
                        ? syncProfile.SynchronizationQueryFilter.UpdateWithOtherFilter(filterData)
                        : filterData;
                syncProfile.SynchronizationQueryFilter = synchronizationFilter;
                context.SaveChanges();

                // Returns the tracked filter, which is the profile's existing instance when it had
                // one, not necessarily filterData.
                return synchronizationFilter;
            }
        }

        public void ClearSynchronizationQueryFilter(Guid profileGuid)
        {
            using (var context = GetContext())
            {
                // The profile lookup runs first, so an unknown GUID throws even when there is no
                // filter. For a known profile with no filter, the call does nothing.
                var syncProfile = GetProfileOrThrowAE(context, profileGuid);

                // The filter is found by the same profile-GUID Id that
                // SetSynchronizationQueryFilter assigns.
                var storedFilter = context.SynchronizationQueryFilters
                    .FirstOrDefault(filter => filter.Id == profileGuid);

                if (storedFilter == null)
                    return;

                // The navigation property is cleared and the row is removed before the single
                // save.
                syncProfile.SynchronizationQueryFilter = null;
                context.SynchronizationQueryFilters.Remove(storedFilter);
                context.SaveChanges();
            }
        }

        public void RemoveAllSynchronizationFilters(Guid profileGuid)
        {
            using (var context = GetContext())
            {
                var syncProfile = GetProfileOrThrowAE(context, profileGuid);

                // ToArray copies the collection, so removing entities from the context during the
                // loop does not change the sequence being iterated.
                foreach (var filter in syncProfile.SynchronizationFilters.ToArray())
                {
                    if (filter == null)
                        throw new ArgumentException("No such filter exists");

                    context.SynchronizationFilters.Remove(filter);
                }

                context.SaveChanges();
            }
        }

        public SynchronizationFilter AddSynchronizationFilter(
            Guid profileGuid,
            SynchronizationFilter filter
        )
        {
            using (var context = GetContext())
            {
                var syncProfile = GetProfileOrThrowAE(context, profileGuid);
                // Adding the filter to the profile's collection links it to the profile; it is
                // inserted on SaveChanges.
                syncProfile.SynchronizationFilters.Add(filter);
                context.SaveChanges();

                return filter;
            }
        }

        public void RemoveSynchronizationFilter(Guid profileGuid, int filterId)
        {
            using (var context = GetContext())
            {
                var syncProfile = GetProfileOrThrowAE(context, profileGuid);

                // Only this profile's filters are searched, so a filter id from another profile
                // throws.
                var storedFilter = syncProfile.SynchronizationFilters
                                    .FirstOrDefault(filter => filter.Id == filterId);

                if (storedFilter == null)
                    throw new ArgumentException("No such filter exists");

                // The filter is removed from both the context set and the profile's collection
                // before saving.
                context.SynchronizationFilters.Remove(storedFilter);
                syncProfile.SynchronizationFilters.Remove(storedFilter);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Jira fields are matched by dictionary key and TFS fields by the Key of each pair, and
        /// both must exist before AddMapping runs. Otherwise null is returned despite the
        /// non-nullable type; AddFieldsDefaultMappings ignores the result.
        /// </summary>
        public FieldMapping AddMappingIfFieldsExist(SyncProfile profile, string jiraField, string tfsField, Dictionary<string, JiraFieldMeta> jiraFields,
            List<KeyValuePair<string, string>> tfsFields, CancellationToken cancellationToken)
        {
            if (jiraFields.ContainsKey(jiraField) && tfsFields.Exists(pair => pair.Key.Equals(tfsField)))
            {
                return AddMapping(profile, jiraField, tfsField, cancellationToken);
            }
            return null!;
        }

        public SyncProfile RemoveMapping(SyncProfile profile, int mappingId)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                // Only the first mapping with the id is handled, because the loop returns. Its
                // value mappings are deleted first, then the field mapping is removed from both
                // the set and the profile.
                foreach (var mapping in dbProfile.FieldMappings
                                                  .Where(mapping => mapping.Id == mappingId))
                {
                    DeleteValueMappings(context, mapping);
                    context.FieldMappings.Remove(mapping);
                    dbProfile.FieldMappings.Remove(mapping);
                    context.SaveChanges();
                    // The analytics event is sent only after the removal is saved.
                    ProfileConfigurationAnalyticsService.FieldsUnmapped($"{mapping.JiraField} - {mapping.TfsField}");
                    return dbProfile;
                }
            }

            // Reached only when the profile has no mapping with that id; an unknown profile throws
            // earlier, from GetProfileOrThrowAE.
            throw new ArgumentException("No such mapping exists");
        }

        public void RemoveAllMappings(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                // ToArray snapshots the mappings, so removing them from the profile inside the
                // loop is allowed. Everything is committed by the one save below, and no analytics
                // events are sent.
                foreach (var mapping in dbProfile.FieldMappings.ToArray())
                {
                    DeleteValueMappings(context, mapping);
                    context.FieldMappings.Remove(mapping);
                    dbProfile.FieldMappings.Remove(mapping);
                }
                context.SaveChanges();
            }
        }

        public ValueMapping AddValueMappingToMapping(
            SynchronizerDbContext context,
            SyncProfile profile,
            FieldMapping fieldMapping,
            string jiraValue,
            string tfsValue,
            bool allowDuplicates = false)
        {
            var dbProfile = GetProfileOrThrowAE(context, profile);
            var mapping = GetMappingOrThrowAE(dbProfile, fieldMapping);

            // Unless allowDuplicates is set, a new pair is refused when its Jira value or its TFS
            // value already appears in this field mapping. For example, with Open <-> New stored,
            // Open <-> Active throws, but with allowDuplicates it is added.
            if (!allowDuplicates && (mapping.ValueMappings.Where(vm => vm.JiraValue.Equals(jiraValue) || vm.TfsValue.Equals(tfsValue)).FirstOrDefault() != null))
            {
                throw new ArgumentException("Value exists for this mapping");
            }

            var vmapping = new ValueMapping { JiraValue = jiraValue, TfsValue = tfsValue };
            mapping.ValueMappings.Add(vmapping);
            // The group is every value mapping that shares the new Jira or TFS value, the new one
            // included. Its default flag is normalised before saving.
            var mergedValueMappings = mapping.ValueMappings.Where(vmapping => vmapping.JiraValue.Equals(jiraValue) || vmapping.TfsValue.Equals(tfsValue));

            setDefaultValueInMergedValueMappings(mergedValueMappings);
            context.SaveChanges();

            return vmapping;
        }

        /// <summary>
        /// Opens and disposes its own context around the shared-context overload.
        /// </summary>
        public ValueMapping AddValueMappingToMapping(SyncProfile profile, FieldMapping fieldMapping, string jiraValue, string tfsValue, bool allowDuplicates = false)
        {
            using (var context = GetContext())
            {
                return AddValueMappingToMapping(context, profile, fieldMapping, jiraValue, tfsValue, allowDuplicates);
            }
        }

        /// <summary>
        /// Each string is converted to ValueWithLabel for the membership checks. Returns null and
        /// adds nothing when either side lacks its value.
        /// </summary>
        private ValueMapping? AddValueMappingToMappingIfValuesExist(SyncProfile profile, FieldMapping fieldMapping, string jiraValue, string tfsValue, IList<ValueWithLabel> jiraAllowedValues, IList<ValueWithLabel> tfsAllowedValues)
        {
            if (jiraAllowedValues.Contains((ValueWithLabel)jiraValue) && tfsAllowedValues.Contains((ValueWithLabel)tfsValue))
            {
                return AddValueMappingToMapping(profile, fieldMapping, jiraValue, tfsValue);
            }

            return null;
        }

        /// <summary>
        /// With two or more pairs in the group and none marked default, the first in collection
        /// order becomes default, and an existing default is kept. A lone pair has its default flag
        /// cleared, and an empty group is left alone.
        /// </summary>
        private void setDefaultValueInMergedValueMappings(System.Collections.Generic.IEnumerable<ValueMapping> mergedValueMappings)
        {
            if ((mergedValueMappings.Count() > 1))
            {
                if (mergedValueMappings.All(vmapping => !vmapping.IsDefault))
                {
                    mergedValueMappings.First().IsDefault = true;
                }
            }
            else
            {
                if (mergedValueMappings.Count() == 1)
                {
                    // All is used only for its side effect. The assignment yields false, so All
                    // stops after the first item, which is enough because this branch has exactly
                    // one.
                    mergedValueMappings.All(vmapping => vmapping.IsDefault = false);
                }
            }
        }

        public FieldMapping RemoveValueMappingFromMapping(SyncProfile profile, FieldMapping fieldMapping, int[] ids)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                var mapping = GetMappingOrThrowAE(dbProfile, fieldMapping);

                var removedJiraValues = new List<string>();
                var removedTfsValues = new List<string>();
                // ToList copies the collection before removal. The Jira and TFS values of each
                // removed pair are kept so that remaining pairs sharing them can have their
                // default flag recomputed; ids that match nothing are ignored.
                foreach (var vmapping in mapping.ValueMappings.ToList().Where(vmapping => ids.Contains(vmapping.Id)))
                {
                    removedJiraValues.Add(vmapping.JiraValue);
                    removedTfsValues.Add(vmapping.TfsValue);
                    context.ValueMappings.Remove(vmapping);
                    mapping.ValueMappings.Remove(vmapping);
                }
                // For example, removing the default Open <-> New while Open <-> Active and Open
                // <-> Ready remain makes whichever of those comes first the default. If only Open
                // <-> Active remains, its flag is cleared.
                var mergedValueMappings = mapping.ValueMappings.Where(vmapping => removedJiraValues.Contains(vmapping.JiraValue) || removedTfsValues.Contains(vmapping.TfsValue));
                setDefaultValueInMergedValueMappings(mergedValueMappings);
                context.SaveChanges();

                return mapping;
            }
        }

        public FieldMapping SetDefaultValueMapping(SyncProfile profile, FieldMapping fieldMapping, int valueMappingId)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                var mapping = GetMappingOrThrowAE(dbProfile, fieldMapping);

                // First throws InvalidOperationException when the id is not among this mapping's
                // value mappings, rather than the ArgumentException the other lookups use.
                var newDefaultValueMapping = mapping.ValueMappings.First(vmapping => vmapping.Id == valueMappingId);
                // Default is cleared on every pair sharing the chosen Jira or TFS value, then set
                // on the chosen pair, so within that group only it is default.
                foreach (var valueMapping in mapping.ValueMappings.Where(vmapping =>
                    vmapping.JiraValue.Equals(newDefaultValueMapping.JiraValue) || vmapping.TfsValue.Equals(newDefaultValueMapping.TfsValue)))
                {
                    valueMapping.IsDefault = false;
                }
                newDefaultValueMapping.IsDefault = true;

                context.SaveChanges();

                return mapping;
            }
        }

        /// <summary>
        /// Stores the mode as given, with no check against the field metadata.
        /// </summary>
        public void SetMappingMode(SyncProfile profile, FieldMapping fieldMapping, int mode)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                var mapping = GetMappingOrThrowAE(dbProfile, fieldMapping);
                mapping.MappingMode = mode;
                context.SaveChanges();
            }
        }

        public void SetMappingJiraDefault(SyncProfile profile, FieldMapping fieldMapping, string value)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                var mapping = GetMappingOrThrowAE(dbProfile, fieldMapping);
                // An empty or null value clears the default by storing null.
                mapping.JiraDefaultValue = string.IsNullOrEmpty(value) ? null : value;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Sets the Jira default only when value is in allowedValues. The caller decides which
        /// system's list to pass.
        /// </summary>
        private void SetMappingJiraDefaultIfValueExists(SyncProfile profile, FieldMapping fieldMapping, string value, ICollection<ValueWithLabel> allowedValues)
        {
            if (allowedValues.Contains((ValueWithLabel)value))
            {
                SetMappingJiraDefault(profile, fieldMapping, value);
            }
        }

        public void SetMappingTfsDefault(SyncProfile profile, FieldMapping fieldMapping, string value)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                var mapping = GetMappingOrThrowAE(dbProfile, fieldMapping);
                mapping.TfsDefaultValue = string.IsNullOrEmpty(value) ? null : value;
                context.SaveChanges();
            }
        }

        private void SetMappingTfsDefaultIfValueExists(SyncProfile profile, FieldMapping fieldMapping, string value, ICollection<ValueWithLabel> allowedValues)
        {
            if (allowedValues.Contains((ValueWithLabel)value))
            {
                SetMappingTfsDefault(profile, fieldMapping, value);
            }
        }

        /// <summary>
        /// Replaces the whole direction value, including any create-only flag that
        /// CreateFieldMapping combined into it.
        /// </summary>
        public void SetMappingDirection(SyncProfile profile, FieldMapping fieldMapping, int direction)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                var mapping = GetMappingOrThrowAE(dbProfile, fieldMapping);
                mapping.MappingDirection = direction;
                context.SaveChanges();
            }
        }

        public void SetTfsListSeparator(SyncProfile profile, FieldMapping fieldMapping, bool useCustomSeparator)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                var mapping = GetMappingOrThrowAE(dbProfile, fieldMapping);

                // true selects a semicolon separator.
                if (useCustomSeparator)
                {
                    mapping.TfsListSeparator = ";";
                }
                else
                {
                    // ", " is default separator 
                    mapping.TfsListSeparator = ", ";
                }

                context.SaveChanges();
            }
        }

        public void UpdateMappingFields(SyncProfile profile, FieldMapping fieldMapping, string jiraFieldName,
            string tfsFieldName, CancellationToken cancellationToken)
        {
            // Both names are checked against current metadata before the context is opened, so an
            // unknown name throws without touching the database.
            var jiraFields = JiraService.GetCachedFieldsMetadata(profile, null);
            jiraFields.TryGetValue(jiraFieldName, out var jiraSpecifiedField);
            var synchronizationProfile = new SynchronizationProfile(profile);
            var tfsFieldsSource = _tfsFieldsSourceFactory.CreateFieldsSource(synchronizationProfile.TfsCredentials);
            var tfsFields = tfsFieldsSource.GetAllFields(profile.TfsProject, cancellationToken);

            var tfsSpecifiedField = tfsFields.Exists(field => field.Key == tfsFieldName);

            if (jiraSpecifiedField == null)
                throw new Exception("Could not find Jira field: " + jiraFieldName);

            if (!tfsSpecifiedField)
                throw new Exception("Could not find TFS field: " + tfsFieldName);

            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                var mapping = GetMappingOrThrowAE(dbProfile, fieldMapping);

                // Only the field keys change. Type, mode, direction and value mappings keep their
                // stored values.
                mapping.JiraField = jiraFieldName;
                mapping.TfsField = tfsFieldName;

                context.SaveChanges();
            }
        }

        public void Save(SyncProfile prof)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetInternal(context, prof.Guid);
                if (dbProfile == null)
                {
                    throw new ArgumentException("No such profile");
                }

                // CopyFrom overwrites the tracked copy's data with prof's; an unknown GUID has
                // already thrown above.
                dbProfile.CopyFrom(prof);

                // Runs on the tracked copy, so the id of any newly created user mappings
                // configuration is saved by the SaveChanges that follows.
                CreateUserMappingsConfigurationIfNeeded(dbProfile);
                context.SaveChanges();
            }
        }

        public SyncProfile CreateNewSyncProfileBasedOnExisting(SyncProfile syncProfile, string newSyncProfileName, bool enableNewSyncProfile)
        {
            using (SynchronizerDbContext context = GetContext())
            {
                var storedSyncProfile = GetProfileOrThrowAE(context, syncProfile);

                // The copy gets a fresh GUID, both scan dates set to now, the requested name and
                // state, and then InitInitialSyncFields runs on it.
                var newSyncProfile = new SyncProfile(System.Guid.NewGuid(), storedSyncProfile)
                {
                    LastSuccessfulScan = System.DateTime.Now,
                    LastAttemptedScan = System.DateTime.Now,
                    Name = newSyncProfileName,
                    State = enableNewSyncProfile ? SyncProfileState.Enabled : SyncProfileState.Disabled,
                };
                newSyncProfile.InitInitialSyncFields();

                // Field mappings and their value mappings are copied with id 0, so they are added
                // as new rows rather than shared with the source profile.
                foreach (var fieldMapping in storedSyncProfile.FieldMappings)
                {
                    var newFieldMapping = new FieldMapping(0, fieldMapping);
                    foreach (var valueMapping in fieldMapping.ValueMappings)
                    {
                        newFieldMapping.ValueMappings.Add(new ValueMapping(0, valueMapping));
                    }
                    newSyncProfile.FieldMappings.Add(newFieldMapping);
                }

                // Each filter is a new object filled by Merge from the source filter.
                foreach (var synchronizationFilter in storedSyncProfile.SynchronizationFilters)
                {
                    var filter = new SynchronizationFilter();
                    filter.Merge(synchronizationFilter);
                    newSyncProfile.SynchronizationFilters.Add(filter);
                }

                this._itemsLinkingConfigurationService.CopyItemsLinkingConfiguration(storedSyncProfile, newSyncProfile);

                // The configuration must be cloned first, because CloneUserMappingsIfNeed reads
                // the id that CloneUserMappingConfiguration stores on the new profile.
                if (storedSyncProfile.UserMappingsConfigurationId.HasValue)
                {
                    CloneUserMappingConfiguration(storedSyncProfile, newSyncProfile);
                    CloneUserMappingsIfNeed(storedSyncProfile.UserMappingsConfigurationId.Value, newSyncProfile.UserMappingsConfigurationId.Value);
                }

                if (storedSyncProfile.SynchronizationQueryFilter != null)
                {
                    // The query filter is likewise a new object, updated from the source profile's
                    // filter.
                    newSyncProfile.SynchronizationQueryFilter = new SynchronizationQueryFilter().UpdateWithOtherFilter(storedSyncProfile.SynchronizationQueryFilter);
                }

                // The profile and its copied children are saved here, after the user mappings
                // configuration and its mappings were already saved through their repositories.
                context.Profiles.Add(newSyncProfile);
                context.SaveChanges();
                return newSyncProfile;
            }
        }

        /// <summary>
        /// Builds a new configuration from the source one, names it after the new profile, saves it
        /// and stores its id on the new profile object.
        /// </summary>
        private void CloneUserMappingConfiguration(SyncProfile baseSyncProfile, SyncProfile newSyncProfile)
        {
            var repo = new UserMappingsConfigurationRepository();
            var baseUserMappingConfiguration = repo.GetById(Convert.ToInt32(baseSyncProfile.UserMappingsConfigurationId));
            var newUserMappingConfiguration = new UserMappingsConfiguration();
            newUserMappingConfiguration.UpdateWithOtherConfiguration(baseUserMappingConfiguration);
            newUserMappingConfiguration.Name = newSyncProfile.Name;
            var createdConfiguration = repo.Save(newUserMappingConfiguration);
            newSyncProfile.UserMappingsConfigurationId = createdConfiguration.Id;
        }

        /// <summary>
        /// Copies every user mapping of the base configuration into the new one, saving each
        /// individually; nothing happens when the base has none.
        /// </summary>
        private void CloneUserMappingsIfNeed(int baseConfigurationId, int newConfigurationId)
        {
            var repo = new UserMappingRepository();
            if (repo.HasAnyMapping(baseConfigurationId))
            {
                var configurationRepository = new UserMappingsConfigurationRepository();
                var newConfiguration = configurationRepository.GetById(newConfigurationId);

                foreach (var mapping in repo.GetAll(baseConfigurationId))
                {
                    var newMapping = new UserMapping { UserMappingsConfiguration = newConfiguration };
                    repo.Save(newConfigurationId, newMapping.UpdateFromOtherMapping(mapping));
                }
            }
        }

        /// <summary>
        /// Loads the tracked profile, lets the delegate change it, then saves. The delegate sees
        /// the database copy, so the profile argument itself is not changed.
        /// </summary>
        private void ModifyProfile(SyncProfile profile, ModifySyncProfileDelegate modifySyncProfileDelegate)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                modifySyncProfileDelegate(dbProfile);
                context.SaveChanges();
            }
        }

        public void Delete(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);
                context.Profiles.Remove(dbProfile);
                context.SaveChanges();
                Log.Info($"Deleted profile \"{dbProfile.Name}\"");
                // The sprint cache and the Jira cache are cleared only after the delete is saved.
                _jiraSprintService.ClearCacheIfUsedOnlyBy(profile);
                this.JiraService.ClearCacheIfUsedOnlyBy(profile);
            }
        }

        public void SetEnabled(SyncProfile profile, bool enabled)
        {
            this.ModifyProfile(profile, prof =>
            {
                prof.State = enabled ? SyncProfileState.Enabled : SyncProfileState.Disabled;
                // Enabling also clears DisabledReason; disabling keeps whatever reason is stored.
                if (enabled)
                {
                    prof.DisabledReason = null;
                }
                Log.Info((enabled ? "Enabled" : "Disabled") + $" profile \"{prof.Name}\"");
            });

            // Only disabling clears the Jira cache, and only after the state change is saved.
            if (!enabled)
            {
                this.JiraService.ClearCacheIfUsedOnlyBy(profile);
            }
        }

        public void UpdateLastScanDates(SyncProfile profile, DateTime lastAttemptedScanDate, bool wasSuccessful)
        {
            ModifyProfile(profile, prof =>
            {
                // LastAttemptedScan is always updated. LastSuccessfulScan gets the same date only
                // when the scan succeeded.
                prof.LastAttemptedScan = lastAttemptedScanDate;
                if (wasSuccessful)
                {
                    prof.LastSuccessfulScan = lastAttemptedScanDate;
                }
            });
        }

        private void SaveSynchronizationError(SyncProfile profile, JToken? issue, IItem? workItem, SynchronizationException? exception)
        {
            // The error is built from the issue, the work item and the exception, then merged into
            // the tracked profile inside ModifyProfile.
            var error = new SynchronizationError(issue, workItem, exception);

            ModifyProfile(profile, prof =>
            {
                SaveSynchronizationError(prof, error);
            });
        }

        private static void SaveSynchronizationError(SyncProfile profile, SynchronizationError synchronizationError)
        {
            // An error already recorded for the same issue key and work item id is merged with the
            // new one instead of a second record being added.
            var existingError = profile.GetLastSynchronizationErrorFor(synchronizationError.JiraIssueKey, synchronizationError.TfsWorkItemId);
            if (existingError != null)
            {
                existingError.Merge(synchronizationError);
            }
            else
            {
                profile.SynchronizationErrors.Add(synchronizationError);
            }

            Log.Debug($"Saving synchronization error for Jira issue / TFS work item pair {synchronizationError.JiraIssueKey}, {synchronizationError.TfsWorkItemId}");
        }

        public void RemoveSynchronizationError(SyncProfile profile, string issueKey, string workItemId)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);

                // An error matches when either its issue key or its work item id equals the given
                // value, so errors for other pairs that share one side are removed too. ToList
                // takes a snapshot before removal.
                foreach (var error in dbProfile.SynchronizationErrors.Where(e => e.JiraIssueKey == issueKey || e.TfsWorkItemId == workItemId).ToList())
                {
                    context.SynchronizationErrors.Remove(error);
                }

                context.SaveChanges();
            }
        }

        public void RemoveSynchronizationErrors(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);

                foreach (var error in dbProfile.SynchronizationErrors.ToList())
                {
                    context.SynchronizationErrors.Remove(error);
                }

                context.SaveChanges();
            }
        }

        public bool IsMarkedForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId)
        {
            // True if the synchronization service has either the issue or the work item marked for
            // this profile.
            return this.SynchronizationService.IsIssueMarkedForForcedSynchronization(profile.Guid, issueKey)
                || this.SynchronizationService.IsWorkItemMarkedForForcedSynchronization(profile.Guid, workItemId);
        }

        public void MarkForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId)
        {
            using (var context = GetContext())
            {
                // The identity cache for the profile's TFS collection is pruned before anything is
                // marked.
                TfsIdentityCaster.Cache.prune(profile.TfsCollection);
                var dbProfile = GetProfileOrThrowAE(context, profile);

                // Null keys are skipped, so a caller can mark just one side.
                if (issueKey != null)
                {
                    this.SynchronizationService.MarkIssueForForcedSynchronization(dbProfile.Guid, issueKey);
                }
                if (workItemId != null)
                {
                    this.SynchronizationService.MarkWorkItemForForcedSynchronization(dbProfile.Guid, workItemId);
                }
            }
        }

        public void MarkAllForForcedSynchronization(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);

                // Marks the issue and work item of every stored error, skipping null sides. The
                // errors themselves are kept.
                foreach (var error in dbProfile.SynchronizationErrors.ToList())
                {
                    if (error.JiraIssueKey != null)
                    {
                        this.SynchronizationService.MarkIssueForForcedSynchronization(dbProfile.Guid, error.JiraIssueKey);
                    }
                    if (error.TfsWorkItemId != null)
                    {
                        this.SynchronizationService.MarkWorkItemForForcedSynchronization(dbProfile.Guid, error.TfsWorkItemId);
                    }
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException with the same message as the SyncProfile overload.
        /// </summary>
        private static SyncProfile GetProfileOrThrowAE(SynchronizerDbContext context, Guid profileId)
        {
            return (GetInternal(context, profileId) ?? throw new ArgumentException("No such profile"));
        }

        private static SyncProfile GetProfileOrThrowAE(SynchronizerDbContext context, SyncProfile profile)
        {
            var p = GetInternal(context, profile.Guid);
            if (p == null)
            {
                throw new ArgumentException("No such profile");
            }
            return p;
        }

        private static FieldMapping GetMappingOrThrowAE(SyncProfile prof, FieldMapping fieldMapping)
        {
            // Matches by id among this profile's mappings only.
            var mapping = prof.FieldMappings.Where(m => m.Id == fieldMapping.Id).FirstOrDefault();
            if (mapping == null)
            {
                throw new ArgumentException("No such mapping");
            }
            return mapping;
        }

        /// <summary>
        /// Each value mapping is removed from the context before the collection is cleared, so the
        /// rows are marked for deletion rather than only unlinked from the mapping.
        /// </summary>
        private static void DeleteValueMappings(SynchronizerDbContext context, FieldMapping mapping)
        {
            foreach (var vmapping in mapping.ValueMappings.ToList())
            {
                context.ValueMappings.Remove(vmapping);
            }
            mapping.ValueMappings.Clear();
        }

        public async System.Threading.Tasks.Task SaveSynchronizationOrError(Tfs4jira2.Synchronization.SynchronizationContext context, string? issueKey, int? workItemId, ZaldaLor.Synchronizer.Exceptions.SynchronizationException? exception, SaveSynchronizationFlags flags, CancellationToken cancellationToken)
        {
            Log.Debug($"Saving synchronization or error in profile '{context.SynchronizationProfile.Name}' for issue {issueKey} and work item {workItemId}");
            // With neither key there is nothing to look up, so no record or error is saved.
            if (issueKey == null && workItemId == null)
            {
                return;
            }

            var itemsSource = context.TfsConnector.GetItemsSource();
            IItem? workItem = null;
            JToken? issue = null;

            // Only the work item id is known, so the item is loaded and the caster derives its
            // Jira key. For example, work item 42 whose caster returns PRJ-7 sets issueKey to
            // PRJ-7, and the issue is then loaded further down.
            if (issueKey == null)
            {
                workItem = await itemsSource.GetItem(workItemId.GetValueOrDefault(), cancellationToken).ConfigureAwait(false);
                if (workItem != null)
                {
                    var jiraIssueKeyOpt = _tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(workItem, context.SyncProfile);
                    // IfSome runs the lambda only when a key is present; otherwise issueKey stays
                    // null and no issue is loaded.
                    jiraIssueKeyOpt.IfSome(key =>
                    {
                        issueKey = key;
                    });
                }
            }
            else if (workItemId == null)
            {
                // Only the issue key is known, so the issue is loaded and the field named by
                // JiraTfsCustomFieldId supplies the work item id.
                issue = this.JiraService.GetIssue(issueKey, context.SyncProfile);
                if (issue != null)
                {
                    var workItemIdJsonValue = issue["fields"][context.SynchronizationProfile.JiraTfsCustomFieldId];
                    // The id is read only when the field holds a scalar value; an empty field
                    // leaves the partner unknown.
                    if (workItemIdJsonValue is JValue && !string.IsNullOrEmpty(workItemIdJsonValue.Value<string>()))
                    {
                        // Value<int> converts the scalar, so a field holding "42" yields 42, and
                        // text that is not a number throws during conversion.
                        workItemId = workItemIdJsonValue.Value<int>(); 
                    }
                }
            }

            // Fills in whichever side is still missing. When both keys were given, neither branch
            // above ran and both objects are loaded here; an object already loaded is not fetched
            // again.
            issue ??= string.IsNullOrEmpty(issueKey) ? null : this.JiraService.GetIssue(issueKey, context.SyncProfile);
            workItem ??= (workItemId == null ? null : await itemsSource.GetItem(workItemId.GetValueOrDefault(), cancellationToken).ConfigureAwait(false));

            // The two flags are independent, so one call can record both the synchronization and
            // the error.
            if (flags.HasFlag(SaveSynchronizationFlags.SaveSynchronization))
            {
                SaveSynchronization(context.SyncProfile, issue, workItem);
            }

            if (flags.HasFlag(SaveSynchronizationFlags.SaveError))
            {
                this.SaveSynchronizationError(context.SyncProfile, issue, workItem, exception);
            }
        }

        private static void SaveSynchronization(SyncProfile profile, JToken? issue, IItem? workItem)
        {
            // A synchronization record is written only when both the issue and the work item were
            // found.
            if (issue == null || workItem == null)
            {
                return;
            }

            // The work item id is formatted with the invariant culture so the stored key does not
            // depend on the culture. The issue's fields.updated value and the item's revision are
            // stored alongside the current time.
            var synchronization = new Synchronization(
                issue["key"].Value<string>(),
                workItem.Id.ToString(CultureInfo.InvariantCulture),
                DateTime.Now,
                issue["fields"]["updated"].Value<DateTime>(),
                workItem.Revision
            );

            SaveSynchronization(profile, synchronization);
        }

        private static void SaveSynchronization(SyncProfile profile, Synchronization synchronization)
        {
            using (var context = ZaldaLor.Synchronizer.Db.DbContextProvider.GetContext())
            {
                var dbProfile = GetProfileOrThrowAE(context, profile);

                Log.Debug($"Get existing synchronization for Jira issue {synchronization.IssueKey} and TFS work item #{synchronization.WorkItemId}");
                // Runs in its own context. An existing record for the pair is merged; otherwise
                // the new record is attached to the tracked profile and inserted.
                var existingSynchronization = dbProfile.GetLastSynchronizationFor(context, synchronization.IssueKey, synchronization.WorkItemId);

                if (existingSynchronization != null)
                {
                    Log.Debug("Synchronization record found - updating");
                    existingSynchronization.Merge(synchronization);
                }
                else
                {
                    Log.Debug("Synchronization record not found - adding");
                    // Setting SyncProfile to the tracked dbProfile links the new row to the
                    // existing profile.
                    synchronization.SyncProfile = dbProfile;
                    context.Synchronizations.Add(synchronization);
                }
                Log.Debug("Saving synchronization " + synchronization);
                context.SaveChanges();
            }
        }

        public static bool IsTimeTrackingField(string field)
        {
            // Only the three time-tracking pseudo keys match; the plain timetracking key does not.
            return field == JiraTimeTrackingEstimatedField ||
                field == JiraTimeTrackingLoggedField ||
                field == JiraTimeTrackingRemainingField;
        }

        public void UpdateJiraProjectType(SyncProfile profile)
        {
            var newJiraProjectType = this.DiscoverJiraProjectType(profile);
            if (profile.JiraProjectType == newJiraProjectType)
            {
                return;
            }
            Log.Info($"Updating JiraProjectType in profile \"{profile.Name}\". (Setting: {newJiraProjectType})");

            // The stored profile is changed through ModifyProfile and the caller's object is
            // updated as well, because ModifyProfile alone leaves it unchanged. Nothing is saved
            // when the type has not changed.
            this.ModifyProfile(profile, syncProfile => syncProfile.JiraProjectType = newJiraProjectType);
            profile.JiraProjectType = newJiraProjectType;
        }

        private JiraProjectType DiscoverJiraProjectType(SyncProfile profile)
        {
            // A profile without the OnDemandJira flag is treated as Classic without querying Jira.
            if (!profile.OnDemandJira)
            {
                return JiraProjectType.Classic;
            }

            var jiraProjectType = _projectsSelectorFactory
                .CreateJiraProjectTypeSelector(profile)
                .Select();

            // Unknown is logged as a warning but still returned, and UpdateJiraProjectType stores
            // it.
            if (jiraProjectType == JiraProjectType.Unknown)
            {
                Log.Warn($"Unknown Jira project type: \"{jiraProjectType}\" for profile \"{profile.Name}\"");
            }

            return jiraProjectType;
        }

        /// <summary>
        /// Callback signature for ModifyProfile; the callback receives the tracked database copy of
        /// the profile.
        /// </summary>
        private delegate void ModifySyncProfileDelegate(SyncProfile profile);
    }
}
#pragma warning restore CS1591
