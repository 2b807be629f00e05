// Stands in for a TFS / Azure DevOps server: work items in memory (create and update by JSON patch, revisions,
// relations, attachments, comments, deletion) at the work item tracking REST paths.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TfsServer
{
    public partial class TfsStandIn
    {
        /// <summary>
        /// Keeps work items in memory and serves them at the work item tracking REST paths. Creates
        /// and updates run each JSON patch through Apply onto copied fields and relations, then
        /// Commit stamps the system fields and appends a revision. MirrorLinks then writes the
        /// opposite end of each added or removed work item link as a new revision on the other
        /// item.
        /// </summary>
        private readonly Dictionary<int, StoredWorkItem> workItems = new Dictionary<int, StoredWorkItem>();
        private readonly Dictionary<Guid, StoredAttachment> attachments = new Dictionary<Guid, StoredAttachment>();
        private int nextWorkItemId = 1;
        private long nextAttachmentRelationId = 1;
        private DateTime lastStamp = DateTime.MinValue;

        public IReadOnlyDictionary<int, StoredWorkItem> WorkItems => workItems;

        /// <summary>The time of a change: whole seconds (as clients round-trip dates through text), never the same twice.</summary>
        public DateTime NextStamp()
        {
            var now = DateTime.UtcNow;
            now = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            lastStamp = now > lastStamp ? now : lastStamp.AddSeconds(1);
            return lastStamp;
        }

        private void LoadState()
        {
            foreach (var seed in (Data["workItems"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var project = FindProject((string)seed["project"]) ?? throw new InvalidOperationException("unknown project in seed: " + seed["project"]);
                var patch = new JArray(((JObject)seed["fields"]).Properties().Select(p => new JObject { ["op"] = "add", ["path"] = "/fields/" + p.Name, ["value"] = p.Value }));
                CreateWorkItem(project, (string)seed["type"], patch, FindUserForCredentials((string)seed["createdBy"]));
            }
        }

        protected void RegisterWorkItemRoutes()
        {
            // Only relations and all are read from $expand here, unlike the service, which also
            // takes fields and links, the latter adding a _links object that this reply never
            // carries.
            Map("GET", "{project}/_apis/wit/workitems/(?<id>\\d+)", r => WorkItemReply(r, Get(r), r.Query("$expand")));
            // Every listed id must exist or the whole call fails with 404. The service's
            // errorPolicy=omit, which gives null for a missing item, and its fields and asOf query
            // options are not read here.
            Map("GET", "{project}/_apis/wit/workitems", r => Reply.List((r.Query("ids") ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => WorkItemReply(r, Get(int.Parse(id)), r.Query("$expand")))));
            Map("POST", "{project}/_apis/wit/workitems/\\$(?<type>[^/]+)", r => WorkItemReply(r,
                CreateWorkItem(r.Project ?? throw new ServerError(400, "A project is required to create a work item."), r["type"], (JArray)r.BodyJson, r.User, r.QueryBool("validateOnly"), r.QueryBool("bypassRules")),
                r.Query("$expand")));
            Map("PATCH", "{project}/_apis/wit/workitems/(?<id>\\d+)", r => WorkItemReply(r, UpdateWorkItem(Get(r), (JArray)r.BodyJson, r.User, r.QueryBool("validateOnly"), r.QueryBool("bypassRules")), r.Query("$expand")));
            Map("DELETE", "{project}/_apis/wit/workitems/(?<id>\\d+)", r => DeleteWorkItem(r, Get(r), r.QueryBool("destroy")));
            Map("GET", "{project}/_apis/wit/workitems/(?<id>\\d+)/revisions", r =>
            {
                var item = Get(r);
                var skip = r.QueryInt("$skip") ?? 0;
                var top = r.QueryInt("$top") ?? 200;
                return Reply.List(Enumerable.Range(0, item.Revisions.Count).Skip(skip).Take(top).Select(index => RevisionReply(r, item, index, r.Query("$expand"))));
            });
            Map("GET", "{project}/_apis/wit/workitems/(?<id>\\d+)/comments", CommentsReply);
            Map("POST", "{project}/_apis/wit/workitems/(?<id>\\d+)/comments", r =>
            {
                var item = Get(r);
                var text = (string)r.BodyJson?["text"] ?? throw new ServerError(400, "The comment text is missing.");
                UpdateWorkItem(item, new JArray(new JObject { ["op"] = "add", ["path"] = "/fields/System.History", ["value"] = text }), r.User, false);
                return NewCommentJson(r, item, item.Comments.Last());
            });
            Map("POST", "{project}/_apis/wit/attachments", r =>
            {
                var id = Guid.NewGuid();
                var name = r.Query("fileName") ?? "attachment";
                attachments[id] = new StoredAttachment(id, name, r.Body);
                return new JObject { ["id"] = id, ["url"] = $"{r.CollectionUrl}/_apis/wit/attachments/{id}?fileName={Uri.EscapeDataString(name)}" };
            });
            Map("GET", "{project}/_apis/wit/attachments/(?<id>[0-9a-fA-F-]{36})", r =>
            {
                if (!attachments.TryGetValue(Guid.Parse(r["id"]), out var attachment))
                {
                    throw new ServerError(404, $"TF401020: The attachment {r["id"]} does not exist.");
                }

                var reply = new Reply(200, "application/octet-stream", attachment.Content);
                reply.Headers["Content-Disposition"] = "attachment; filename=\"" + (r.Query("fileName") ?? attachment.Name) + "\"";
                return reply;
            });
            Map("DELETE", "{project}/_apis/test/testcases/(?<id>\\d+)", r => DeleteWorkItem(r, Get(r), true));
            Map("DELETE", "{project}/_apis/test/plans/(?<id>\\d+)", r => DeleteWorkItem(r, Get(r), true));
        }

        private StoredWorkItem Get(Request r) => Get(int.Parse(r["id"]));

        public StoredWorkItem Get(int id)
        {
            if (!workItems.TryGetValue(id, out var item) || item.Deleted)
            {
                throw new ServerError(404, $"TF401232: Work item {id} does not exist, or you do not have permissions to read it.");
            }

            return item;
        }

        public StoredWorkItem CreateWorkItem(JObject project, string typeName, JArray patch, JObject user, bool validateOnly = false, bool bypassRules = false)
        {
            var type = FindWorkItemType(typeName) ?? throw new ServerError(404, $"TF201036: The work item type {typeName} does not exist in project {project["name"]}.");
            var stamp = NextStamp();
            var fields = new JObject
            {
                ["System.AreaPath"] = project["name"],
                ["System.TeamProject"] = project["name"],
                ["System.IterationPath"] = project["name"],
                ["System.WorkItemType"] = type["name"],
                ["System.State"] = type["states"][0],
                ["System.Reason"] = "New",
                ["System.CreatedDate"] = stamp,
                ["System.CreatedBy"] = IdentityJson(user),
            };
            var item = new StoredWorkItem(validateOnly ? 0 : nextWorkItemId, project, type);
            Apply(item, fields, item.Relations, patch, user, true, bypassRules);
            Commit(item, fields, user, stamp);
            if (!validateOnly)
            {
                workItems[nextWorkItemId++] = item;
                MirrorLinks(item, new JArray(), user);
            }

            return item;
        }

        public StoredWorkItem UpdateWorkItem(StoredWorkItem item, JArray patch, JObject user, bool validateOnly, bool bypassRules = false)
        {
            var fields = (JObject)item.Fields.DeepClone();
            fields.Remove("System.History");
            var relations = (JArray)item.Relations.DeepClone();
            Apply(item, fields, relations, patch, user, false, bypassRules);
            if (validateOnly)
            {
                return item;
            }

            var before = item.Relations;
            item.Relations = relations;
            Commit(item, fields, user, NextStamp());
            MirrorLinks(item, before, user);
            return item;
        }

        /// <summary>A work item link stands at both ends: the link types added to or removed from the item are added to
        /// or removed from the other end as their opposite type (Parent / Child, Related / Related), a new revision there.</summary>
        private void MirrorLinks(StoredWorkItem item, JArray before, JObject user)
        {
            IEnumerable<(string Rel, int Target)> Links(JArray relations) => relations.OfType<JObject>()
                .Where(r => (string)FindRelationType((string)r["rel"])?["attributes"]?["usage"] == "workItemLink")
                .Select(r => ((string)FindRelationType((string)r["rel"])["attributes"]["oppositeEndReferenceName"], ParseWorkItemId((string)r["url"]).Value));
            var added = Links(item.Relations).Except(Links(before)).Select(l => (l, true));
            var removed = Links(before).Except(Links(item.Relations)).Select(l => (l, false));
            foreach (var change in added.Concat(removed).GroupBy(c => c.Item1.Target))
            {
                var other = Get(change.Key);
                var relations = (JArray)other.Relations.DeepClone();
                foreach (var ((rel, _), add) in change)
                {
                    var existing = relations.OfType<JObject>().FirstOrDefault(r => (string)r["rel"] == rel && ParseWorkItemId((string)r["url"]) == item.Id);
                    if (add && existing == null)
                    {
                        relations.Add(new JObject { ["rel"] = rel, ["url"] = $"{CollectionUrl}/{item.Project["id"]}/_apis/wit/workItems/{item.Id}", ["attributes"] = new JObject { ["authorizedDate"] = lastStamp } });
                    }
                    else if (!add)
                    {
                        existing?.Remove();
                    }
                }

                var fields = (JObject)other.Fields.DeepClone();
                fields.Remove("System.History");
                other.Relations = relations;
                Commit(other, fields, user, NextStamp());
            }
        }

        private object DeleteWorkItem(Request r, StoredWorkItem item, bool destroy)
        {
            item.Deleted = true;
            if (destroy)
            {
                workItems.Remove(item.Id);
            }

            return new JObject { ["id"] = item.Id, ["deletedBy"] = r.User["displayName"], ["deletedDate"] = NextStamp(), ["url"] = $"{r.CollectionUrl}/_apis/wit/recyclebin/{item.Id}" };
        }

        /// <summary>Applies the JSON patch operations to copies of the fields and relations, checking each value.</summary>
        private void Apply(StoredWorkItem item, JObject fields, JArray relations, JArray patch, JObject user, bool creating, bool bypassRules)
        {
            if (patch == null)
            {
                throw new ServerError(400, "VS402879: The request body is empty; a JSON patch document is expected.");
            }

            var oldState = (string)fields["System.State"];
            foreach (var operation in patch.OfType<JObject>())
            {
                var op = ((string)operation["op"] ?? string.Empty).ToLowerInvariant();
                var path = (string)operation["path"] ?? string.Empty;
                var value = operation["value"];
                if (path.StartsWith("/fields/", StringComparison.OrdinalIgnoreCase))
                {
                    var name = path.Substring("/fields/".Length);
                    var field = FindField(name) ?? throw new ServerError(400, $"TF51535: Cannot find field {name}.");
                    var reference = (string)field["referenceName"];
                    if (op == "remove" || value == null || value.Type == JTokenType.Null)
                    {
                        fields.Remove(reference);
                    }
                    else if (op == "add" || op == "replace")
                    {
                        CheckFieldOfType(item.Type, reference);
                        if ((bool?)field["readOnly"] == true && !bypassRules)
                        {
                            throw new ServerError(400, $"TF401326: Invalid field status 'ReadOnly' for field '{reference}'.");
                        }

                        var normalized = NormalizeFieldValue(item, field, value);
                        if (normalized == null)
                        {
                            fields.Remove(reference);
                        }
                        else
                        {
                            fields[reference] = normalized;
                        }
                    }
                    else if (op == "test")
                    {
                        if (!JToken.DeepEquals(fields[reference], value))
                        {
                            throw new ServerError(412, $"VS403691: The value of field {reference} does not match the test operation.");
                        }
                    }
                }
                else if (path.StartsWith("/relations", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyRelation(item, relations, op, path, value);
                }
                else if (path.Equals("/rev", StringComparison.OrdinalIgnoreCase) && op == "test")
                {
                    if ((int)value != item.Revisions.Count)
                    {
                        throw new ServerError(412, $"VS403691: The work item {item.Id} has been changed since revision {value}.");
                    }
                }
                else
                {
                    throw new ServerError(400, $"VS403691: The path {path} is not supported in a work item patch.");
                }
            }

            CheckState(item, fields, creating ? null : oldState);
        }

        private void ApplyRelation(StoredWorkItem item, JArray relations, string op, string path, JToken value)
        {
            var rest = path.Substring("/relations".Length).Trim('/');
            if (op == "add" && (rest == "-" || rest == string.Empty))
            {
                var relation = (JObject)value ?? throw new ServerError(400, "A relation needs a value.");
                var rel = (string)relation["rel"];
                var url = (string)relation["url"];
                if (string.IsNullOrEmpty(rel) || string.IsNullOrEmpty(url))
                {
                    throw new ServerError(400, "VS402316: A relation needs both rel and url.");
                }

                var attributes = relation["attributes"] as JObject ?? new JObject();
                var relationType = FindRelationType(rel) ?? throw new ServerError(400, $"VS402316: The relation type {rel} does not exist.");
                if ((string)relationType["attributes"]["usage"] == "workItemLink")
                {
                    var targetId = ParseWorkItemId(url) ?? throw new ServerError(400, $"VS402320: {url} is not a work item URL.");
                    Get(targetId);
                    if (targetId == item.Id)
                    {
                        throw new ServerError(400, "VS402323: A work item cannot be linked to itself.");
                    }

                    if (relations.OfType<JObject>().Any(existing => (string)existing["rel"] == rel && ParseWorkItemId((string)existing["url"]) == targetId))
                    {
                        throw new ServerError(400, $"TF201035: The link {rel} to work item {targetId} already exists.");
                    }
                }
                else if (rel == "AttachedFile")
                {
                    var attachmentId = ParseGuid(url);
                    if (attachmentId == null || !attachments.TryGetValue(attachmentId.Value, out var attachment))
                    {
                        throw new ServerError(400, $"TF401020: The attachment {url} does not exist.");
                    }

                    attributes["name"] = attributes["name"] ?? attachment.Name;
                    attributes["resourceSize"] = attachment.Content.LongLength;
                    attributes["resourceCreatedDate"] = attachment.Created;
                    attributes["id"] = nextAttachmentRelationId++;
                }

                attributes["authorizedDate"] = lastStamp;
                relations.Add(new JObject { ["rel"] = rel, ["url"] = url, ["attributes"] = attributes });
                return;
            }

            if (!int.TryParse(rest.Split('/')[0], out var index) || index < 0 || index >= relations.Count)
            {
                throw new ServerError(400, $"VS403691: The relation path {path} does not name an existing relation.");
            }

            if (op == "remove")
            {
                relations.RemoveAt(index);
            }
            else if (op == "replace" && value is JObject replacement)
            {
                var target = (JObject)relations[index];
                var inner = rest.Contains("/") ? rest.Substring(rest.IndexOf('/') + 1) : string.Empty;
                if (inner.StartsWith("attributes/"))
                {
                    ((JObject)target["attributes"])[inner.Substring("attributes/".Length)] = replacement;
                }
                else
                {
                    target["attributes"] = replacement["attributes"] ?? target["attributes"];
                }
            }
            else if (op == "replace" && rest.Contains("/attributes/"))
            {
                ((JObject)relations[index]["attributes"])[rest.Substring(rest.IndexOf("/attributes/") + "/attributes/".Length)] = value;
            }
            else
            {
                throw new ServerError(400, $"VS403691: The operation {op} on {path} is not supported.");
            }
        }

        private void CheckState(StoredWorkItem item, JObject fields, string oldState)
        {
            var states = ((JArray)item.Type["states"]).Select(s => (string)s).ToList();
            var state = (string)fields["System.State"];
            if (!states.Contains(state))
            {
                throw new ServerError(400, $"TF401320: Rule Error for field State. Error code: Required, HasValues, LimitedToValues. The value '{state}' is not allowed.");
            }

            if (oldState != null && oldState != state)
            {
                var allowed = item.Type["transitions"]?[oldState] as JArray;
                if (allowed != null && !allowed.Any(s => (string)s == state))
                {
                    throw new ServerError(400, $"TF401320: Rule Error for field State. The transition from '{oldState}' to '{state}' is not allowed.");
                }
            }

            foreach (var path in new[] { "System.AreaPath", "System.IterationPath" })
            {
                var value = (string)fields[path];
                var group = path == "System.AreaPath" ? "areas" : "iterations";
                if (value != null && !TreePaths(item.Project, group).Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    throw new ServerError(400, $"TF401347: Invalid tree name given for work item {item.Id}, field '{path}'.");
                }
            }

            foreach (var required in (item.Type["requiredFields"] as JArray ?? new JArray()).Select(f => (string)f))
            {
                if (string.IsNullOrWhiteSpace((string)fields[required]))
                {
                    throw new ServerError(400, $"TF401320: Rule Error for field {FindField(required)?["name"] ?? required}. Error code: Required, InvalidEmpty.");
                }
            }
        }

        private void CheckFieldOfType(JObject type, string reference)
        {
            if (!TypeFieldNames(type).Contains(reference, StringComparer.OrdinalIgnoreCase))
            {
                throw new ServerError(400, $"TF51535: Cannot find field {reference} on work item type {type["name"]}.");
            }
        }

        /// <summary>Turns a patch value into the stored value of the field's type: identities become identity objects,
        /// numbers and dates are parsed, allowed values are enforced.</summary>
        private JToken NormalizeFieldValue(StoredWorkItem item, JObject field, JToken value)
        {
            var reference = (string)field["referenceName"];
            var kind = (string)field["type"];
            if ((bool?)field["isIdentity"] == true)
            {
                var identity = value.Type == JTokenType.Object ? (string)value["uniqueName"] ?? (string)value["displayName"] : (string)value;
                if (string.IsNullOrWhiteSpace(identity))
                {
                    return null;
                }

                var user = FindUser(identity) ?? throw new ServerError(400, $"TF401320: Rule Error for field {field["name"]}. Error code: ValidIdentity. The identity '{identity}' is unknown.");
                return IdentityJson(user);
            }

            var allowed = AllowedValues(item.Type, field);
            var text = value.Type == JTokenType.String ? (string)value : value.ToString();
            if (allowed != null && reference != "System.State" && !allowed.Contains(text))
            {
                throw new ServerError(400, $"TF401320: Rule Error for field {field["name"]}. Error code: AllowExistingValue, HasValues, LimitedToValues. The value '{text}' is not allowed.");
            }

            try
            {
                switch (kind)
                {
                    case "integer":
                        return value.ToObject<long>();
                    case "double":
                        return value.ToObject<double>();
                    case "boolean":
                        return value.ToObject<bool>();
                    case "dateTime":
                        return value.Type == JTokenType.Date ? value.ToObject<DateTime>().ToUniversalTime() : DateTime.Parse((string)value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                throw new ServerError(400, $"TF401326: Invalid field value {value} for field {reference}.");
            }

            return new JValue(text);
        }

        private void Commit(StoredWorkItem item, JObject fields, JObject user, DateTime stamp)
        {
            var rev = item.Revisions.Count + 1;
            fields["System.Id"] = item.Id;
            fields["System.Rev"] = rev;
            fields["System.ChangedDate"] = stamp;
            fields["System.ChangedBy"] = IdentityJson(user);
            fields["System.AuthorizedDate"] = stamp;
            fields["System.RevisedDate"] = new DateTime(9999, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (item.Revisions.Count > 0)
            {
                item.Revisions.Last().Fields["System.RevisedDate"] = stamp;
            }

            var history = (string)fields["System.History"];
            if (!string.IsNullOrEmpty(history))
            {
                item.Comments.Add(new StoredComment(item.Comments.Count + 1, rev, history, user, stamp));
                fields["System.CommentCount"] = item.Comments.Count;
            }

            item.Fields = fields;
            item.Revisions.Add(new StoredRevision((JObject)fields.DeepClone(), (JArray)item.Relations.DeepClone()));
        }

        public JObject IdentityJson(JObject user)
        {
            return new JObject
            {
                ["displayName"] = user["displayName"],
                ["url"] = $"{CollectionUrl}/_apis/Identities/{user["id"]}",
                ["id"] = user["id"],
                ["uniqueName"] = user["uniqueName"],
                ["descriptor"] = user["descriptor"] ?? ("aad." + user["id"]),
            };
        }

        private JObject WorkItemReply(Request r, StoredWorkItem item, string expand)
        {
            var reply = new JObject
            {
                ["id"] = item.Id,
                ["rev"] = item.Revisions.Count,
                ["fields"] = item.Fields.DeepClone(),
                ["url"] = $"{r.ProjectUrl(item.Project)}/_apis/wit/workItems/{item.Id}",
            };
            if (IsExpanded(expand, "relations"))
            {
                reply["relations"] = item.Relations.DeepClone();
            }

            return reply;
        }

        private JObject RevisionReply(Request r, StoredWorkItem item, int index, string expand)
        {
            var revision = item.Revisions[index];
            var reply = new JObject
            {
                ["id"] = item.Id,
                ["rev"] = index + 1,
                ["fields"] = revision.Fields.DeepClone(),
                ["url"] = $"{r.ProjectUrl(item.Project)}/_apis/wit/workItems/{item.Id}/revisions/{index + 1}",
            };
            if (IsExpanded(expand, "relations"))
            {
                reply["relations"] = revision.Relations.DeepClone();
            }

            return reply;
        }

        private static bool IsExpanded(string expand, string what)
        {
            return expand != null && (expand.Equals("all", StringComparison.OrdinalIgnoreCase) || expand.Equals(what, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Comments come in two shapes: the work item comments API (api-version 7.x, paged by continuationToken)
        /// and the older revision-based one (fromRevision / $top).</summary>
        private object CommentsReply(Request r)
        {
            var item = Get(r);
            var apiVersion = r.Query("api-version") ?? string.Empty;
            var descending = "desc".Equals(r.Query("order"), StringComparison.OrdinalIgnoreCase);
            var ordered = descending ? item.Comments.AsEnumerable().Reverse().ToList() : item.Comments.ToList();
            if (apiVersion.StartsWith("5.") || apiVersion.StartsWith("4."))
            {
                var from = Math.Max(1, r.QueryInt("fromRevision") ?? 1);
                var page = ordered.Where(c => c.Number >= from).Take(r.QueryInt("$top") ?? 200).ToList();
                return new JObject
                {
                    ["totalCount"] = item.Comments.Count,
                    ["fromRevisionCount"] = ordered.Count(c => c.Number >= from),
                    ["count"] = page.Count,
                    ["comments"] = new JArray(page.Select(c => new JObject
                    {
                        ["revision"] = c.Revision,
                        ["text"] = c.Text,
                        ["revisedBy"] = IdentityJson(c.Author),
                        ["revisedDate"] = c.Date,
                        ["url"] = $"{r.ProjectUrl(item.Project)}/_apis/wit/workItems/{item.Id}/comments/{c.Revision}",
                    })),
                };
            }

            var skip = int.TryParse(r.Query("continuationToken"), out var token) ? token : 0;
            var top = r.QueryInt("$top") ?? 200;
            var slice = ordered.Skip(skip).Take(top).ToList();
            var reply = new JObject
            {
                ["totalCount"] = item.Comments.Count,
                ["count"] = slice.Count,
                ["comments"] = new JArray(slice.Select(c => NewCommentJson(r, item, c))),
            };
            if (skip + slice.Count < ordered.Count)
            {
                var baseUrl = r.Http.Url.GetLeftPart(UriPartial.Path);
                var query = System.Web.HttpUtility.ParseQueryString(r.Http.Url.Query);
                query["continuationToken"] = (skip + slice.Count).ToString();
                reply["continuationToken"] = (skip + slice.Count).ToString();
                reply["nextPage"] = baseUrl + "?" + query;
            }

            return reply;
        }

        private JObject NewCommentJson(Request r, StoredWorkItem item, StoredComment c)
        {
            return new JObject
            {
                ["workItemId"] = item.Id,
                ["id"] = c.Number,
                ["version"] = 1,
                ["text"] = c.Text,
                ["renderedText"] = c.Text,
                ["createdBy"] = IdentityJson(c.Author),
                ["createdDate"] = c.Date,
                ["modifiedBy"] = IdentityJson(c.Author),
                ["modifiedDate"] = c.Date,
                ["url"] = $"{r.ProjectUrl(item.Project)}/_apis/wit/workItems/{item.Id}/comments/{c.Number}",
            };
        }

        public static int? ParseWorkItemId(string url)
        {
            var match = System.Text.RegularExpressions.Regex.Match(url ?? string.Empty, "/workitems/(\\d+)/?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? int.Parse(match.Groups[1].Value) : (int?)null;
        }

        private static Guid? ParseGuid(string url)
        {
            var match = System.Text.RegularExpressions.Regex.Match(url ?? string.Empty, "/attachments/([0-9a-fA-F-]{36})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? Guid.Parse(match.Groups[1].Value) : (Guid?)null;
        }
    }

    public class StoredWorkItem
    {
        public StoredWorkItem(int id, JObject project, JObject type)
        {
            Id = id;
            Project = project;
            Type = type;
        }

        public int Id { get; }

        public JObject Project { get; }

        public JObject Type { get; }

        public JObject Fields { get; set; } = new JObject();

        public JArray Relations { get; set; } = new JArray();

        public List<StoredRevision> Revisions { get; } = new List<StoredRevision>();

        public List<StoredComment> Comments { get; } = new List<StoredComment>();

        public bool Deleted { get; set; }
    }

    public class StoredRevision
    {
        public StoredRevision(JObject fields, JArray relations)
        {
            Fields = fields;
            Relations = relations;
        }

        public JObject Fields { get; }

        public JArray Relations { get; }
    }

    public class StoredComment
    {
        public StoredComment(int number, int revision, string text, JObject author, DateTime date)
        {
            Number = number;
            Revision = revision;
            Text = text;
            Author = author;
            Date = date;
        }

        public int Number { get; }

        public int Revision { get; }

        public string Text { get; }

        public JObject Author { get; }

        public DateTime Date { get; }
    }

    public class StoredAttachment
    {
        public StoredAttachment(Guid id, string name, byte[] content)
        {
            Id = id;
            Name = name;
            Content = content;
            Created = DateTime.UtcNow;
        }

        public Guid Id { get; }

        public string Name { get; }

        public byte[] Content { get; }

        public DateTime Created { get; }
    }
}
