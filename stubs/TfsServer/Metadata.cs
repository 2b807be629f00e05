// Stands in for a TFS / Azure DevOps server: what the data file describes, served read-only: the collection and its
// projects, fields, work item types (fields, allowed values), area and iteration trees, relation and artifact
// link types, the connection's identity, graph users and identities.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TfsServer
{
    public partial class TfsStandIn
    {
        private IEnumerable<JObject> Objects(string key) => (Data[key] as JArray ?? new JArray()).OfType<JObject>();

        protected void RegisterMetadataRoutes()
        {
            Map("GET", "/_apis/connectionData", r => new JObject
            {
                ["authenticatedUser"] = UserIdentityJson(r.User),
                ["authorizedUser"] = UserIdentityJson(r.User),
                ["instanceId"] = Data["collection"]["id"],
                ["locationServiceData"] = new JObject { ["serviceOwner"] = Guid.Empty, ["defaultAccessMappingMoniker"] = "PublicAccessMapping" },
            });
            Map("GET", "/_apis/projectCollections", r => Reply.List(new[] { CollectionJson() }));
            Map("GET", "/_apis/projects", r =>
            {
                var all = Objects("projects").ToList();
                var skip = int.TryParse(r.Query("continuationToken"), out var token) ? token : r.QueryInt("$skip") ?? 0;
                var top = r.QueryInt("$top") ?? 100;
                var page = all.Skip(skip).Take(top).ToList();
                var reply = Reply.Json(200, Reply.List(page.Select(p => ProjectJson(r, p))));
                if (skip + page.Count < all.Count)
                {
                    reply.Headers["x-ms-continuationtoken"] = (skip + page.Count).ToString();
                }

                return reply;
            });
            // Every project gets the same list of fields from the data, because the project in the
            // path is not used to filter them. A real server lists the fields that apply to that
            // project.
            Map("GET", "{project}/_apis/wit/fields", r => Reply.List(Objects("fields").Select(f => FieldJson(r, f))));
            Map("GET", "{project}/_apis/wit/fields/(?<field>[^/]+)", r => FieldJson(r, FindField(r["field"]) ?? throw new ServerError(404, $"TF51535: Cannot find field {r["field"]}.")));
            // Every project sees the same work item types here, whereas a real server lists the
            // types of the project's own process.
            Map("GET", "{project}/_apis/wit/workitemtypes", r => Reply.List(Objects("workItemTypes").Select(t => TypeJson(r, t))));
            Map("GET", "{project}/_apis/wit/workitemtypes/(?<type>[^/]+)/fields", r =>
            {
                var type = Type(r);
                return Reply.List(TypeFieldNames(type).Select(FindField).Where(f => f != null).Select(f => TypeFieldJson(r, type, f, r.Query("$expand"))));
            });
            Map("GET", "{project}/_apis/wit/workitemtypes/(?<type>[^/]+)/fields/(?<field>[^/]+)", r =>
            {
                var type = Type(r);
                var field = FindField(r["field"]);
                if (field == null || !TypeFieldNames(type).Contains((string)field["referenceName"], StringComparer.OrdinalIgnoreCase))
                {
                    throw new ServerError(404, $"TF51535: Cannot find field {r["field"]} on work item type {type["name"]}.");
                }

                return TypeFieldJson(r, type, field, r.Query("$expand"));
            });
            Map("GET", "{project}/_apis/wit/classificationnodes/(?<group>areas|iterations)(?<path>/.*)?", r =>
            {
                var project = r.Project ?? throw new ServerError(400, "A project is required.");
                var group = r["group"].ToLowerInvariant();
                var node = (JObject)project[group];
                var path = new List<string> { (string)node["name"] };
                foreach (var name in (r["path"] ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    node = (node["children"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(c => string.Equals((string)c["name"], name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ServerError(404, $"VS402485: The node {name} does not exist under {string.Join("\\", path)}.");
                    path.Add(name);
                }

                return NodeJson(r, project, group, node, path, r.QueryInt("$depth") ?? 0);
            });
            Map("GET", "/_apis/wit/workitemrelationtypes", r => Reply.List(Objects("relationTypes").Select(t => RelationTypeJson(r, t))));
            Map("GET", "/_apis/wit/artifactlinktypes", r => Reply.List(Objects("artifactLinkTypes")));
            Map("GET", "/_apis/graph/users", r =>
            {
                var all = Objects("users").ToList();
                var skip = int.TryParse(r.Query("continuationToken"), out var token) ? token : 0;
                // Pages hold a fixed two users, and any $top or size argument is ignored. A real
                // server returns larger pages, so callers here must follow the continuation token
                // after every two users.
                const int pageSize = 2;
                var page = all.Skip(skip).Take(pageSize).ToList();
                var reply = Reply.Json(200, Reply.List(page.Select(GraphUserJson)));
                if (skip + page.Count < all.Count)
                {
                    reply.Headers["x-ms-continuationtoken"] = (skip + page.Count).ToString();
                }

                return reply;
            });
            Map("GET", "/_apis/identities", r =>
            {
                var filter = r.Query("searchFilter") ?? "General";
                // A collection group may be named with the collection's id in place of its name: "[{id}]\{group}".
                var value = (r.Query("filterValue") ?? string.Empty).Replace($"[{Data["collection"]["id"]}]", $"[{CollectionName}]");
                IEnumerable<JObject> candidates = Objects("users").Concat(Objects("groups"));
                var descriptors = r.Query("descriptors")?.Split(',');
                if (descriptors != null)
                {
                    candidates = candidates.Where(u => descriptors.Contains((string)UserIdentityJson(u)["descriptor"], StringComparer.OrdinalIgnoreCase));
                }
                else if (!string.IsNullOrEmpty(value))
                {
                    candidates = candidates.Where(u => filter.Equals("DisplayName", StringComparison.OrdinalIgnoreCase)
                        ? string.Equals((string)u["displayName"], value, StringComparison.OrdinalIgnoreCase)
                        : filter.Equals("MailAddress", StringComparison.OrdinalIgnoreCase)
                            ? string.Equals((string)u["mailAddress"], value, StringComparison.OrdinalIgnoreCase)
                            : MatchesUser(u, value));
                }

                return Reply.List(candidates.Select(UserIdentityJson));
            });
        }

        private JObject Type(Request r) => FindWorkItemType(r["type"]) ?? throw new ServerError(404, $"TF201036: The work item type {r["type"]} does not exist.");

        public JObject FindWorkItemType(string name)
        {
            return Objects("workItemTypes").FirstOrDefault(t => string.Equals((string)t["name"], name, StringComparison.OrdinalIgnoreCase) || string.Equals((string)t["referenceName"], name, StringComparison.OrdinalIgnoreCase));
        }

        public JObject FindField(string nameOrReference)
        {
            return Objects("fields").FirstOrDefault(f => string.Equals((string)f["referenceName"], nameOrReference, StringComparison.OrdinalIgnoreCase))
                ?? Objects("fields").FirstOrDefault(f => string.Equals((string)f["name"], nameOrReference, StringComparison.OrdinalIgnoreCase));
        }

        public JObject FindRelationType(string referenceName)
        {
            return Objects("relationTypes").FirstOrDefault(t => string.Equals((string)t["referenceName"], referenceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The fields every type has (commonFields) and the type's own.</summary>
        public IEnumerable<string> TypeFieldNames(JObject type)
        {
            return (Data["commonFields"] as JArray ?? new JArray()).Concat(type["fields"] as JArray ?? new JArray()).Select(f => (string)f).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The allowed values of a field on a type, or null when any value goes.</summary>
        public List<string> AllowedValues(JObject type, JObject field)
        {
            var reference = (string)field["referenceName"];
            if (reference == "System.State")
            {
                return ((JArray)type["states"]).Select(s => (string)s).ToList();
            }

            var values = type["allowedValues"]?[reference] as JArray ?? field["allowedValues"] as JArray;
            return values?.Select(v => (string)v).ToList();
        }

        /// <summary>Every area or iteration path of a project ("Proj", "Proj\Sprint 1", ...).</summary>
        public List<string> TreePaths(JObject project, string group)
        {
            var paths = new List<string>();
            void Walk(JObject node, string prefix)
            {
                var path = prefix == null ? (string)node["name"] : prefix + "\\" + node["name"];
                paths.Add(path);
                foreach (var child in (node["children"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    Walk(child, path);
                }
            }

            Walk((JObject)project[group], null);
            return paths;
        }

        private static bool MatchesUser(JObject user, string text)
        {
            text = text.Trim();
            var unique = (string)user["uniqueName"];
            var display = (string)user["displayName"];
            return string.Equals(unique, text, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(display, text, StringComparison.OrdinalIgnoreCase)
                   || string.Equals((string)user["mailAddress"], text, StringComparison.OrdinalIgnoreCase)
                   || string.Equals($"{display} <{unique}>", text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A user by unique name, display name, mail or "Display Name &lt;unique name&gt;".</summary>
        public JObject FindUser(string text)
        {
            return Objects("users").FirstOrDefault(u => MatchesUser(u, text));
        }

        private JObject CollectionJson()
        {
            return new JObject { ["id"] = Data["collection"]["id"], ["name"] = CollectionName, ["url"] = $"{BaseUrl}_apis/projectCollections/{Data["collection"]["id"]}", ["state"] = "Started" };
        }

        private JObject ProjectJson(Request r, JObject project)
        {
            return new JObject
            {
                ["id"] = project["id"],
                ["name"] = project["name"],
                ["description"] = project["description"],
                ["url"] = $"{r.CollectionUrl}/_apis/projects/{project["id"]}",
                ["state"] = "wellFormed",
                ["revision"] = 1,
                ["visibility"] = "private",
            };
        }

        private JObject FieldJson(Request r, JObject field)
        {
            return new JObject
            {
                ["name"] = field["name"],
                ["referenceName"] = field["referenceName"],
                ["type"] = field["type"],
                ["usage"] = "workItem",
                ["readOnly"] = field["readOnly"] ?? false,
                ["isIdentity"] = field["isIdentity"] ?? false,
                ["isPicklist"] = field["allowedValues"] != null,
                ["url"] = $"{r.CollectionUrl}/_apis/wit/fields/{field["referenceName"]}",
            };
        }

        private JObject TypeJson(Request r, JObject type)
        {
            return new JObject
            {
                ["name"] = type["name"],
                ["referenceName"] = type["referenceName"],
                ["description"] = type["description"],
                ["isDisabled"] = false,
                ["url"] = $"{r.CollectionUrl}/_apis/wit/workItemTypes/{Uri.EscapeDataString((string)type["name"])}",
            };
        }

        private JObject TypeFieldJson(Request r, JObject type, JObject field, string expand)
        {
            var reference = (string)field["referenceName"];
            var json = new JObject
            {
                ["alwaysRequired"] = (type["requiredFields"] as JArray ?? new JArray()).Any(f => (string)f == reference),
                ["referenceName"] = reference,
                ["name"] = field["name"],
                ["defaultValue"] = type["defaultValues"]?[reference] ?? (reference == "System.State" ? type["states"][0] : null),
                ["url"] = $"{r.CollectionUrl}/_apis/wit/fields/{reference}",
            };
            if (expand != null && (expand.Equals("allowedValues", StringComparison.OrdinalIgnoreCase) || expand.Equals("all", StringComparison.OrdinalIgnoreCase)))
            {
                json["allowedValues"] = new JArray(AllowedValues(type, field) ?? new List<string>());
            }

            return json;
        }

        private JObject NodeJson(Request r, JObject project, string group, JObject node, List<string> path, int depth)
        {
            var children = (node["children"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            var structure = group == "areas" ? "area" : "iteration";
            var nodePath = "\\" + path[0] + "\\" + (group == "areas" ? "Area" : "Iteration") + string.Concat(path.Skip(1).Select(p => "\\" + p));
            var json = new JObject
            {
                ["id"] = node["id"] ?? Math.Abs(nodePath.GetHashCode() % 100000),
                ["name"] = node["name"],
                ["structureType"] = structure,
                ["hasChildren"] = children.Count > 0,
                ["path"] = nodePath,
                ["url"] = $"{r.ProjectUrl(project)}/_apis/wit/classificationNodes/{(group == "areas" ? "Areas" : "Iterations")}{string.Concat(path.Skip(1).Select(p => "/" + Uri.EscapeDataString(p)))}",
            };
            if (node["attributes"] != null)
            {
                json["attributes"] = node["attributes"];
            }

            if (depth > 0 && children.Count > 0)
            {
                json["children"] = new JArray(children.Select(c => NodeJson(r, project, group, c, path.Concat(new[] { (string)c["name"] }).ToList(), depth - 1)));
            }

            return json;
        }

        private JObject RelationTypeJson(Request r, JObject type)
        {
            return new JObject
            {
                ["referenceName"] = type["referenceName"],
                ["name"] = type["name"],
                ["attributes"] = type["attributes"],
                ["url"] = $"{r.CollectionUrl}/_apis/wit/workItemRelationTypes/{type["referenceName"]}",
            };
        }

        private JObject GraphUserJson(JObject user)
        {
            return new JObject
            {
                ["subjectKind"] = "user",
                ["domain"] = user["domain"],
                ["principalName"] = user["principalName"] ?? user["uniqueName"],
                ["mailAddress"] = user["mailAddress"],
                ["origin"] = "aad",
                ["originId"] = user["id"],
                ["displayName"] = user["displayName"],
                ["descriptor"] = user["descriptor"] ?? ("aad." + user["id"]),
                ["url"] = $"{CollectionUrl}/_apis/Graph/Users/{user["descriptor"] ?? ("aad." + user["id"])}",
            };
        }

        /// <summary>An identity as connectionData and the identities API report it.</summary>
        public JObject UserIdentityJson(JObject user)
        {
            var isGroup = user["members"] != null;
            return new JObject
            {
                ["id"] = user["id"],
                // Users are the server's Windows accounts; a group lists its members by their descriptors.
                ["descriptor"] = (isGroup ? "Microsoft.TeamFoundation.Identity;" : "System.Security.Principal.WindowsIdentity;") + user["uniqueName"],
                ["subjectDescriptor"] = user["descriptor"] ?? ("aad." + user["id"]),
                ["providerDisplayName"] = user["uniqueName"],
                ["customDisplayName"] = user["displayName"],
                ["isActive"] = true,
                ["isContainer"] = isGroup,
                ["members"] = isGroup ? new JArray(user["members"].Select(id => (string)UserIdentityJson(Objects("users").Concat(Objects("groups")).First(u => (string)u["id"] == (string)id))["descriptor"])) : new JArray(),
                ["properties"] = new JObject
                {
                    ["Account"] = new JObject { ["$type"] = "System.String", ["$value"] = user["uniqueName"] },
                    ["Mail"] = new JObject { ["$type"] = "System.String", ["$value"] = user["mailAddress"] },
                },
            };
        }
    }
}
