// Stands in for Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models (client library not served here): the work item
// tracking REST resources as the server sends them (JSON, camelCase).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public enum FieldType
    {
        String,
        Integer,
        DateTime,
        PlainText,
        Html,
        TreePath,
        History,
        Double,
        Guid,
        Boolean,
        Identity,
        PicklistString,
        PicklistInteger,
        PicklistDouble,
    }

    public enum TreeNodeStructureType
    {
        Area,
        Iteration,
    }

    public enum TreeStructureGroup
    {
        Areas,
        Iterations,
    }

    public class WorkItemTrackingResourceReference
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// The public resource class adds the "_links" reference links here. This stub adds nothing, so
    /// links in a response are skipped on deserialization and no Links property is there to read.
    /// </summary>
    public class WorkItemTrackingResource : WorkItemTrackingResourceReference
    {
    }

    public class Link
    {
        public IDictionary<string, object> Attributes { get; set; }

        public string Rel { get; set; }

        public string Title { get; set; }

        public string Url { get; set; }
    }

    public class WorkItemRelation : Link
    {
    }

    public class WorkItemRelationType : WorkItemTrackingResource
    {
        public string Name { get; set; }

        public string ReferenceName { get; set; }

        public IDictionary<string, object> Attributes { get; set; }
    }

    public class WorkArtifactLink
    {
        public string ArtifactType { get; set; }

        public string Description { get; set; }

        public string LinkType { get; set; }

        public string ToolType { get; set; }
    }

    public class AttachmentReference
    {
        public Guid Id { get; set; }

        public string Url { get; set; }
    }

    public class Wiql
    {
        public string Query { get; set; }
    }

    public class WorkItemReference
    {
        public int Id { get; set; }

        public string Url { get; set; }
    }

    public class WorkItemQueryResult
    {
        public DateTime AsOf { get; set; }

        public string QueryType { get; set; }

        public IEnumerable<WorkItemReference> WorkItems { get; set; }
    }

    /// <summary>A work item or one revision of it. Field values arrive as plain values; identity values as IdentityRef.</summary>
    public class WorkItem : WorkItemTrackingResource
    {
        public int? Id { get; set; }

        public int? Rev { get; set; }

        public IDictionary<string, object> Fields { get; set; }

        public IList<WorkItemRelation> Relations { get; set; }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            if (Fields == null)
            {
                return;
            }

            foreach (var key in Fields.Keys.ToList())
            {
                Fields[key] = ToFieldValue(Fields[key]);
            }
        }

        private static object ToFieldValue(object value)
        {
            switch (value)
            {
                case JValue jValue:
                    return jValue.Value;
                case JObject jObject when jObject["uniqueName"] != null || jObject["descriptor"] != null:
                    return jObject.ToObject<IdentityRef>();
                default:
                    return value;
            }
        }
    }

    public class WorkItemDelete
    {
        public int? Id { get; set; }

        public string DeletedBy { get; set; }

        public string DeletedDate { get; set; }

        public WorkItem Resource { get; set; }
    }

    public class WorkItemClassificationNode : WorkItemTrackingResource
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public TreeNodeStructureType StructureType { get; set; }

        public bool? HasChildren { get; set; }

        public IEnumerable<WorkItemClassificationNode> Children { get; set; }

        public IDictionary<string, object> Attributes { get; set; }
    }

    public class IdentityReference : IdentityRef
    {
        public string Name { get; set; }
    }

    public class WorkItemComment : WorkItemTrackingResource
    {
        public int Revision { get; set; }

        public string Text { get; set; }

        public IdentityReference RevisedBy { get; set; }

        public DateTime RevisedDate { get; set; }
    }

    public class WorkItemComments : WorkItemTrackingResource
    {
        public IEnumerable<WorkItemComment> Comments { get; set; }

        public int Count { get; set; }

        public int FromRevisionCount { get; set; }

        public int TotalCount { get; set; }
    }

    public class WorkItemFieldReference
    {
        public string Name { get; set; }

        public string ReferenceName { get; set; }

        public string Url { get; set; }
    }

    public class WorkItemField : WorkItemTrackingResource
    {
        /// <summary>
        /// This stub holds fewer members than the public field class, which also has Description
        /// and SupportedOperations among others. Extra properties in the response are skipped.
        /// </summary>
        public string Name { get; set; }

        public string ReferenceName { get; set; }

        public FieldType Type { get; set; }

        public bool IsIdentity { get; set; }

        public bool IsPicklist { get; set; }

        public bool ReadOnly { get; set; }
    }

    public class WorkItemTypeFieldInstance : WorkItemFieldReference
    {
        public bool AlwaysRequired { get; set; }

        public string[] AllowedValues { get; set; }

        public string DefaultValue { get; set; }

        public string HelpText { get; set; }
    }

    public class WorkItemType : WorkItemTrackingResource
    {
        /// <summary>
        /// The public work item type also has Color, Icon, States, Fields and Transitions. This
        /// stub keeps only these four members, so the rest of the response is not read.
        /// </summary>
        public string Name { get; set; }

        public string ReferenceName { get; set; }

        public string Description { get; set; }

        public bool IsDisabled { get; set; }
    }
}
