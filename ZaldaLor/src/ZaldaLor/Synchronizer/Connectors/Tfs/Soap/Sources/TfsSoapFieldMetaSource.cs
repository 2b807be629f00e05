/*
 * Resolves metadata for a single mapped TFS field through the SOAP work item tracking client. The
 * constructor opens a WorkItemStore once from the profile's credentials and collection, and every
 * query first locates the profile's project in that store. GetFieldMetadata gathers every field
 * definition with the requested reference name across all work item types of the project. It
 * builds one TfsFieldMeta from the first match and merges allowed values from the rest, with tree
 * path, boolean and work item type fields taking their own return paths. IsTfsUserNameField reads
 * a flag from that result, and GetAllItemTypeNames lists the project's work item type names.
 */
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Sources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapFieldMetaSource : TfsFieldMetaSource
    {
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly WorkItemStore workItemStore;
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapFieldMetaSource));
        /// <summary>
        /// The connection is opened once here, and the resulting store is reused by every later
        /// query on this instance.
        /// </summary>
        public TfsSoapFieldMetaSource(SynchronizationProfile synchronizationProfile)
        {
            if (synchronizationProfile == null)
            {
                throw new ArgumentNullException(nameof(synchronizationProfile));
            }

            this.synchronizationProfile = synchronizationProfile;
            TfsSoapConnectionFactory factory = new TfsSoapConnectionFactory();
            var tfsConfigurationServer = factory.Create(synchronizationProfile.TfsCredentials);
            this.workItemStore = new TfsWorkItemStore(synchronizationProfile.TfsCollection, tfsConfigurationServer).WorkItemStore;
        }

        public override bool IsTfsUserNameField(FieldMapping fieldMapping, CancellationToken cancellationToken)
        {
            return GetFieldMetadata(fieldMapping, cancellationToken).IsUserNameField;
        }

        public override TfsFieldMeta GetFieldMetadata(FieldMapping mapping, CancellationToken cancellationToken)
        {
            try
            {
                var project = GetProject(synchronizationProfile);
                var tfsFieldName = mapping.TfsField;
                Log.Debug("trying to get meta for field: " + tfsFieldName);
                // A mapping can carry this fixed marker instead of a real field name; it is
                // replaced by the profile's configured work item type field, and every later check
                // uses the replaced name.
                if (tfsFieldName.Equals("###TFS4JIRA###.JIRA.subtask.System.WorkItemType"))
                {
                    tfsFieldName = synchronizationProfile.TfsWorkItemTypeField;
                }
                TfsFieldMeta meta = null;

                // Flattens the field definitions of all work item types and keeps those whose
                // reference name matches exactly (case-sensitive), so a field shared by two types
                // yields one entry per type.
                var fieldDefinitions = project.WorkItemTypes.Cast<WorkItemType>().SelectMany(type => type.FieldDefinitions.Cast<FieldDefinition>(), (type, fieldDefinition) => new { type, fieldDefinition })
                                                             .Where(t => t.fieldDefinition.ReferenceName.Equals(tfsFieldName))
                                                             .Select(t => t.fieldDefinition);
                foreach (var fieldDefinition in fieldDefinitions)
                {
                    // Only the first matching definition sets the name, type and user-name flag;
                    // later matches only contribute allowed values.
                    if (meta == null)
                    {
                        meta = new TfsFieldMeta
                        {
                            Name = fieldDefinition.Name,
                            Type = fieldDefinition.FieldType.ToString(),
                            IsUserNameField = fieldDefinition.IsUserNameField || fieldDefinition.IsIdentity
                        };

                    }

                    AddRaiseErrorOption(tfsFieldName, meta);

                    // Tree path, boolean and work item type fields return from inside the loop on
                    // the first match, which skips the sort and AddEmptyOption that follow the
                    // loop.
                    if (mapping.IsTreePathMapping)
                    {
                        meta.AllowedValues = GetTreePathFieldAllowedValues(project, tfsFieldName);
                        return meta;
                    }

                    if ("Boolean".Equals(meta.Type))
                    {
                        meta.AllowedValues = new List<ValueWithLabel> { new ValueWithLabel("True"), new ValueWithLabel("False") };
                        return meta;
                    }

                    if ("System.WorkItemType".Equals(tfsFieldName))
                    {
                        return GetWorkItemTypesFormProject(meta, project); // exit earlier as this field has defined allowable values in the process model so no need to find allowed values in SOAP meta
                    }

                    // Do nothing
                    if (synchronizationProfile.TfsWorkItemTypeField.Equals(tfsFieldName))
                    {
                        AddDoNothingOption(meta);
                    }

                    // Existing. Collect all options.
                    if (fieldDefinition.AllowedValues != null && fieldDefinition.AllowedValues.Count > 0)
                    {
                        if (meta.AllowedValues == null)
                        {
                            meta.AllowedValues = new List<ValueWithLabel>();
                        }

                        foreach (var value in fieldDefinition.AllowedValues.Cast<object>().Select(value => value.ToString()).Where(value => !meta.AllowedValues.Contains(value)))
                        {
                            meta.AllowedValues.Add(value);
                        }
                    }
                }

                // meta stays null when no work item type defines the field; that null is passed to
                // AddEmptyOption and returned.
                if (meta?.AllowedValues != null)
                {
                    meta.AllowedValues = meta.AllowedValues.OrderBy(v => v).ToList();
                }

                AddEmptyOption(tfsFieldName, meta);

                return meta;
            }
            catch (Exception ex)
            {
                // The exception is logged only at debug level, and the bare throw rethrows it with
                // its original stack, so callers still see the failure.
                Log.Debug(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Names come back in the order the store lists the types; a missing project throws through
        /// GetProject.
        /// </summary>
        public override IEnumerable<string> GetAllItemTypeNames(CancellationToken cancellationToken)
        {
            Log.Debug("Getting all item type names from TFS via SOAP");
            Project project = GetProject(synchronizationProfile);
            IList<string> result = new List<string>();
            foreach (WorkItemType workItemType in project.WorkItemTypes)
            {
                result.Add(workItemType.Name);
            }

            return result;
        }

        private Project GetProject(SynchronizationProfile syncProfile)
        {
            // Takes the first project whose URI path ends with a slash plus the configured
            // project, compared in lower case, so a setting of Alpha matches a path ending in
            // /alpha but not one ending in /betaalpha.
            var project = workItemStore.Projects.Cast<Project>()
                    .FirstOrDefault(p => p.Uri.AbsolutePath.ToLowerInvariant().EndsWith("/" + syncProfile.TfsProject.ToLowerInvariant()));

            if (project == null)
            {
                throw new Exception("Unable to find project " + syncProfile.TfsProject);
            }

            return project;
        }

        private List<ValueWithLabel> GetTreePathFieldAllowedValues(Project project, string tfsFieldName)
        {
            // Only the iteration and area path fields have tree values; a tree path mapping on any
            // other field throws.
            switch (tfsFieldName)
            {
                case "System.IterationPath":
                    return GetTreePathNodesRecursively(project.IterationRootNodes).Select(node => new ValueWithLabel(node.Path)).ToList();
                case "System.AreaPath":
                    return GetTreePathNodesRecursively(project.AreaRootNodes).Select(node => new ValueWithLabel(node.Path)).ToList();
                default:
                    throw new Exception("TreePath mapping is supported only for fields IterationPath and AreaPath");
            }
        }

        /// <summary>
        /// Depth-first pre-order walk: each node is followed by all its descendants, so a root A
        /// with child B and grandchild C comes back as A, B, C, and the caller uses each node's
        /// full path as the value.
        /// </summary>
        private IEnumerable<Node> GetTreePathNodesRecursively(NodeCollection nodeCollection)
        {
            var nodes = new List<Node>();
            foreach (Node node in nodeCollection)
            {
                nodes.Add(node);
                nodes.AddRange(GetTreePathNodesRecursively(node.ChildNodes));
            }

            return nodes;
        }

        private TfsFieldMeta GetWorkItemTypesFormProject(TfsFieldMeta meta, Project project)
        {
            // The type names are appended to any values already present and sorted, and the
            // do-nothing option is added only after the sort.
            if (meta != null)
            {
                if (meta.AllowedValues == null)
                {
                    meta.AllowedValues = new List<ValueWithLabel>();
                }

                foreach (WorkItemType workItemType in project.WorkItemTypes)
                {
                    meta.AllowedValues.Add(workItemType.Name);
                }
                meta.AllowedValues = meta.AllowedValues.OrderBy(v => v).ToList();
                AddDoNothingOption(meta);
            }

            return meta;
        }
    }
}
