/*
 * Builds metadata for one mapped TFS field by reading the field definition of the profile's
 * project over REST. GetFieldMetadata runs in a fixed order: it fetches name, type and identity
 * flag, then adds the default options, then replaces AllowedValues with values from the source
 * that AllowedValuesSourceFactory picks, then sorts them. Work-item type fields also receive a
 * do-nothing option. GetAllItemTypeNames reuses TypeAllowedValuesSource on "System.WorkItemType".
 * Failures are logged and rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;

public class TfsRestFieldMetaSource : TfsFieldMetaSource
    {
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        private readonly AllowedValuesSourceFactory allowedValuesSourceFactory;
        private readonly IConfigService configService;
        /// <summary>
        /// Captured once from the profile in the constructor; every REST call in this class is
        /// scoped to it.
        /// </summary>
        private readonly string projectId;
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestFieldMetaSource));

        public TfsRestFieldMetaSource(
            SynchronizationProfile synchronizationProfile,
            ITfsRestConnectionFactory tfsRestConnectionFactory,
            AllowedValuesSourceFactory allowedValuesSourceFactory,
            IConfigService configService)
        {
            this.synchronizationProfile = synchronizationProfile ?? throw new ArgumentNullException(nameof(synchronizationProfile));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            this.allowedValuesSourceFactory = allowedValuesSourceFactory ?? throw new ArgumentNullException(nameof(allowedValuesSourceFactory));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this.projectId = synchronizationProfile.TfsProject;
        }

        public override bool IsTfsUserNameField(FieldMapping fieldMapping, CancellationToken cancellationToken)
        {
            // Only the identity flag is needed here, so no default or allowed values are fetched.
            var meta = GetFieldMeta(fieldMapping.TfsField, cancellationToken);

            return meta.IsUserNameField;
        }

        public override TfsFieldMeta GetFieldMetadata(FieldMapping mapping, CancellationToken cancellationToken)
        {
            var meta = GetFieldMeta(mapping.TfsField, cancellationToken);
            // Default options go onto meta before the allowed values are fetched and assigned.
            AddDefaultOptionsToMeta(mapping, meta);
            AddAllowedValuesToMeta(mapping, meta, cancellationToken);

            return meta;
        }

        public override IEnumerable<string> GetAllItemTypeNames(CancellationToken cancellationToken)
        {
            try
            {
                Log.Debug("Getting all item type names from TFS");
                var allowedValuesSource = new TypeAllowedValuesSource(synchronizationProfile.TfsCredentials, tfsRestConnectionFactory);
                var allowedValuesWithLabels = allowedValuesSource.GetAllowedValues(projectId, "System.WorkItemType", synchronizationProfile, cancellationToken);

                // Only the raw values are kept; the labels are dropped.
                return allowedValuesWithLabels.Map(label => label.Value);
            }
            catch (Exception e)
            {
                // Logged at Error and rethrown with "throw;", which keeps the original stack
                // trace.
                Log.Error(e.Message, e);
                throw;
            }
        }

        private TfsFieldMeta GetFieldMeta(string fieldName, CancellationToken cancellationToken)
        {
            try
            {
                Log.Debug("trying to get meta for field: " + fieldName);
                // Only this exact name is redirected, to the profile's TfsWorkItemTypeField; any
                // other name is looked up as given.
                string name = fieldName.Equals("###TFS4JIRA###.JIRA.subtask.System.WorkItemType") ? synchronizationProfile.TfsWorkItemTypeField : fieldName;
                
                // The connection comes from the factory's cache. GetAwaiter().GetResult() blocks
                // and rethrows the original exception rather than an AggregateException.
                var field = tfsRestConnectionFactory.Create(synchronizationProfile.TfsCredentials)
                    .GetClient<Microsoft.TeamFoundation.WorkItemTracking.WebApi.WorkItemTrackingHttpClient>()
                    .GetFieldAsync(projectId, name, cancellationToken: cancellationToken).
                    ConfigureAwait(false).GetAwaiter().GetResult();

                // Type holds the name of the REST FieldType enum value.
                return new TfsFieldMeta
                {
                    Name = field.Name,
                    Type = field.Type.ToString(),
                    IsUserNameField = field.IsIdentity
                };
            }
            catch (Exception e)
            {
                // Logged only at Debug here, unlike GetAllItemTypeNames, then rethrown.
                Log.Debug(e.Message, e);
                throw;
            }
        }

        private void AddAllowedValuesToMeta(FieldMapping mapping, TfsFieldMeta meta, CancellationToken cancellationToken)
        {
            // Overwrites whatever AllowedValues held before.
            meta.AllowedValues = GetAllowedValues(meta, mapping, cancellationToken);
            OrderAllowedValues(meta);
        }

        private IList<ValueWithLabel> GetAllowedValues(TfsFieldMeta meta, FieldMapping mapping, CancellationToken cancellationToken)
        {
            var allowedValuesSource = allowedValuesSourceFactory.GetAllowedValuesSource(meta, mapping, synchronizationProfile, configService);
            // Uses mapping.TfsField exactly as given, without the sentinel redirect that
            // GetFieldMeta applies.
            var targeFieldName = mapping.TfsField;
            var allowedValuesWithLabels = allowedValuesSource.GetAllowedValues(projectId, targeFieldName, synchronizationProfile, cancellationToken);

            // Equals is called on TfsWorkItemTypeField, so a null value there throws
            // NullReferenceException. The do-nothing option goes onto meta, not into the returned
            // list.
            if (synchronizationProfile.TfsWorkItemTypeField.Equals(mapping.TfsField) || "System.WorkItemType".Equals(mapping.TfsField))
            {
                AddDoNothingOption(meta);
            }

            // Materializes the source's sequence so the sort that follows works on a fixed list.
            return allowedValuesWithLabels.ToList();
        }

        private void AddDefaultOptionsToMeta(FieldMapping mapping, TfsFieldMeta meta)
        {
            AddRaiseErrorOption(mapping.TfsField, meta);
            AddEmptyOption(mapping.TfsField, meta);
        }

        private void OrderAllowedValues(TfsFieldMeta meta)
        {
            // A null list is left as null, with no sort.
            if (meta.AllowedValues != null)
            {
                // Sorts with the default comparer for ValueWithLabel and replaces the list with a
                // new one.
                meta.AllowedValues = meta.AllowedValues.OrderBy(value => value).ToList();
            }
        }
    }
