// Stands in for Microsoft.TeamFoundation.WorkItemTracking.Client (TFS client object model, not served here): the work
// item store of a project collection with its projects, work item types, field definitions, area and iteration
// trees, link types and WIQL queries, all read from the server's work item tracking REST API
// ({collection}[/{project}]/_apis/wit/...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Proxy;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public enum SaveFlags
    {
        None = 0,
        MergeLinks = 1,
        MergeAll = 2,
    }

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
    }

    [Serializable]
    public class DeniedOrNotExistException : TeamFoundationServerException
    {
        public DeniedOrNotExistException(string message) : base(message)
        {
        }
    }

    [Serializable]
    public class ItemAlreadyUpdatedOnServerException : TeamFoundationServerException
    {
        public ItemAlreadyUpdatedOnServerException(string message) : base(message)
        {
        }
    }

    [Serializable]
    public class FieldDefinitionNotExistException : TeamFoundationServerException
    {
        public FieldDefinitionNotExistException(string message) : base(message)
        {
        }
    }

    public class WorkItemOperationError
    {
        internal WorkItemOperationError(int id, Exception exception)
        {
            Id = id;
            Exception = exception;
        }

        public int Id { get; }

        public Exception Exception { get; }
    }

    /// <summary>The work items and their metadata of one project collection. Metadata is read once and kept until RefreshCache.</summary>
    public class WorkItemStore
    {
        private ProjectCollection projects;
        private WorkItemLinkTypeCollection linkTypes;
        private FieldDefinitionCollection fieldDefinitions;

        internal WorkItemStore(TfsTeamProjectCollection collection)
        {
            TeamProjectCollection = collection;
        }

        public TfsTeamProjectCollection TeamProjectCollection { get; }

        internal TfsHttp Http => TeamProjectCollection.Http;

        /// <summary>
        /// Only the first 1000 projects the server returns are read into this stub's list; the
        /// client object model lists every project of the collection.
        /// </summary>
        public ProjectCollection Projects => projects ?? (projects = new ProjectCollection(this,
            ((Http.Get("_apis/projects", TfsHttp.Q("$top", 1000))?["value"] as JArray) ?? new JArray()).OfType<JObject>()));

        public WorkItemLinkTypeCollection WorkItemLinkTypes => linkTypes ?? (linkTypes = new WorkItemLinkTypeCollection(
            ((Http.Get("_apis/wit/workitemrelationtypes")?["value"] as JArray) ?? new JArray()).OfType<JObject>()));

        /// <summary>All fields of the collection (GET _apis/wit/fields).</summary>
        public FieldDefinitionCollection FieldDefinitions => fieldDefinitions ?? (fieldDefinitions = new FieldDefinitionCollection(
            ((Http.Get("_apis/wit/fields")?["value"] as JArray) ?? new JArray()).OfType<JObject>().Select(field => new FieldDefinition(field, null))));

        public ClientService ClientService => new ClientService(Http);

        public WorkItem GetWorkItem(int id)
        {
            return new WorkItem(this, Read(id));
        }

        /// <summary>Deletes the work items for good; returns the errors, one per item that could not be destroyed.</summary>
        public IEnumerable<WorkItemOperationError> DestroyWorkItems(IEnumerable<int> ids)
        {
            var errors = new List<WorkItemOperationError>();
            foreach (var id in ids)
            {
                try
                {
                    Http.Send(HttpMethod.Delete, Http.BuildUri("_apis/wit/workitems/" + id, TfsHttp.Q("destroy", "true")), null);
                }
                catch (TeamFoundationServerException e)
                {
                    errors.Add(new WorkItemOperationError(id, e));
                }
            }

            return errors;
        }

        /// <summary>Forgets the metadata read so far (projects, types, fields, link types).</summary>
        public void RefreshCache()
        {
            projects = null;
            linkTypes = null;
            fieldDefinitions = null;
        }

        /// <summary>Reads the metadata again from the server.</summary>
        public void SyncToCache()
        {
            RefreshCache();
            _ = Projects.Count;
            _ = WorkItemLinkTypes.Count();
        }

        internal JObject Read(int id)
        {
            try
            {
                return (JObject)Http.Get("_apis/wit/workitems/" + id, TfsHttp.Q("$expand", "all"));
            }
            catch (TeamFoundationServiceNotFoundException e)
            {
                throw new DeniedOrNotExistException($"TF26198: The work item does not exist, or you do not have permission to access it. ({id}: {e.Message})");
            }
        }

        internal JArray ReadRevisions(int id)
        {
            return (Http.Get("_apis/wit/workItems/" + id + "/revisions", TfsHttp.Q("$expand", "all"))?["value"] as JArray) ?? new JArray();
        }

        internal FieldDefinition FindFieldDefinition(string referenceName)
        {
            return FieldDefinitions.FirstOrDefault(field => string.Equals(field.ReferenceName, referenceName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ProjectCollection : IEnumerable<Project>
    {
        private readonly List<Project> projects;

        internal ProjectCollection(WorkItemStore store, IEnumerable<JObject> projects)
        {
            this.projects = projects.Select(project => new Project(store, project)).ToList();
        }

        public int Count => projects.Count;

        public Project this[string projectName] => projects.FirstOrDefault(project => string.Equals(project.Name, projectName, StringComparison.OrdinalIgnoreCase))
                                                   ?? throw new DeniedOrNotExistException($"TF26016: The project '{projectName}' does not exist, or you do not have permission to access it.");

        public IEnumerator<Project> GetEnumerator() => projects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A team project: its work item types and its area and iteration trees.</summary>
    public class Project
    {
        private WorkItemTypeCollection workItemTypes;
        private NodeCollection iterationRootNodes;
        private NodeCollection areaRootNodes;

        internal Project(WorkItemStore store, JObject project)
        {
            Store = store;
            Guid = Guid.Parse((string)project["id"]);
            Name = (string)project["name"];
        }

        public WorkItemStore Store { get; }

        public Guid Guid { get; }

        public string Name { get; }

        public Uri Uri => new Uri("vstfs:///Classification/TeamProject/" + Guid);

        public WorkItemTypeCollection WorkItemTypes => workItemTypes ?? (workItemTypes = new WorkItemTypeCollection(this,
            ((Store.Http.Get(TfsHttp.Escape(Name) + "/_apis/wit/workitemtypes")?["value"] as JArray) ?? new JArray()).OfType<JObject>()));

        public NodeCollection IterationRootNodes => iterationRootNodes ?? (iterationRootNodes = ReadRootNodes("iterations"));

        public NodeCollection AreaRootNodes => areaRootNodes ?? (areaRootNodes = ReadRootNodes("areas"));

        private NodeCollection ReadRootNodes(string structureGroup)
        {
            var root = Store.Http.Get(TfsHttp.Escape(Name) + "/_apis/wit/classificationnodes/" + structureGroup, TfsHttp.Q("$depth", 100)) as JObject;
            return new NodeCollection(Name, root?["children"] as JArray);
        }

        public override string ToString() => Name;
    }

    /// <summary>An area or iteration; its path is the project name and the node names joined by backslashes.</summary>
    public class Node
    {
        internal Node(string parentPath, JObject node)
        {
            Id = (int?)node["id"] ?? 0;
            Name = (string)node["name"];
            Path = parentPath + "\\" + Name;
            ChildNodes = new NodeCollection(Path, node["children"] as JArray);
        }

        public int Id { get; }

        public string Name { get; }

        public string Path { get; }

        public NodeCollection ChildNodes { get; }
    }

    public class NodeCollection : IEnumerable<Node>
    {
        private readonly List<Node> nodes;

        internal NodeCollection(string parentPath, JArray nodes)
        {
            this.nodes = (nodes ?? new JArray()).OfType<JObject>().Select(node => new Node(parentPath, node)).ToList();
        }

        public IEnumerator<Node> GetEnumerator() => nodes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A work item type of a project; its fields are read on first use.</summary>
    public class WorkItemType
    {
        private readonly JObject type;
        private FieldDefinitionCollection fieldDefinitions;

        internal WorkItemType(Project project, JObject type)
        {
            Project = project;
            this.type = type;
            Name = (string)type["name"];
        }

        public Project Project { get; }

        public WorkItemStore Store => Project.Store;

        public string Name { get; }

        /// <summary>The fields of this type, with their required flag, default and allowed values.</summary>
        public FieldDefinitionCollection FieldDefinitions => fieldDefinitions ?? (fieldDefinitions = new FieldDefinitionCollection(
            ((Store.Http.Get($"{TfsHttp.Escape(Project.Name)}/_apis/wit/workitemtypes/{TfsHttp.Escape(Name)}/fields", TfsHttp.Q("$expand", "allowedValues"))?["value"] as JArray) ?? new JArray())
            .OfType<JObject>()
            .Select(instance => new FieldDefinition(Store.FindFieldDefinition((string)instance["referenceName"])?.Json ?? instance, instance))));

        /// <summary>The state a new work item starts in (the transition from no state).</summary>
        internal string InitialState => (string)(type["transitions"]?[""] as JArray)?.FirstOrDefault()?["to"];

        public override string ToString() => Name;
    }

    public class WorkItemTypeCollection : IEnumerable<WorkItemType>
    {
        private readonly List<WorkItemType> types;

        internal WorkItemTypeCollection(Project project, IEnumerable<JObject> types)
        {
            this.types = types.Select(type => new WorkItemType(project, type)).ToList();
        }

        public WorkItemType this[int index] => types[index];

        public WorkItemType this[string typeName] => types.FirstOrDefault(type => string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase))
                                                     ?? throw new DeniedOrNotExistException($"TF26027: The work item type '{typeName}' does not exist.");

        public IEnumerator<WorkItemType> GetEnumerator() => types.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The values a field may take; empty when any value goes.</summary>
    public class AllowedValuesCollection : System.Collections.ObjectModel.ReadOnlyCollection<string>
    {
        internal AllowedValuesCollection(IList<string> values) : base(values)
        {
        }
    }

    /// <summary>A field: its definition in the collection and, for a work item type, its rules there.</summary>
    public class FieldDefinition
    {
        internal FieldDefinition(JObject field, JObject instance)
        {
            Json = field;
            ReferenceName = (string)field["referenceName"];
            Name = (string)field["name"] ?? ReferenceName;
            var type = ((string)field["type"] ?? "string").ToLowerInvariant();
            IsIdentity = (bool?)field["isIdentity"] ?? type == "identity";
            FieldType = ParseFieldType(type);
            ReadOnly = (bool?)field["readOnly"] ?? false;
            IsRequired = (bool?)instance?["alwaysRequired"] ?? false;
            DefaultValue = (string)instance?["defaultValue"];
            AllowedValues = new AllowedValuesCollection(((instance?["allowedValues"] as JArray) ?? new JArray())
                .Select(value => value is JObject identity ? (string)identity["displayName"] : (string)value).ToList());
        }

        internal JObject Json { get; }

        public string Name { get; }

        public string ReferenceName { get; }

        public FieldType FieldType { get; }

        public bool IsIdentity { get; }

        public bool IsUserNameField => IsIdentity;

        public AllowedValuesCollection AllowedValues { get; }

        public Type SystemType
        {
            get
            {
                switch (FieldType)
                {
                    case FieldType.Integer: return typeof(int);
                    case FieldType.Double: return typeof(double);
                    case FieldType.DateTime: return typeof(DateTime);
                    case FieldType.Boolean: return typeof(bool);
                    case FieldType.Guid: return typeof(Guid);
                    default: return typeof(string);
                }
            }
        }

        internal bool ReadOnly { get; }

        internal bool IsRequired { get; }

        internal string DefaultValue { get; }

        private static FieldType ParseFieldType(string type)
        {
            switch (type)
            {
                case "integer":
                case "picklistinteger": return FieldType.Integer;
                case "double":
                case "picklistdouble": return FieldType.Double;
                case "datetime": return FieldType.DateTime;
                case "plaintext": return FieldType.PlainText;
                case "html": return FieldType.Html;
                case "treepath": return FieldType.TreePath;
                case "history": return FieldType.History;
                case "guid": return FieldType.Guid;
                case "boolean": return FieldType.Boolean;
                default: return FieldType.String;
            }
        }

        /// <summary>A value as this field holds it (int, double, DateTime in local time, bool, Guid or string).</summary>
        internal object Convert(object value)
        {
            if (value is JToken token)
            {
                value = token is JObject identity ? (string)identity["displayName"] ?? (string)identity["uniqueName"] : (token as JValue)?.Value;
            }

            if (value == null || (value is string text && text.Length == 0 && SystemType != typeof(string)))
            {
                return null;
            }

            switch (FieldType)
            {
                case FieldType.Integer: return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case FieldType.Double: return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case FieldType.Boolean: return System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case FieldType.Guid: return value is Guid guid ? guid : Guid.Parse(value.ToString());
                case FieldType.DateTime:
                    var date = value is DateTime dateTime ? dateTime : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    return date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
                default: return value is DateTime utc ? utc.ToUniversalTime().ToString("o") : System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public override string ToString() => ReferenceName;
    }

    public class FieldDefinitionCollection : IEnumerable<FieldDefinition>
    {
        private readonly List<FieldDefinition> fields;

        internal FieldDefinitionCollection(IEnumerable<FieldDefinition> fields)
        {
            this.fields = fields.ToList();
        }

        public IEnumerator<FieldDefinition> GetEnumerator() => fields.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One end of a link type, e.g. "Child" (forward) and "Parent" (reverse) of the hierarchy.</summary>
    public class WorkItemLinkTypeEnd
    {
        internal WorkItemLinkTypeEnd(WorkItemLinkType linkType, string immutableName, string name, bool isForwardLink)
        {
            LinkType = linkType;
            ImmutableName = immutableName;
            Name = name;
            IsForwardLink = isForwardLink;
        }

        public WorkItemLinkType LinkType { get; }

        /// <summary>The relation name the server uses, e.g. "System.LinkTypes.Hierarchy-Reverse".</summary>
        public string ImmutableName { get; }

        public string Name { get; }

        public bool IsForwardLink { get; }
    }

    /// <summary>A link type between work items, made of the server's forward and reverse relation types.</summary>
    public class WorkItemLinkType
    {
        public enum Topology
        {
            Network,
            DirectedNetwork,
            Dependency,
            Tree,
        }

        internal WorkItemLinkType(string referenceName, JObject forward, JObject reverse)
        {
            ReferenceName = referenceName;
            var attributes = forward["attributes"] as JObject ?? new JObject();
            Enum.TryParse((string)attributes["topology"] ?? "network", true, out Topology topology);
            LinkTopology = topology;
            IsDirectional = (bool?)attributes["directional"] ?? reverse != null;
            IsActive = (bool?)attributes["enabled"] ?? true;
            IsNonCircular = (bool?)attributes["acyclic"] ?? (topology == Topology.Tree || topology == Topology.Dependency);
            ForwardEnd = new WorkItemLinkTypeEnd(this, (string)forward["referenceName"], (string)forward["name"], true);
            ReverseEnd = reverse == null ? ForwardEnd : new WorkItemLinkTypeEnd(this, (string)reverse["referenceName"], (string)reverse["name"], false);
        }

        public string ReferenceName { get; }

        public WorkItemLinkTypeEnd ForwardEnd { get; }

        public WorkItemLinkTypeEnd ReverseEnd { get; }

        public Topology LinkTopology { get; }

        public bool IsActive { get; }

        public bool IsNonCircular { get; }

        public bool IsDirectional { get; }
    }

    public class WorkItemLinkTypeCollection : IEnumerable<WorkItemLinkType>
    {
        private readonly List<WorkItemLinkType> linkTypes = new List<WorkItemLinkType>();

        /// <summary>Pairs the server's "X-Forward" and "X-Reverse" relation types into link type X; others stand alone.</summary>
        internal WorkItemLinkTypeCollection(IEnumerable<JObject> relationTypes)
        {
            var workItemLinks = relationTypes.Where(type => ((string)type["attributes"]?["usage"] ?? "workItemLink") == "workItemLink").ToList();
            foreach (var relation in workItemLinks)
            {
                var name = (string)relation["referenceName"];
                if (name.EndsWith("-Reverse", StringComparison.Ordinal))
                {
                    continue;
                }

                var baseName = name.EndsWith("-Forward", StringComparison.Ordinal) ? name.Substring(0, name.Length - "-Forward".Length) : name;
                var reverse = baseName == name ? null : workItemLinks.FirstOrDefault(type => (string)type["referenceName"] == baseName + "-Reverse");
                linkTypes.Add(new WorkItemLinkType(baseName, relation, reverse));
            }
        }

        /// <summary>The end the server calls by this relation name, or null.</summary>
        internal WorkItemLinkTypeEnd FindEnd(string immutableName)
        {
            return linkTypes.SelectMany(type => new[] { type.ForwardEnd, type.ReverseEnd })
                .FirstOrDefault(end => string.Equals(end.ImmutableName, immutableName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<WorkItemLinkType> GetEnumerator() => linkTypes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A WIQL query over the collection (POST _apis/wit/wiql); its work items are read as they are enumerated.</summary>
    public class Query
    {
        private readonly WorkItemStore store;

        public Query(WorkItemStore store, string wiql)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            QueryString = wiql;
        }

        public string QueryString { get; }

        public WorkItemCollection RunQuery()
        {
            var answer = store.Http.Send(HttpMethod.Post, store.Http.BuildUri("_apis/wit/wiql"), new JObject { ["query"] = QueryString });
            var ids = ((answer?["workItems"] as JArray) ?? new JArray()).Select(item => (int)item["id"]).ToList();
            return new WorkItemCollection(store, ids);
        }

        public ICancelableAsyncResult BeginQuery()
        {
            return new QueryAsyncResult(Task.Run(() => RunQuery()));
        }

        public WorkItemCollection EndQuery(ICancelableAsyncResult asyncResult)
        {
            return ((QueryAsyncResult)asyncResult).Task.GetAwaiter().GetResult();
        }

        private sealed class QueryAsyncResult : ICancelableAsyncResult
        {
            public QueryAsyncResult(Task<WorkItemCollection> task)
            {
                Task = task;
            }

            public Task<WorkItemCollection> Task { get; }

            public object AsyncState => null;

            public WaitHandle AsyncWaitHandle => ((IAsyncResult)Task).AsyncWaitHandle;

            public bool CompletedSynchronously => false;

            public bool IsCompleted => Task.IsCompleted;

            /// <summary>
            /// Cancel does nothing in this stub, so the query task runs on to its end and EndQuery
            /// still returns its result; in the client object model, Cancel stops the pending
            /// query.
            /// </summary>
            public void Cancel()
            {
            }
        }
    }

    /// <summary>The result of a query: the ids come with the query, the work items are read page by page when enumerated.</summary>
    public class WorkItemCollection : IEnumerable<WorkItem>
    {
        private readonly WorkItemStore store;
        private readonly List<int> ids;
        private readonly Dictionary<int, WorkItem> read = new Dictionary<int, WorkItem>();

        internal WorkItemCollection(WorkItemStore store, List<int> ids)
        {
            this.store = store;
            this.ids = ids;
            PageSize = 50;
        }

        public int PageSize { get; set; }

        public int Count => ids.Count;

        public WorkItem this[int index]
        {
            get
            {
                if (!read.TryGetValue(ids[index], out var workItem))
                {
                    // The whole page holding this index is read at once.
                    var pageStart = index / Math.Max(1, PageSize) * Math.Max(1, PageSize);
                    foreach (var id in ids.Skip(pageStart).Take(Math.Max(1, PageSize)).Where(id => !read.ContainsKey(id)))
                    {
                        read[id] = store.GetWorkItem(id);
                    }

                    workItem = read[ids[index]];
                }

                return workItem;
            }
        }

        public IEnumerator<WorkItem> GetEnumerator()
        {
            for (var index = 0; index < ids.Count; index++)
            {
                yield return this[index];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Proxy
{
    /// <summary>Settings of the work item tracking service of a collection.</summary>
    public class ClientService
    {
        private readonly TfsHttp http;

        internal ClientService(TfsHttp http)
        {
            this.http = http;
        }

        /// <summary>The largest attachment the server takes, in bytes (GET _apis/wit/attachmentSettings).</summary>
        public long MaxAttachmentSize => (long)http.Get("_apis/wit/attachmentSettings")["maxAttachmentSize"];
    }
}

namespace Microsoft.TeamFoundation.Client
{
    public interface ICancelableAsyncResult : IAsyncResult
    {
        void Cancel();
    }
}
