/*
 * Converts field values between a TFS work item and a Jira issue, in both directions, for both
 * creating and updating. The two Jira-bound methods walk the profile's mapped Jira fields. They
 * ask FieldMappingWithMeta for a mapping and fieldMapperToJira for a value, then collect the
 * results in an IssueUpdateData and report logged time through an out parameter. The two TFS-bound
 * methods walk the mapped TFS fields, ask fieldMapperToTfs for values and write them straight into
 * the given work item, which they return. Workflow fields such as issue type, status, resolution,
 * state and reason are filtered out. On the update paths, HTML mappings also go through
 * embedded-image sync.
 */
using log4net;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Facades;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.FieldsFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Task = System.Threading.Tasks.Task;
using static ZaldaLor.Synchronizer.MarkupConverter.Converter;
using static ZaldaLor.Synchronizer.Services.JiraIssueTransitionerService;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using System.Web;
using ZaldaLor.Synchronizer.Common;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne
{
    public class AllInOneValueCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AllInOneValueCaster));
        private readonly FieldMapperToTfs fieldMapperToTfs;
        private readonly FieldMapperToJira fieldMapperToJira;
        private readonly IJiraIssueFactory jiraIssueFactory;
        private readonly IEmbeddedImageSyncFacadeProvider embeddedImageSyncFacadeProvider;
        private readonly JiraFieldsFilter jiraFieldsFilter;
        private readonly TfsBase64ImageHandler tfsBase64ImageHandler;

        /// <summary>
        /// Every dependency is required, and a null argument throws ArgumentNullException at
        /// construction rather than at first use.
        /// </summary>
        public AllInOneValueCaster(FieldMapperToTfs fieldMapperToTfs, FieldMapperToJira fieldMapperToJira, IJiraIssueFactory jiraIssueFactory, IEmbeddedImageSyncFacadeProvider embeddedImageSyncFacadeProvider, JiraFieldsFilter jiraFieldsFilter, TfsBase64ImageHandler tfsBase64ImageHandler)
        {
            this.fieldMapperToTfs = fieldMapperToTfs ?? throw new ArgumentNullException(nameof(fieldMapperToTfs));
            this.fieldMapperToJira = fieldMapperToJira ?? throw new ArgumentNullException(nameof(fieldMapperToJira));
            this.jiraIssueFactory = jiraIssueFactory ?? throw new ArgumentNullException(nameof(jiraIssueFactory));
            this.embeddedImageSyncFacadeProvider = embeddedImageSyncFacadeProvider ?? throw new ArgumentNullException(nameof(embeddedImageSyncFacadeProvider));
            this.jiraFieldsFilter = jiraFieldsFilter ?? throw new ArgumentNullException(nameof(jiraFieldsFilter));
            this.tfsBase64ImageHandler = tfsBase64ImageHandler ?? throw new ArgumentNullException(nameof(tfsBase64ImageHandler));
        }

        /// <summary>
        /// Builds the field set for a Jira issue that does not exist yet, so it takes the issue
        /// type as a string instead of a current issue JSON. When several time-tracking fields
        /// report time, tfsTimeSpent ends up as the last positive value reported.
        /// </summary>
        public IssueUpdateData FromTFS(IItem wi, Dictionary<string, JiraFieldMeta> fieldsMetadata, FieldMappingWithMeta fieldMappingWithMeta, string issueType, out double tfsTimeSpent, SynchronizationContext context)
        {
            tfsTimeSpent = 0;
            IssueUpdateData issueUpdateData = new IssueUpdateData();

            // Status, resolution, issue type and subtask issue type are dropped before the loop,
            // so none of them can reach the returned field set.
            foreach (var field in ZaldaLor.Synchronizer.Mapping.FieldMapper.GetJiraFieldsMapped(context.SynchronizationProfile.FieldMappings, true)
                                        .Where(field => !"###TFS4JIRA###.JIRA.Status".Equals(field))
                                        .Where(field => !"###TFS4JIRA###.JIRA.Resolution".Equals(field))
                                        .Where(field => !"issuetype".Equals(field))
                                        .Where(field => !"###TFS4JIRA###.JIRA.subtask.issuetype".Equals(field)))
            {
                var maybeMapping = fieldMappingWithMeta.MappingForJiraField(wi, issueType, field);
                if (maybeMapping.IsNone)
                {
                    Log.Debug("Skipping field: " + field + " - cause MappingForJiraField not returned FieldMapping");
                    continue;
                }
                // JiraValue.NULL_VALUE stands in for the current value because there is no
                // existing Jira field to compare against, unlike the update path, which passes the
                // issue's real value.
                var newValue = fieldMapperToJira.GetJiraFieldValueFromWorkItem(context, maybeMapping.ValueUnsafe(), fieldsMetadata, field, wi, JiraValue.NULL_VALUE);

                if (newValue.IsNone)
                {
                    Log.Debug(field + " newValue is none. Skipping");
                    continue;
                }

                // Time-tracking fields are not stored under their own key: SetTimeTrackingData
                // either extracts logged minutes or merges the value into a shared "timetracking"
                // object.
                if (SyncProfileService.IsTimeTrackingField(field))
                {
                    double timeSpent;
                    SetTimeTrackingData(field, newValue.ValueUnsafe(), issueUpdateData.fields, out timeSpent);
                    // A field that yields zero keeps the earlier total. For example, if
                    // "timetrackinglogged" gives 30 and a later estimate field gives 0,
                    // tfsTimeSpent stays 30.
                    tfsTimeSpent = timeSpent > 0 ? timeSpent : tfsTimeSpent;
                    continue;
                }

                // The key here is the mapped field name as returned by GetJiraFieldsMapped. The
                // update path converts it with ToJiraRealFieldName first.
                issueUpdateData.fields[field] = newValue.ValueUnsafe(); //for normal add-update will be here
            }

            return issueUpdateData;
        }

        /// <summary>
        /// Builds only the changes for an existing Jira issue. Each field's current value is read
        /// from currentJiraIssue, and HTML fields also have their embedded images uploaded and
        /// rewritten.
        /// </summary>
        public IssueUpdateData FromTFSforUpdate(IItem workItem, Dictionary<string, JiraFieldMeta> fieldsMetadata, FieldMappingWithMeta fieldMappingWithMeta, out double tfsTimeSpent, JToken currentJiraIssue, SynchronizationContext context)
        {
            tfsTimeSpent = 0;
            var mappedFields = ZaldaLor.Synchronizer.Mapping.FieldMapper.GetJiraFieldsMapped(context.SynchronizationProfile.FieldMappings, false);
            // The issue model is built once and blocked on synchronously, then reused by the
            // base64 upload and the image sync for every HTML field in the loop.
            var jiraIssueModel = jiraIssueFactory.CreateJiraIssueModelAsync(context, currentJiraIssue).SynchronouslyGetResult();

            IssueUpdateData issueUpdateData = new IssueUpdateData();

            Log.Debug("Mapped fields: " + string.Join(",", mappedFields));
            foreach (var field in mappedFields)
            {
                // Unlike FromTFS, the subtask issue type is not excluded here.
                if (field.Equals("issuetype") || "###TFS4JIRA###.JIRA.Status".Equals(field) || "###TFS4JIRA###.JIRA.Resolution".Equals(field))
                {
                    continue; //workflow handled elsewhere
                }

                var maybeMapping = fieldMappingWithMeta.MappingForJiraField(workItem, currentJiraIssue, field);
                if (maybeMapping.IsNone)
                {
                    Log.Debug("Skipping field: " + field + " - cause MappingForJiraField not returned FieldMapping");
                    continue;
                }

                Log.Debug("Trying to sync: " + field);
                // The mapped name can differ from the key used in the issue JSON, so the real name
                // is used both to read the current value and to write the result.
                var realFieldName = ZaldaLor.Synchronizer.Mapping.FieldMapper.ToJiraRealFieldName(field);
                var currentValue = currentJiraIssue["fields"][realFieldName];
                var newValue = fieldMapperToJira.GetJiraFieldValueFromWorkItem(context, maybeMapping.ValueUnsafe(), fieldsMetadata, field, workItem, new JiraValue(currentValue));

                if (newValue.IsNone)
                {
                    Log.Debug(field + " newValue is none. Skipping");
                    continue;
                }
                // The string form of the converted token is what the image sync receives and
                // rewrites.
                string valueStr = newValue.ValueUnsafe().ToString();

                // On success the HTML value is stored as a plain string and the loop moves on,
                // skipping the time-tracking and null-marker checks. On any exception it only logs
                // a warning and falls through, so the converted value is still written, just
                // without image handling.
                if (maybeMapping.ValueUnsafe().IsHtmlMapping)
                {
                    try
                    {
                        // The raw TFS text, taken before conversion, is what carries the base64
                        // images. It is cached first and then uploaded against the Jira issue
                        // model.
                        var unprocessedText = workItem.Fields[maybeMapping.ValueUnsafe().TfsField] as string;
                        tfsBase64ImageHandler.CacheBase64Files(unprocessedText);
                        tfsBase64ImageHandler.UploadBase64Files(unprocessedText, jiraIssueModel, context.SynchronizationProfile, workItem);

                        valueStr = embeddedImageSyncFacadeProvider
                            .GetEmbeddedImageSyncFacade(Platform.Tfs)
                            .SyncAsync(workItem, jiraIssueModel, context, valueStr, unprocessedText)
                            .SynchronouslyGetResult();

                        issueUpdateData.fields[realFieldName] = valueStr;
                        continue;
                    }
                    catch (Exception e)
                    {
                        Log.Warn("Synchronizing html field " + field + " failed. Value may be synchronized without embedded images,", e);
                    }
                }

                if (SyncProfileService.IsTimeTrackingField(field))
                {
                    double timeSpent;
                    SetTimeTrackingData(field, newValue.ValueUnsafe(), issueUpdateData.fields, out timeSpent);
                    tfsTimeSpent = timeSpent > 0 ? timeSpent : tfsTimeSpent;
                    continue;
                }

                // This marker token means the field should be cleared, so null is written in place
                // of the token object.
                if (newValue.ValueUnsafe() is TfsIdentityCaster.NullJiraJtoken)
                {
                    Log.Debug("New value for " + realFieldName + " is NullJiraJtoken");
                    issueUpdateData.fields[realFieldName] = null;
                    continue;
                }

                issueUpdateData.fields[realFieldName] = newValue.ValueUnsafe();
            }

            return issueUpdateData;
        }

        /// <summary>
        /// Time-tracking values arrive as a token whose first child holds the data. A token with no
        /// children sets tfsTimeSpent to 0 and writes nothing. For "timetrackinglogged", a first
        /// child holding "90m" has its trailing 'm' trimmed and is parsed with the invariant
        /// culture to 90; a non-numeric remainder throws FormatException.
        /// </summary>
        private void SetTimeTrackingData(string field, JToken value, IssueUpdateFields dataFields, out double tfsTimeSpent)
        {
            tfsTimeSpent = 0;
            if (!value.HasValues)
            {
                return;
            }

            if("timetrackinglogged".Equals(field))
            {
                tfsTimeSpent = double.Parse(value.First.First.ToString().TrimEnd(new char[] { 'm' }), CultureInfo.InvariantCulture);
            }
            else
            {
                // The first time-tracking field creates the shared "timetracking" object, and
                // later fields add their first child to that same object.
                if (!dataFields.ContainsKey("timetracking"))
                {
                    dataFields["timetracking"] = new JObject();
                }

                ((JObject)dataFields["timetracking"]).Add(value.First);
            }
        }

        /// <summary>
        /// Fills a new work item from a Jira issue. Fields the work item does not have are skipped.
        /// A missing mapping resets the field to its default. A null converted value also falls
        /// back to the field default.
        /// </summary>
        public IItem FromJira(JToken jiraIssue, IItem workItem, Dictionary<string, JiraFieldMeta> fieldsMetadata, FieldMappingWithMeta fieldMappingWithMeta, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var mappedFields = ZaldaLor.Synchronizer.Mapping.FieldMapper.GetTfsFieldsMapped(context.SyncProfile.FieldMappings, true)
                .Where(field => !"Microsoft.VSTS.Common.ResolvedReason".Equals(field))
                .Where(field => !"System.WorkItemType".Equals(field))
                .Where(field => !"System.State".Equals(field))
                .Where(field => !"System.Reason".Equals(field));

            foreach (var tfsField in mappedFields)
            {
                if (!workItem.Fields.Contains(tfsField))
                {
                    continue;
                }

                var maybeMapping = fieldMappingWithMeta.MappingForTfsField(workItem, jiraIssue, tfsField);
                if (maybeMapping.IsNone)
                {
                    workItem.Fields[tfsField] = workItem.Fields.DefaultValue(tfsField);
                    Log.Debug("Skipping " + tfsField + " because mapping was not found");
                    continue;
                }

                if (jiraFieldsFilter.ShouldSkipField(jiraIssue, maybeMapping.ValueUnsafe()))
                {
                    continue;
                }
                // There is no stored TFS value to convert against when creating, so a NullField
                // for this field is passed as the old value.
                IField oldValue = new NullField(tfsField);
                object tfsValue = fieldMapperToTfs.GetTfsFieldValueFromIssue(context, maybeMapping.ValueUnsafe(), fieldsMetadata, jiraIssue, oldValue, false, cancellationToken) ?? workItem.Fields.DefaultValue(tfsField);
                workItem.Fields[tfsField] = tfsValue;
            }

            // State is filtered out of the loop and then set to its default, so a newly created
            // item always starts in the default state whatever the Jira status is.
            workItem.Fields["System.State"] = workItem.Fields.DefaultValue("System.State");

            return workItem;
        }

        /// <summary>
        /// Writes only the fields whose converted value differs from what the work item holds, and
        /// logs that list at the end. Distinct stops a TFS field that appears in several mappings
        /// from being processed twice.
        /// </summary>
        public IItem FromJiraForUpdate(JToken jiraIssue, IItem workItem, Dictionary<string, JiraFieldMeta> fieldsMetadata, FieldMappingWithMeta fieldMappingWithMeta, SynchronizationContext context, CancellationToken cancellationToken)
        {
            List<KeyValuePair<string, object>> updatedFieldValues = new List<KeyValuePair<string, object>>();
            IEnumerable<string> mappedFields = ZaldaLor.Synchronizer.Mapping.FieldMapper.GetTfsFieldsMapped(context.SyncProfile.FieldMappings, false).Distinct();
            var jiraIssueModel = jiraIssueFactory.CreateJiraIssueModelAsync(context, jiraIssue).SynchronouslyGetResult();

            foreach (string tfsField in mappedFields)
            {
                if (!workItem.Fields.Contains(tfsField)
                    || "Microsoft.VSTS.Common.ResolvedReason".Equals(tfsField)
                    || "System.State".Equals(tfsField)
                    || context.SynchronizationProfile.TfsWorkItemTypeField.Equals(tfsField)
                    || "System.Reason".Equals(tfsField))
                {
                    continue;
                }

                var maybeMapping = fieldMappingWithMeta.MappingForTfsField(workItem, jiraIssue,  tfsField);
                if (maybeMapping.IsNone)
                {
                    Log.Debug("Skipping " + tfsField + " because mapping was not found");
                    continue;
                }

                if(jiraFieldsFilter.ShouldSkipField(jiraIssue, maybeMapping.ValueUnsafe()))
                {
                    continue;
                }

                IField workItemField = workItem.Fields.GetField(tfsField);
                // The stored value is captured before conversion so the change check below
                // compares against what TFS held.
                object oldValue = workItemField.Value; //currently stored in tfs
                object tfsValue = fieldMapperToTfs.GetTfsFieldValueFromIssue(context, maybeMapping.ValueUnsafe(), fieldsMetadata, jiraIssue, workItemField, false, cancellationToken);
                // HTML values are compared after decoding before image sync runs, which avoids
                // re-uploading images for unchanged text. A null old or new value counts as empty
                // text.
                if (maybeMapping.ValueUnsafe().IsHtmlMapping)
                {
                    if (AreDecodedValuesEqual(oldValue, tfsValue))
                    {
                        continue; //values are the same so we dont want to spend time for this field
                    }

                    // If the image sync throws, tfsValue keeps the converted value without image
                    // handling, and that value is still compared and written below.
                    string valueStr = tfsValue.NullableToString();
                    try
                    {
                        tfsValue = embeddedImageSyncFacadeProvider
                            .GetEmbeddedImageSyncFacade(Platform.Jira)
                            .SyncAsync(workItem, jiraIssueModel, context, valueStr, LanguageExt.Option<string>.None)
                            .SynchronouslyGetResult();
                    }
                    catch (Exception e)
                    {
                        Log.Warn("Synchronizing html field " + tfsField + " failed. Value may be synchronized without embedded images.", e);
                    }
                }
                // The static Equals handles null on either side. A value of a different runtime
                // type than the stored one counts as changed.
                if (!Equals(oldValue, tfsValue))
                {
                    workItem.Fields[tfsField] = tfsValue;
                    updatedFieldValues.Add(new KeyValuePair<string, object>(tfsField, tfsValue));
                }
            }

            Log.Debug($"TFS work item #{workItem.Id} fields to update from Jira issue {jiraIssue["key"]}:");
            updatedFieldValues.ForEach(kvp => Log.Debug($"\t{kvp.Key}: {kvp.Value}"));

            return workItem;
        }

        /// <summary>
        /// Both sides have double quotes removed and are trimmed before HTML decoding, so
        /// "&amp;lt;b&amp;gt;x" equals "&lt;b&gt;x" and "\"abc\" " equals "abc". Because quotes are
        /// removed before decoding, "&amp;quot;a&amp;quot;" decodes to "\"a\"" and does not equal
        /// "a".
        /// </summary>
        private bool AreDecodedValuesEqual(object currentValue, object newValue)
        {
            string decodedCurrentValue = HttpUtility.HtmlDecode(currentValue.NullableToString().Replace("\"", "").Trim());
            string decodedNewValue = HttpUtility.HtmlDecode(newValue.NullableToString().Replace("\"", "").Trim());

            return Equals(decodedCurrentValue, decodedNewValue);
        }
    }
}
