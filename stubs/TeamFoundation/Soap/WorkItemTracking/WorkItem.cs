// Stands in for Microsoft.TeamFoundation.WorkItemTracking.Client (TFS client object model, not served here): a work
// item with its fields, links, attachments and revisions. Reading, saving (JSON patch), attachment upload and
// revisions go to the server's work item tracking REST API ({collection}/_apis/wit/...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.TeamFoundation.Client;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public enum FieldStatus
    {
        Valid,
        InvalidEmpty,
        InvalidListValue,
        InvalidType,
    }

    /// <summary>A field of a work item (or of one of its revisions).</summary>
    public class Field
    {
        private readonly WorkItem workItem;
        private object value;
        private bool invalidType;

        internal Field(WorkItem workItem, FieldDefinition definition, object originalValue)
        {
            this.workItem = workItem;
            FieldDefinition = definition;
            OriginalValue = originalValue;
            value = originalValue;
        }

        public FieldDefinition FieldDefinition { get; }

        public string Name => FieldDefinition.Name;

        public string ReferenceName => FieldDefinition.ReferenceName;

        public AllowedValuesCollection AllowedValues => FieldDefinition.AllowedValues;

        public object OriginalValue { get; private set; }

        /// <summary>
        /// Setting converts the value to the field's type; a value that does not convert makes the field invalid. An unset
        /// text field reads as "".
        /// </summary>
        public object Value
        {
            get => value ?? (FieldDefinition.SystemType == typeof(string) ? string.Empty : null);
            set
            {
                if (workItem == null || workItem.IsReadOnly)
                {
                    throw new InvalidOperationException($"The field '{ReferenceName}' of a revision cannot be changed.");
                }

                try
                {
                    this.value = FieldDefinition.Convert(value);
                    invalidType = false;
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
                {
                    this.value = value;
                    invalidType = true;
                }
            }
        }

        public bool IsDirty => invalidType || !Equals(value, OriginalValue);

        /// <summary>
        /// Only the definition's ReadOnly flag counts here. The real Field can also become
        /// non-editable through the work item type's rules, such as READONLY or FROZEN for the
        /// current state.
        /// </summary>
        public bool IsEditable => !FieldDefinition.ReadOnly;

        /// <summary>The value, or the default the server gives the field when it has none.</summary>
        public object ValueWithServerDefault => value ?? (FieldDefinition.DefaultValue == null ? null : FieldDefinition.Convert(FieldDefinition.DefaultValue));

        public FieldStatus Status
        {
            get
            {
                if (invalidType)
                {
                    return FieldStatus.InvalidType;
                }

                var text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                if (FieldDefinition.IsRequired && string.IsNullOrEmpty(text))
                {
                    return FieldStatus.InvalidEmpty;
                }

                if (!string.IsNullOrEmpty(text) && !FieldDefinition.IsIdentity && AllowedValues.Count > 0
                    && !AllowedValues.Any(allowed => string.Equals(allowed, text, StringComparison.OrdinalIgnoreCase)))
                {
                    return FieldStatus.InvalidListValue;
                }

                return FieldStatus.Valid;
            }
        }

        internal void Accept()
        {
            OriginalValue = value;
            invalidType = false;
        }

        public override string ToString() => ReferenceName + " = " + value;
    }

    public class FieldCollection : IEnumerable<Field>
    {
        private readonly List<Field> fields;

        internal FieldCollection(IEnumerable<Field> fields)
        {
            this.fields = fields.ToList();
        }

        public int Count => fields.Count;

        /// <summary>By reference name or by name; null when the work item has no such field.</summary>
        public Field this[string name] => fields.FirstOrDefault(field => string.Equals(field.ReferenceName, name, StringComparison.OrdinalIgnoreCase))
                                          ?? fields.FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// An unknown name gives null through the indexer here, so Contains only tests for null.
        /// The real FieldCollection indexer throws FieldDefinitionNotExistException for such a name
        /// instead.
        /// </summary>
        public bool Contains(string name) => this[name] != null;

        public IEnumerator<Field> GetEnumerator() => fields.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Link
    {
        /// <summary>Position among the server's relations of the work item; -1 until saved.</summary>
        internal int ServerIndex { get; set; } = -1;

        internal abstract JObject ToRelation(WorkItemStore store);

        internal string Key(WorkItemStore store)
        {
            var relation = ToRelation(store);
            return (string)relation["rel"] + "|" + ((string)relation["url"])?.ToLowerInvariant();
        }
    }

    public class Hyperlink : Link
    {
        public Hyperlink(string location)
        {
            Location = location;
        }

        public string Location { get; }

        internal override JObject ToRelation(WorkItemStore store) => new JObject { ["rel"] = "Hyperlink", ["url"] = Location };
    }

    public class RegisteredLinkType
    {
        public RegisteredLinkType(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>A link to an artifact of another tool, e.g. a changeset (vstfs:///VersionControl/Changeset/42).</summary>
    public class ExternalLink : Link
    {
        public ExternalLink(RegisteredLinkType linkType, string artifactUri)
        {
            LinkTypeEnd = linkType;
            LinkedArtifactUri = artifactUri;
        }

        public RegisteredLinkType LinkTypeEnd { get; }

        public string LinkedArtifactUri { get; }

        internal override JObject ToRelation(WorkItemStore store) => new JObject
        {
            ["rel"] = "ArtifactLink",
            ["url"] = LinkedArtifactUri,
            ["attributes"] = new JObject { ["name"] = LinkTypeEnd?.Name },
        };
    }

    /// <summary>A link to another work item through one end of a link type.</summary>
    public class RelatedLink : Link
    {
        public RelatedLink(WorkItemLinkTypeEnd linkTypeEnd, int relatedWorkItemId)
        {
            LinkTypeEnd = linkTypeEnd ?? throw new ArgumentNullException(nameof(linkTypeEnd));
            RelatedWorkItemId = relatedWorkItemId;
        }

        public WorkItemLinkTypeEnd LinkTypeEnd { get; }

        public int RelatedWorkItemId { get; }

        internal override JObject ToRelation(WorkItemStore store) => new JObject
        {
            ["rel"] = LinkTypeEnd.ImmutableName,
            ["url"] = store.Http.BaseUri.AbsoluteUri.TrimEnd('/') + "/_apis/wit/workItems/" + RelatedWorkItemId,
        };
    }

    /// <summary>The links of a work item; add or remove, then save the work item.</summary>
    public class LinkCollection : Collection<Link>
    {
        internal LinkCollection(IEnumerable<Link> links) : base(links.ToList())
        {
        }
    }

    /// <summary>A file attached to a work item: a local file until saved, then the server's attachment.</summary>
    public class Attachment
    {
        public Attachment(string path) : this(path, null)
        {
        }

        public Attachment(string path, string comment)
        {
            LocalPath = Path.GetFullPath(path);
            Name = Path.GetFileName(path);
            Length = new FileInfo(LocalPath).Length;
            Comment = comment;
        }

        internal Attachment(JObject relation, int serverIndex)
        {
            ServerIndex = serverIndex;
            var attributes = relation["attributes"] as JObject ?? new JObject();
            Uri = new Uri((string)relation["url"]);
            Guid.TryParse(Uri.Segments.Last().TrimEnd('/'), out var fileGuid);
            FileGuid = fileGuid;
            Name = (string)attributes["name"] ?? QueryValue(Uri, "fileName") ?? FileGuid.ToString();
            Length = (long?)attributes["resourceSize"] ?? 0;
            Id = (int?)attributes["id"] ?? 0;
            Comment = (string)attributes["comment"];
        }

        public string Name { get; }

        public long Length { get; }

        public string Comment { get; }

        /// <summary>Where the server serves the file; null until the work item is saved.</summary>
        public Uri Uri { get; }

        public int Id { get; }

        public Guid FileGuid { get; }

        public bool IsSaved => ServerIndex >= 0;

        internal string LocalPath { get; }

        internal int ServerIndex { get; } = -1;

        private static string QueryValue(Uri uri, string name)
        {
            return uri.Query.TrimStart('?').Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2 && string.Equals(pair[0], name, StringComparison.OrdinalIgnoreCase))
                .Select(pair => Uri.UnescapeDataString(pair[1])).FirstOrDefault();
        }

        internal JObject ToRelation() => new JObject
        {
            ["rel"] = "AttachedFile",
            ["url"] = Uri?.AbsoluteUri,
            ["attributes"] = new JObject { ["name"] = Name, ["comment"] = Comment ?? string.Empty },
        };

        public override string ToString() => Name;
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> attachments;

        internal AttachmentCollection(IEnumerable<Attachment> attachments)
        {
            this.attachments = attachments.ToList();
        }

        public int Count => attachments.Count;

        public int Add(Attachment attachment)
        {
            attachments.Add(attachment ?? throw new ArgumentNullException(nameof(attachment)));
            return attachments.Count - 1;
        }

        /// <summary>The work item keeps one collection for its life: reading it again refills it.</summary>
        internal void Reset(IEnumerable<Attachment> loaded)
        {
            attachments.Clear();
            attachments.AddRange(loaded);
        }

        public IEnumerator<Attachment> GetEnumerator() => attachments.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One revision of a work item: the values its fields had then.</summary>
    public class Revision
    {
        internal Revision(WorkItem workItem, int index, FieldCollection fields)
        {
            WorkItem = workItem;
            Index = index;
            Fields = fields;
        }

        public WorkItem WorkItem { get; }

        public int Index { get; }

        public FieldCollection Fields { get; }
    }

    public class RevisionCollection : IEnumerable<Revision>
    {
        private readonly List<Revision> revisions;

        internal RevisionCollection(IEnumerable<Revision> revisions)
        {
            this.revisions = revisions.ToList();
        }

        public IEnumerator<Revision> GetEnumerator() => revisions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A work item: new (built from a work item type, created on the first Save) or read from the server. Changes to
    /// fields, links and attachments stay local until Save sends them as one JSON patch.
    /// </summary>
    public class WorkItem
    {
        private static readonly HashSet<string> ImpliedFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System.Id", "System.Rev", "System.TeamProject", "System.WorkItemType", "System.ChangedDate", "System.CreatedDate",
            "System.AuthorizedDate", "System.RevisedDate", "System.Watermark", "System.AreaId", "System.IterationId", "System.NodeName",
        };

        private WorkItemType type;
        private FieldCollection fields;
        private LinkCollection links;
        private AttachmentCollection attachments;
        private List<Link> savedLinks = new List<Link>();
        private RevisionCollection revisions;

        public WorkItem(WorkItemType type)
        {
            this.type = type ?? throw new ArgumentNullException(nameof(type));
            Store = type.Store;
            fields = new FieldCollection(type.FieldDefinitions.Select(definition => new Field(this, definition, null)));
            foreach (var field in fields.Where(field => field.FieldDefinition.DefaultValue != null))
            {
                field.Value = field.FieldDefinition.DefaultValue;
            }

            SetIfPresent("System.TeamProject", type.Project.Name);
            SetIfPresent("System.WorkItemType", type.Name);
            if (string.IsNullOrEmpty(fields["System.State"]?.Value as string) && type.InitialState != null)
            {
                SetIfPresent("System.State", type.InitialState);
            }

            links = new LinkCollection(Enumerable.Empty<Link>());
            attachments = new AttachmentCollection(Enumerable.Empty<Attachment>());
        }

        internal WorkItem(WorkItemStore store, JObject workItem)
        {
            Store = store;
            Load(workItem);
        }

        public WorkItemStore Store { get; }

        public int Id { get; private set; }

        public bool IsNew => Id == 0;

        internal bool IsReadOnly { get; private set; }

        public WorkItemType Type => type;

        public Project Project => type.Project;

        public FieldCollection Fields => fields;

        public LinkCollection Links => links;

        public AttachmentCollection Attachments => attachments;

        public int ExternalLinkCount => links.OfType<ExternalLink>().Count();

        public int Revision => (int?)fields["System.Rev"]?.Value ?? 0;

        public string State => fields["System.State"]?.Value as string;

        public DateTime ChangedDate => (DateTime?)fields["System.ChangedDate"]?.Value ?? DateTime.MinValue;

        /// <summary>The comment of the revision being made (read back: of the last revision).</summary>
        public string History
        {
            get => fields["System.History"]?.Value as string;
            set => (fields["System.History"] ?? throw new FieldDefinitionNotExistException("TF26026: The field 'System.History' does not exist.")).Value = value;
        }

        /// <summary>All revisions, oldest first, read from the server on first use.</summary>
        public RevisionCollection Revisions => revisions ?? (revisions = IsNew
            ? new RevisionCollection(Enumerable.Empty<Revision>())
            : new RevisionCollection(Store.ReadRevisions(Id).OfType<JObject>().Select((revision, index) =>
                new Microsoft.TeamFoundation.WorkItemTracking.Client.Revision(this, index, new FieldCollection(ReadFields(revision).Select(pair => new Field(null, pair.Key, pair.Value)))))));

        public bool IsDirty => IsNew || fields.Any(field => field.IsDirty)
                                     || links.Any(link => link.ServerIndex < 0) || savedLinks.Any(link => !links.Contains(link))
                                     || attachments.Any(attachment => !attachment.IsSaved);

        /// <summary>The fields that are not valid now (empty but required, not an allowed value, not of the field's type).</summary>
        public ArrayList Validate()
        {
            return new ArrayList(fields.Where(field => field.Status != FieldStatus.Valid).ToList());
        }

        public bool IsValid() => Validate().Count == 0;

        public void Save() => Save(SaveFlags.None);

        /// <summary>
        /// Sends the changes; a new work item is created. When the item changed on the server since it was read, the save
        /// fails, unless MergeAll is given and none of the changed fields was changed on the server too.
        /// </summary>
        public void Save(SaveFlags saveFlags)
        {
            // Nothing changed: nothing is sent (no new revision).
            if (!IsDirty)
            {
                return;
            }

            var invalid = Validate();
            if (invalid.Count > 0)
            {
                // Invalid fields throw a plain TeamFoundationServerException here. The real client
                // throws its ValidationException for TF237124, so a catch of that type does not
                // see this failure.
                throw new TeamFoundationServerException("TF237124: Work Item is not ready to save: "
                    + string.Join(", ", invalid.Cast<Field>().Select(field => $"{field.ReferenceName} ({field.Status})")));
            }

            var patch = new JArray();
            JObject current = null;
            if (!IsNew)
            {
                current = Store.Read(Id);
                CheckConcurrency(current, saveFlags);
                AddRemovals(patch, current);
            }

            foreach (var field in fields.Where(field => field.IsDirty
                                                         && !field.FieldDefinition.ReadOnly && !ImpliedFields.Contains(field.ReferenceName)))
            {
                patch.Add(field.Value == null
                    ? new JObject { ["op"] = "remove", ["path"] = "/fields/" + field.ReferenceName }
                    : new JObject { ["op"] = "add", ["path"] = "/fields/" + field.ReferenceName, ["value"] = ToJson(field.Value) });
            }

            foreach (var link in links.Where(link => link.ServerIndex < 0))
            {
                patch.Add(new JObject { ["op"] = "add", ["path"] = "/relations/-", ["value"] = link.ToRelation(Store) });
            }

            foreach (var attachment in attachments.Where(attachment => !attachment.IsSaved))
            {
                patch.Add(new JObject { ["op"] = "add", ["path"] = "/relations/-", ["value"] = Upload(attachment) });
            }

            var uri = IsNew
                ? Store.Http.BuildUri($"{TfsHttp.Escape(Project.Name)}/_apis/wit/workitems/${TfsHttp.Escape(type.Name)}")
                : Store.Http.BuildUri("_apis/wit/workitems/" + Id);
            var saved = Store.Http.Send(IsNew ? HttpMethod.Post : new HttpMethod("PATCH"), uri, patch, "application/json-patch+json");
            Load(Store.Read((int)saved["id"]));
        }

        /// <summary>Reads the work item again from the server; local changes are dropped.</summary>
        public void SyncToLatest()
        {
            if (!IsNew)
            {
                Load(Store.Read(Id));
            }
        }

        private void CheckConcurrency(JObject current, SaveFlags saveFlags)
        {
            if ((int?)current["rev"] == Revision)
            {
                return;
            }

            var serverFields = ReadFields(current).ToDictionary(pair => pair.Key.ReferenceName, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            var conflicts = fields.Where(field => field.IsDirty && !ImpliedFields.Contains(field.ReferenceName))
                .Where(field => !Equals(serverFields.TryGetValue(field.ReferenceName, out var serverValue) ? serverValue : null, field.OriginalValue))
                .ToList();
            if (saveFlags != SaveFlags.MergeAll || conflicts.Count > 0)
            {
                throw new ItemAlreadyUpdatedOnServerException($"TF237079: Work item {Id} has been changed by someone else since it was read (revision {Revision}, now {(int?)current["rev"]}).");
            }
        }

        /// <summary>Removes the links taken away locally, found by position among the server's relations now.</summary>
        private void AddRemovals(JArray patch, JObject current)
        {
            var serverRelations = ((current["relations"] as JArray) ?? new JArray()).OfType<JObject>()
                .Select(relation => (string)relation["rel"] + "|" + ((string)relation["url"])?.ToLowerInvariant()).ToList();
            var removedKeys = savedLinks.Where(link => !links.Contains(link)).Select(link => link.Key(Store));
            foreach (var index in removedKeys.Select(key => serverRelations.IndexOf(key)).Where(index => index >= 0).Distinct().OrderByDescending(index => index))
            {
                patch.Add(new JObject { ["op"] = "remove", ["path"] = "/relations/" + index });
            }
        }

        /// <summary>Uploads the file (POST _apis/wit/attachments) and gives the relation that attaches it.</summary>
        private JObject Upload(Attachment attachment)
        {
            var content = new ByteArrayContent(File.ReadAllBytes(attachment.LocalPath));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            var uri = Store.Http.BuildUri(TfsHttp.Escape(Project.Name) + "/_apis/wit/attachments", TfsHttp.Q("fileName", attachment.Name));
            var reference = JObject.Parse(System.Text.Encoding.UTF8.GetString(Store.Http.SendRaw(HttpMethod.Post, uri, content)));
            var relation = attachment.ToRelation();
            relation["url"] = reference["url"];
            return relation;
        }

        private void Load(JObject workItem)
        {
            Id = (int)workItem["id"];
            var values = (workItem["fields"] as JObject) ?? new JObject();
            var project = Store.Projects[(string)values["System.TeamProject"]];
            type = project.WorkItemTypes[(string)values["System.WorkItemType"]];
            fields = new FieldCollection(ReadFields(workItem).Select(pair => new Field(this, pair.Key, pair.Value)));

            var relations = ((workItem["relations"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
            var loadedLinks = new List<Link>();
            var loadedAttachments = new List<Attachment>();
            for (var index = 0; index < relations.Count; index++)
            {
                var relation = relations[index];
                var rel = (string)relation["rel"];
                var url = (string)relation["url"];
                Link link;
                switch (rel)
                {
                    case "AttachedFile":
                        loadedAttachments.Add(new Attachment(relation, index));
                        continue;
                    case "Hyperlink":
                        link = new Hyperlink(url);
                        break;
                    case "ArtifactLink":
                        link = new ExternalLink(new RegisteredLinkType((string)relation["attributes"]?["name"]), url);
                        break;
                    default:
                        var end = Store.WorkItemLinkTypes.FindEnd(rel);
                        if (end == null || !int.TryParse(url?.Substring(url.LastIndexOf('/') + 1), out var relatedId))
                        {
                            continue;
                        }

                        link = new RelatedLink(end, relatedId);
                        break;
                }

                link.ServerIndex = index;
                loadedLinks.Add(link);
            }

            // Links and Attachments stay the same collections for the work item's life (callers keep them).
            links = links ?? new LinkCollection(Enumerable.Empty<Link>());
            links.Clear();
            loadedLinks.ForEach(links.Add);
            savedLinks = loadedLinks;
            attachments = attachments ?? new AttachmentCollection(Enumerable.Empty<Attachment>());
            attachments.Reset(loadedAttachments);
            revisions = null;
        }

        /// <summary>The fields of the type with the values of this JSON (work item or revision), plus any other field it carries.</summary>
        private IEnumerable<KeyValuePair<FieldDefinition, object>> ReadFields(JObject workItem)
        {
            var values = (workItem["fields"] as JObject) ?? new JObject();
            if (values["System.Rev"] == null && workItem["rev"] != null)
            {
                values["System.Rev"] = workItem["rev"];
            }

            var definitions = type.FieldDefinitions.ToList();
            foreach (var extra in values.Properties().Where(property => !definitions.Any(definition => string.Equals(definition.ReferenceName, property.Name, StringComparison.OrdinalIgnoreCase))))
            {
                definitions.Add(Store.FindFieldDefinition(extra.Name) ?? new FieldDefinition(new JObject { ["referenceName"] = extra.Name, ["type"] = extra.Value.Type == JTokenType.Integer ? "integer" : "string" }, null));
            }

            return definitions.Select(definition => new KeyValuePair<FieldDefinition, object>(definition, definition.Convert(values[definition.ReferenceName])));
        }

        private void SetIfPresent(string referenceName, object value)
        {
            var field = fields[referenceName];
            if (field != null)
            {
                field.Value = value;
            }
        }

        private static JToken ToJson(object value)
        {
            return value is DateTime date ? new JValue(date.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)) : JToken.FromObject(value);
        }

        public override string ToString() => $"{type?.Name} {Id}";
    }
}
