// Stand-in for a Jira server (used only for local runs and tests): the in-memory state, seeded from jira-seed.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JiraServer
{
    /// <summary>One stored issue: its fields in Jira's JSON form plus the lists kept beside them.</summary>
    public class Issue
    {
        public long Id;
        public string Key;
        public JObject Fields = new JObject();
        public readonly List<JObject> Histories = new List<JObject>();
        public readonly List<JObject> Comments = new List<JObject>();
        public readonly List<JObject> Worklogs = new List<JObject>();
        public readonly List<JObject> RemoteLinks = new List<JObject>();
        public readonly Dictionary<string, JToken> Properties = new Dictionary<string, JToken>();
        public string ProjectKey => (string)Fields["project"]["key"];
        public string ParentKey => Fields["parent"] is JObject parent ? (string)parent["key"] : null;
    }

    public class Attachment
    {
        public long Id;
        public string IssueKey;
        public string FileName;
        public string MimeType;
        public byte[] Content;
        public JObject Author;
        public string Created;
    }

    public class IssueLink
    {
        public long Id;
        public JObject Type;
        /// <summary>The issue that reads "blocks" (sent as inwardIssue when the link is posted).</summary>
        public string SourceKey;
        /// <summary>The issue that reads "is blocked by".</summary>
        public string TargetKey;
    }

    /// <summary>Everything the stand-in knows; each request runs under a lock on this object.</summary>
    public class Store
    {
        public const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss.fff+0000";

        public JObject ServerInfo;
        public List<JObject> Users, IssueTypes, Projects, Statuses, Transitions, Priorities, Resolutions, CustomFields, LinkTypes, Boards, Sprints;
        public readonly List<Issue> Issues = new List<Issue>();
        public readonly List<Attachment> Attachments = new List<Attachment>();
        public readonly List<IssueLink> Links = new List<IssueLink>();
        private long nextId = 10000;
        private readonly Dictionary<string, int> issueCounters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Clock of the stand-in; every stored date is UTC.</summary>
        public Func<DateTime> Now = () => DateTime.UtcNow;

        public static Store Load(string seedPath)
        {
            var seed = JObject.Parse(File.ReadAllText(seedPath));
            List<JObject> List(string name) => (seed[name] as JArray ?? new JArray()).Cast<JObject>().ToList();
            var store = new Store
            {
                ServerInfo = (JObject)seed["serverInfo"],
                Users = List("users"), IssueTypes = List("issueTypes"), Projects = List("projects"), Statuses = List("statuses"),
                Transitions = List("transitions"), Priorities = List("priorities"), Resolutions = List("resolutions"),
                CustomFields = List("customFields"), LinkTypes = List("linkTypes"), Boards = List("boards"), Sprints = List("sprints")
            };
            foreach (var seeded in List("issues"))
            {
                var reporter = store.FindUser((string)seeded["reporter"]);
                var fields = new JObject
                {
                    ["project"] = new JObject { ["key"] = seeded["project"] },
                    ["issuetype"] = new JObject { ["name"] = seeded["issuetype"] },
                    ["summary"] = seeded["summary"]
                };
                if (seeded["priority"] != null) fields["priority"] = new JObject { ["name"] = seeded["priority"] };
                var created = DateTime.Parse((string)seeded["created"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                store.CreateIssue(fields, reporter, created);
            }
            return store;
        }

        public long NextId() => ++nextId;

        public string Stamp(DateTime? at = null) => (at ?? Now()).ToString(DateFormat, CultureInfo.InvariantCulture);

        // ---- look-ups -------------------------------------------------------------------------

        public JObject FindUser(string nameKeyIdOrMail) => nameKeyIdOrMail == null ? null : Users.FirstOrDefault(u =>
            new[] { "name", "key", "accountId", "emailAddress" }.Any(p => string.Equals((string)u[p], nameKeyIdOrMail, StringComparison.OrdinalIgnoreCase)));

        public static JObject FindByIdOrName(IEnumerable<JObject> list, JToken reference, string nameProperty = "name")
        {
            if (reference == null || reference.Type == JTokenType.Null) return null;
            string id = reference is JObject o ? (string)o["id"] : (string)reference;
            string name = reference is JObject n ? (string)n[nameProperty] ?? (string)n["key"] : (string)reference;
            return list.FirstOrDefault(e => id != null && (string)e["id"] == id)
                   ?? list.FirstOrDefault(e => name != null && (string.Equals((string)e[nameProperty], name, StringComparison.OrdinalIgnoreCase)
                                                               || string.Equals((string)e["key"], name, StringComparison.OrdinalIgnoreCase)));
        }

        public JObject FindProject(string keyOrIdOrName) => FindByIdOrName(Projects, keyOrIdOrName);

        public Issue FindIssue(string keyOrId) => Issues.FirstOrDefault(i =>
            string.Equals(i.Key, keyOrId, StringComparison.OrdinalIgnoreCase) || i.Id.ToString(CultureInfo.InvariantCulture) == keyOrId);

        public IEnumerable<JObject> ProjectIssueTypes(JObject project) =>
            ((JArray)project["issueTypes"]).Select(id => IssueTypes.First(t => (string)t["id"] == (string)id));

        // ---- issue changes ----------------------------------------------------------------------

        /// <summary>Creates an issue from a create request's "fields"; throws FieldError on bad input.</summary>
        public Issue CreateIssue(JObject requestFields, JObject author, DateTime? at = null)
        {
            var project = FindByIdOrName(Projects, requestFields["project"]) ?? throw new FieldError("project", "valid project is required");
            var issueType = FindByIdOrName(ProjectIssueTypes(project), requestFields["issuetype"])
                            ?? throw new FieldError("issuetype", "valid issue type is required");
            if (string.IsNullOrWhiteSpace((string)requestFields["summary"])) throw new FieldError("summary", "You must specify a summary of the issue.");
            if ((bool)issueType["subtask"] && requestFields["parent"] == null) throw new FieldError("parent", "Sub-tasks must have a parent.");

            string key = (string)project["key"];
            issueCounters.TryGetValue(key, out int counter);
            issueCounters[key] = ++counter;
            string created = Stamp(at);
            var issue = new Issue { Id = NextId(), Key = key + "-" + counter };
            var fields = issue.Fields;
            fields["project"] = ProjectRef(project);
            fields["issuetype"] = TypeRef(issueType);
            // Each new issue starts in the first seeded status, since no workflow exists here;
            // Jira takes the initial status from the project's workflow.
            fields["status"] = StatusRef(Statuses[0]);
            fields["created"] = created;
            fields["updated"] = created;
            fields["reporter"] = UserRef(author);
            fields["creator"] = UserRef(author);
            // Priority falls back to the one named Medium, else the first seeded; Jira uses the
            // default priority configured for the instance or project.
            fields["priority"] = PriorityRef(FindByIdOrName(Priorities, "Medium") ?? Priorities[0]);
            foreach (var empty in new[] { "assignee", "resolution", "resolutiondate", "description", "duedate", "environment", "parent" })
                fields[empty] = null;
            fields["labels"] = new JArray();
            foreach (var cf in CustomFields) fields[(string)cf["id"]] = null;

            foreach (var property in requestFields.Properties().Where(p => p.Name != "project" && p.Name != "issuetype"))
            {
                fields[property.Name] = Normalize(property.Name, property.Value, issue);
            }
            Issues.Add(issue);
            return issue;
        }

        /// <summary>Sets fields and applies "update" operations, recording one changelog entry.</summary>
        public void EditIssue(Issue issue, JObject requestFields, JObject update, JObject author)
        {
            var items = new List<JObject>();
            if (requestFields != null)
            {
                foreach (var property in requestFields.Properties())
                {
                    if (property.Name == "comment") throw new FieldError("comment", "Field 'comment' cannot be set.");
                    SetField(issue, property.Name, Normalize(property.Name, property.Value, issue), items);
                }
            }
            if (update != null)
            {
                foreach (var property in update.Properties())
                {
                    foreach (JObject operation in property.Value.Children<JObject>())
                    {
                        ApplyOperation(issue, property.Name, operation, author, items);
                    }
                }
            }
            Record(issue, author, items);
        }

        private void ApplyOperation(Issue issue, string fieldId, JObject operation, JObject author, List<JObject> items)
        {
            var op = operation.Properties().First();
            if (fieldId == "comment")
            {
                if (op.Name != "add") throw new FieldError("comment", "Only add is supported for comments.");
                AddComment(issue, (string)op.Value["body"], author, op.Value["visibility"] as JObject, null);
                return;
            }
            if (fieldId == "issuelinks")
            {
                var add = (JObject)op.Value;
                var other = FindIssue((string)(add["inwardIssue"] ?? add["outwardIssue"])["key"]) ?? throw new FieldError("issuelinks", "Issue does not exist.");
                var type = FindByIdOrName(LinkTypes, add["type"]) ?? throw new FieldError("issuelinks", "No issue link type.");
                if (add["inwardIssue"] != null) AddLink(type, other, issue, author); else AddLink(type, issue, other, author);
                return;
            }
            JToken current = issue.Fields[fieldId];
            JToken value = op.Name == "set" ? Normalize(fieldId, op.Value, issue) : null;
            if (op.Name == "add" || op.Name == "remove")
            {
                var element = Normalize(fieldId, new JArray(op.Value), issue) as JArray ?? throw new FieldError(fieldId, "Field is not a list.");
                var list = current is JArray existing ? new JArray(existing.Select(e => e.DeepClone())) : new JArray();
                foreach (var e in element)
                {
                    var same = list.FirstOrDefault(x => JToken.DeepEquals(x, e));
                    if (op.Name == "add" && same == null) list.Add(e);
                    if (op.Name == "remove" && same != null) list.Remove(same);
                }
                value = list;
            }
            else if (op.Name != "set")
            {
                throw new FieldError(fieldId, "Unknown operation " + op.Name);
            }
            SetField(issue, fieldId, value, items);
        }

        /// <summary>Stores a new value and adds a changelog item when it differs from the old one.</summary>
        public void SetField(Issue issue, string fieldId, JToken value, List<JObject> items)
        {
            var old = issue.Fields[fieldId];
            if (JToken.DeepEquals(old ?? JValue.CreateNull(), value ?? JValue.CreateNull())) return;
            issue.Fields[fieldId] = value;
            var custom = CustomFields.FirstOrDefault(c => (string)c["id"] == fieldId);
            items.Add(new JObject
            {
                ["field"] = custom != null ? (string)custom["name"] : fieldId,
                ["fieldtype"] = custom != null ? "custom" : "jira",
                ["fieldId"] = fieldId,
                ["from"] = RawValue(old),
                ["fromString"] = Display(old),
                ["to"] = RawValue(value),
                ["toString"] = Display(value)
            });
        }

        /// <summary>Adds one history to the changelog and moves "updated"; nothing is recorded for no change.</summary>
        public void Record(Issue issue, JObject author, List<JObject> items)
        {
            if (items.Count == 0) return;
            string now = Stamp();
            issue.Histories.Add(new JObject { ["id"] = NextId().ToString(CultureInfo.InvariantCulture), ["author"] = UserRef(author), ["created"] = now, ["items"] = new JArray(items) });
            issue.Fields["updated"] = now;
        }

        public JObject AddComment(Issue issue, string body, JObject author, JObject visibility, bool? jsdPublic)
        {
            if (string.IsNullOrWhiteSpace(body)) throw new FieldError("comment", "Comment body can not be empty!");
            string now = Stamp();
            var comment = new JObject
            {
                ["id"] = NextId().ToString(CultureInfo.InvariantCulture),
                ["author"] = UserRef(author), ["body"] = body, ["updateAuthor"] = UserRef(author), ["created"] = now, ["updated"] = now
            };
            if (visibility != null) comment["visibility"] = visibility;
            if (jsdPublic != null) comment["jsdPublic"] = jsdPublic.Value;
            issue.Comments.Add(comment);
            issue.Fields["updated"] = now;
            return comment;
        }

        public IssueLink AddLink(JObject type, Issue source, Issue target, JObject author)
        {
            var link = new IssueLink { Id = NextId(), Type = type, SourceKey = source.Key, TargetKey = target.Key };
            Links.Add(link);
            Record(source, author, new List<JObject> { LinkItem(null, target.Key, "This issue " + type["outward"] + " " + target.Key) });
            Record(target, author, new List<JObject> { LinkItem(null, source.Key, "This issue " + type["inward"] + " " + source.Key) });
            return link;
        }

        public void RemoveLink(IssueLink link, JObject author)
        {
            Links.Remove(link);
            var source = FindIssue(link.SourceKey);
            var target = FindIssue(link.TargetKey);
            if (source != null) Record(source, author, new List<JObject> { LinkItem(link.TargetKey, null, null, "This issue " + link.Type["outward"] + " " + link.TargetKey) });
            if (target != null) Record(target, author, new List<JObject> { LinkItem(link.SourceKey, null, null, "This issue " + link.Type["inward"] + " " + link.SourceKey) });
        }

        private static JObject LinkItem(string from, string to, string toString, string fromString = null) => new JObject
        {
            ["field"] = "Link", ["fieldtype"] = "jira", ["from"] = from, ["fromString"] = fromString, ["to"] = to, ["toString"] = toString
        };

        public void DeleteIssue(Issue issue)
        {
            // Sub-tasks whose parent is this issue are left in place and the issues at the other
            // end of its links get no changelog entry, whereas Jira refuses to delete an issue
            // that has sub-tasks unless deleteSubtasks is requested.
            Issues.Remove(issue);
            Links.RemoveAll(l => l.SourceKey == issue.Key || l.TargetKey == issue.Key);
            Attachments.RemoveAll(a => a.IssueKey == issue.Key);
        }

        // ---- values -----------------------------------------------------------------------------

        /// <summary>The field's schema: a system field or one of the seeded custom fields.</summary>
        public JObject Schema(string fieldId)
        {
            var custom = CustomFields.FirstOrDefault(c => (string)c["id"] == fieldId);
            if (custom != null)
            {
                var schema = new JObject { ["type"] = custom["type"], ["custom"] = custom["custom"], ["customId"] = long.Parse(fieldId.Substring("customfield_".Length), CultureInfo.InvariantCulture) };
                if (custom["items"] != null) schema["items"] = custom["items"];
                return schema;
            }
            if (!SystemFields.TryGetValue(fieldId, out var system)) return null;
            var result = new JObject { ["type"] = system.Type, ["system"] = fieldId };
            if (system.Items != null) result["items"] = system.Items;
            return result;
        }

        public class SystemField
        {
            public string Name, Type, Items;
            public bool Settable = true;
        }

        public static readonly Dictionary<string, SystemField> SystemFields = new Dictionary<string, SystemField>
        {
            ["summary"] = new SystemField { Name = "Summary", Type = "string" },
            ["description"] = new SystemField { Name = "Description", Type = "string" },
            ["environment"] = new SystemField { Name = "Environment", Type = "string" },
            ["issuetype"] = new SystemField { Name = "Issue Type", Type = "issuetype" },
            ["project"] = new SystemField { Name = "Project", Type = "project" },
            ["status"] = new SystemField { Name = "Status", Type = "status", Settable = false },
            ["priority"] = new SystemField { Name = "Priority", Type = "priority" },
            ["resolution"] = new SystemField { Name = "Resolution", Type = "resolution" },
            ["assignee"] = new SystemField { Name = "Assignee", Type = "user" },
            ["reporter"] = new SystemField { Name = "Reporter", Type = "user" },
            ["creator"] = new SystemField { Name = "Creator", Type = "user", Settable = false },
            ["labels"] = new SystemField { Name = "Labels", Type = "array", Items = "string" },
            ["duedate"] = new SystemField { Name = "Due Date", Type = "date" },
            ["created"] = new SystemField { Name = "Created", Type = "datetime", Settable = false },
            ["updated"] = new SystemField { Name = "Updated", Type = "datetime", Settable = false },
            ["resolutiondate"] = new SystemField { Name = "Resolved", Type = "datetime", Settable = false },
            ["parent"] = new SystemField { Name = "Parent", Type = "issuelink" },
            ["timetracking"] = new SystemField { Name = "Time tracking", Type = "timetracking" },
            ["comment"] = new SystemField { Name = "Comment", Type = "comments-page", Settable = false },
            ["attachment"] = new SystemField { Name = "Attachment", Type = "array", Items = "attachment", Settable = false },
            ["issuelinks"] = new SystemField { Name = "Linked Issues", Type = "array", Items = "issuelinks", Settable = false },
            ["subtasks"] = new SystemField { Name = "Sub-Tasks", Type = "array", Items = "issuelinks", Settable = false },
            ["worklog"] = new SystemField { Name = "Log Work", Type = "array", Items = "worklog", Settable = false }
        };

        /// <summary>Turns a value as clients send it ({"name":..}, {"id":..}, "key", ...) into the stored form.</summary>
        public JToken Normalize(string fieldId, JToken value, Issue issue)
        {
            var schema = Schema(fieldId) ?? throw new FieldError(fieldId, $"Field '{fieldId}' cannot be set. It is not on the appropriate screen, or unknown.");
            if (schema["system"] != null && !SystemFields[fieldId].Settable) throw new FieldError(fieldId, $"Field '{fieldId}' cannot be set.");
            if (value == null || value.Type == JTokenType.Null) return null;
            string type = (string)schema["type"];
            string custom = (string)schema["custom"] ?? "";
            if (custom.EndsWith(":gh-sprint", StringComparison.Ordinal))
            {
                var ids = value is JArray a ? a : new JArray(value);
                return new JArray(ids.Select(id => SprintRef(FindByIdOrName(Sprints, id is JObject ? id : (JToken)(string)id) ?? throw new FieldError(fieldId, "Sprint not found"))));
            }
            if (custom.EndsWith(":gh-epic-link", StringComparison.Ordinal))
            {
                var epic = FindIssue((string)value) ?? throw new FieldError(fieldId, "Epic not found");
                if ((string)epic.Fields["issuetype"]["name"] != "Epic") throw new FieldError(fieldId, epic.Key + " is not an epic");
                return epic.Key;
            }
            switch (type)
            {
                case "string":
                case "any":
                    return (string)value;
                case "number":
                    return value.Value<double>();
                case "date":
                    return DateTime.Parse((string)value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case "user":
                    var reference = value is JObject u ? (string)(u["accountId"] ?? u["name"] ?? u["key"] ?? u["id"]) : (string)value;
                    return UserRef(FindUser(reference) ?? throw new FieldError(fieldId, $"User '{reference}' does not exist."));
                case "priority":
                    return PriorityRef(FindByIdOrName(Priorities, value) ?? throw new FieldError(fieldId, "Specify a valid priority"));
                case "resolution":
                    return NamedRef(FindByIdOrName(Resolutions, value) ?? throw new FieldError(fieldId, "Specify a valid resolution"), "resolution");
                case "issuetype":
                    return TypeRef(FindByIdOrName(IssueTypes, value) ?? throw new FieldError(fieldId, "Specify a valid issue type"));
                case "issuelink":
                    var parent = FindIssue((string)(value is JObject p ? p["key"] ?? p["id"] : value)) ?? throw new FieldError(fieldId, "Parent issue does not exist");
                    return IssueRef(parent);
                case "option":
                    return OptionRef(fieldId, value);
                case "timetracking":
                    var tracking = (JObject)value.DeepClone();
                    foreach (var part in new[] { "originalEstimate", "remainingEstimate" })
                        if (tracking[part] != null) tracking[part + "Seconds"] = Duration((string)tracking[part]);
                    if (tracking["remainingEstimate"] == null && tracking["originalEstimate"] != null)
                    {
                        tracking["remainingEstimate"] = tracking["originalEstimate"];
                        tracking["remainingEstimateSeconds"] = tracking["originalEstimateSeconds"];
                    }
                    return tracking;
                case "array":
                    var list = value as JArray ?? throw new FieldError(fieldId, "data was not an array");
                    switch ((string)schema["items"])
                    {
                        case "string": return new JArray(list.Select(l => (string)l));
                        case "option": return new JArray(list.Select(l => OptionRef(fieldId, l)));
                        case "user": return new JArray(list.Select(l => Normalize("assignee", l, issue)));
                    }
                    return list;
            }
            return value;
        }

        /// <summary>Jira durations: "1w 2d 3h 30m" with 5-day weeks and 8-hour days.</summary>
        public static long Duration(string text)
        {
            long total = 0;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text ?? "", "(\\d+(?:\\.\\d+)?)\\s*([wdhm])"))
            {
                double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                string unit = m.Groups[2].Value;
                // A week is fixed at 5 days and a day at 8 hours here; in Jira both are
                // time-tracking settings, with these values as defaults.
                total += (long)(n * (unit == "w" ? 5 * 8 * 3600 : unit == "d" ? 8 * 3600 : unit == "h" ? 3600 : 60));
            }
            return total;
        }

        private JObject OptionRef(string fieldId, JToken value)
        {
            var options = ((JArray)CustomFields.First(c => (string)c["id"] == fieldId)["options"]).Cast<JObject>();
            var option = FindByIdOrName(options, value, "value") ?? throw new FieldError(fieldId, $"Option value '{(value as JObject)?["value"] ?? value}' is not valid");
            return new JObject { ["self"] = $"/rest/api/2/customFieldOption/{option["id"]}", ["value"] = option["value"], ["id"] = option["id"] };
        }

        /// <summary>The id (or key) Jira writes into a changelog's from/to.</summary>
        public static string RawValue(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null) return null;
            if (value is JArray array) return array.Count == 0 ? null : "[" + string.Join(", ", array.Select(RawValue)) + "]";
            if (value is JObject o) return (string)(o["key"] ?? o["accountId"] ?? o["id"]);
            return null;
        }

        /// <summary>The text a person reads for a value (names, option values, display names).</summary>
        public static string Display(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null) return null;
            if (value is JArray array) return array.Count == 0 ? null : string.Join(", ", array.Select(Display));
            if (value is JObject o) return (string)(o["displayName"] ?? o["name"] ?? o["value"] ?? o["key"]);
            if (value.Type == JTokenType.Float) return ((double)value).ToString(CultureInfo.InvariantCulture);
            return (string)value;
        }

        // ---- references as Jira writes them -----------------------------------------------------

        public static JObject UserRef(JObject user) => user == null ? null : new JObject
        {
            ["name"] = user["name"], ["key"] = user["key"], ["accountId"] = user["accountId"], ["emailAddress"] = user["emailAddress"],
            ["displayName"] = user["displayName"], ["active"] = true, ["timeZone"] = user["timeZone"]
        };

        public static JObject ProjectRef(JObject project) => new JObject
        {
            ["id"] = project["id"], ["key"] = project["key"], ["name"] = project["name"], ["projectTypeKey"] = project["projectTypeKey"]
        };

        public static JObject TypeRef(JObject type) => new JObject { ["id"] = type["id"], ["name"] = type["name"], ["subtask"] = type["subtask"], ["hierarchyLevel"] = HierarchyLevel(type) };

        /// <summary>1 for epics, -1 for sub-tasks, 0 for the other types.</summary>
        public static int HierarchyLevel(JObject type) => (bool)type["subtask"] ? -1 : (string)type["name"] == "Epic" ? 1 : 0;

        public static JObject PriorityRef(JObject priority) => new JObject { ["id"] = priority["id"], ["name"] = priority["name"] };

        public static JObject NamedRef(JObject item, string kind) => new JObject { ["self"] = $"/rest/api/2/{kind}/{item["id"]}", ["id"] = item["id"], ["name"] = item["name"] };

        /// <summary>
        /// The category's key and name are both the one seeded category text, and the category has
        /// no id or colour, unlike Jira, which gives a lowercase key such as done beside a display
        /// name such as Done.
        /// </summary>
        public static JObject StatusRef(JObject status) => new JObject
        {
            ["id"] = status["id"], ["name"] = status["name"],
            ["statusCategory"] = new JObject { ["key"] = status["category"], ["name"] = status["category"] }
        };

        public static JObject SprintRef(JObject sprint) => new JObject
        {
            ["id"] = sprint["id"], ["name"] = sprint["name"], ["state"] = sprint["state"], ["boardId"] = sprint["boardId"]
        };

        public static JObject IssueRef(Issue issue) => new JObject
        {
            ["id"] = issue.Id.ToString(CultureInfo.InvariantCulture), ["key"] = issue.Key,
            ["fields"] = new JObject { ["summary"] = issue.Fields["summary"], ["status"] = issue.Fields["status"], ["priority"] = issue.Fields["priority"], ["issuetype"] = issue.Fields["issuetype"] }
        };
    }

    /// <summary>A rejected field value; answered as 400 with Jira's "errors" object.</summary>
    public class FieldError : Exception
    {
        public string Field { get; }

        public FieldError(string field, string message) : base(message)
        {
            Field = field;
        }
    }
}
