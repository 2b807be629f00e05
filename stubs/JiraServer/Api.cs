// Stand-in for a Jira server (used only for local runs and tests): the REST endpoints the synchronizer calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace JiraServer
{
    public static partial class Api
    {
        private const string V = "/rest/api/(?:2|latest)";

        public static void Register(Server server)
        {
            var s = server.Store;
            server.Route("GET", V + "/serverInfo", c => Ok(ServerInfo(s, c)));
            server.Route("GET", V + "/myself", c => Ok(UserJson(c, c.User)));

            // issues
            server.Route("POST", V + "/issue", c => CreateIssue(s, c));
            server.Route("GET", V + "/issue/createmeta", c => ClassicCreateMeta(s, c));
            server.Route("GET", V + "/issue/createmeta/(?<p>[^/]+)/issuetypes", c => PagedIssueTypes(s, c));
            server.Route("GET", V + "/issue/createmeta/(?<p>[^/]+)/issuetypes/(?<t>[^/]+)", c => PagedFields(s, c));
            server.Route("GET", V + "/issue/(?<key>[^/]+)", c => Ok(IssueJson(s, c, Issue(s, c), c.Query["expand"], c.Query["fields"])));
            server.Route("PUT", V + "/issue/(?<key>[^/]+)", c => EditIssue(s, c));
            server.Route("DELETE", V + "/issue/(?<key>[^/]+)", c => DeleteIssue(s, c));
            server.Route("GET", V + "/issue/(?<key>[^/]+)/editmeta", c => Ok(new JObject { ["fields"] = FieldsMeta(s, c, Issue(s, c).Fields["issuetype"], false, true) }));
            server.Route("POST", V + "/search", c => Search(s, c, c.Json as JObject));
            server.Route("GET", V + "/search", c => Search(s, c, new JObject
            {
                ["jql"] = c.Query["jql"], ["startAt"] = c.Int("startAt", 0), ["maxResults"] = c.Int("maxResults", 50),
                ["fields"] = c.Query["fields"], ["expand"] = c.Query["expand"]
            }));

            // metadata
            server.Route("GET", V + "/field", c => Ok(new JArray(AllFields(s))));
            server.Route("GET", V + "/status", c => Ok(new JArray(s.Statuses.Select(st => StatusJson(c, st)))));
            server.Route("GET", V + "/project/(?<p>[^/]+)/statuses", c => Ok(new JArray(s.ProjectIssueTypes(Project(s, c)).Select(t =>
                new JObject { ["self"] = c.BaseUrl + "/rest/api/2/issuetype/" + t["id"], ["id"] = t["id"], ["name"] = t["name"], ["subtask"] = t["subtask"], ["statuses"] = new JArray(s.Statuses.Select(st => StatusJson(c, st))) }))));
            server.Route("GET", V + "/issuetype", c => Ok(new JArray(s.IssueTypes.Select(t => IssueTypeJson(c, t)))));
            server.Route("GET", V + "/issuetype/(?<id>[^/]+)", c => Ok(IssueTypeJson(c, Store.FindByIdOrName(s.IssueTypes, c["id"]) ?? throw NotFound("No issue type with id '" + c["id"] + "' exists."))));
            server.Route("GET", V + "/resolution", c => Ok(new JArray(s.Resolutions.Select(r => Named(c, r, "resolution")))));
            server.Route("GET", V + "/issueLinkType", c => Ok(new JObject { ["issueLinkTypes"] = new JArray(s.LinkTypes.Select(t => LinkTypeJson(c, t))) }));

            // projects
            server.Route("GET", V + "/project", c => Ok(new JArray(s.Projects.Select(p => ProjectJson(s, c, p, false)))));
            server.Route("GET", V + "/project/search", c => Page(c, s.Projects.Select(p => ProjectJson(s, c, p, false)), c.BaseUrl + "/rest/api/2/project/search"));
            server.Route("GET", V + "/project/(?<p>[^/]+)", c => Ok(ProjectJson(s, c, Project(s, c), true)));
            server.Route("GET", V + "/project/(?<p>[^/]+)/hierarchy", c => Hierarchy(s, c));

            // users
            server.Route("GET", V + "/user", c => Ok(UserJson(c, s.FindUser(c.Query["accountId"] ?? c.Query["username"] ?? c.Query["key"])
                                                               ?? throw NotFound($"The user named '{c.Query["accountId"] ?? c.Query["username"] ?? c.Query["key"]}' does not exist"))));
            server.Route("GET", V + "/user/bulk/migration", c => Ok(new JArray((c.Query.GetValues("username") ?? new string[0]).Select(s.FindUser).Where(u => u != null)
                                                                             .Select(u => new JObject { ["username"] = u["name"], ["accountId"] = u["accountId"] }))));
            server.Route("GET", V + "/user/search", c => Users(c, s.Users, c.Query["query"] ?? c.Query["username"]));
            server.Route("GET", V + "/users/search", c => UsersSearch(s, c));
            server.Route("GET", V + "/user/assignable/search", c => Users(c, Members(s, Project(s, c, c.Query["project"] ?? IssueProjectKey(s, c.Query["issueKey"]))), c.Query["query"] ?? c.Query["username"]));
            server.Route("GET", V + "/user/assignable/multiProjectSearch", c => Users(c,
                (c.Query["projectKeys"] ?? "").Split(',').Where(k => k.Length > 0).Select(k => Members(s, Project(s, c, k))).Aggregate((IEnumerable<JObject>)s.Users, (all, m) => all.Intersect(m)),
                c.Query["query"] ?? c.Query["username"]));

            RegisterIssueParts(server);
            RegisterAgile(server);

            // The add-on's licence information: this stand-in never licenses the synchronizer.
            server.Route("GET", "/rest/[^/]+/1\\.0/sync/v2/information", c => Ok(new JObject
            {
                ["error"] = false, ["allowed"] = false, ["isEvaluation"] = false, ["licenseSen"] = null
            }));
        }

        // ---- helpers ------------------------------------------------------------------------------

        public static Reply Ok(JToken json, int status = 200) => new Reply(status, json);

        public static Reply NoContent() => new Reply(204);

        public static Reply NotFound(string message) => new Reply(404, Server.Errors(message));

        public static Issue Issue(Store s, Call c) => s.FindIssue(c["key"]) ?? throw NotFound("Issue Does Not Exist");

        public static JObject Project(Store s, Call c, string keyOrId = null) =>
            s.FindProject(keyOrId ?? c["p"]) ?? throw NotFound($"No project could be found with key '{keyOrId ?? c["p"]}'.");

        private static string IssueProjectKey(Store s, string issueKey) => issueKey == null ? null : s.FindIssue(issueKey)?.ProjectKey;

        private static JObject ServerInfo(Store s, Call c)
        {
            // Only baseUrl, version, versionNumbers, deploymentType, serverTime and serverTitle
            // are returned. Jira also sends fields such as buildNumber, buildDate and scmInfo,
            // which this stub leaves out.
            var info = new JObject
            {
                ["baseUrl"] = c.BaseUrl, ["version"] = s.ServerInfo["version"], ["deploymentType"] = s.ServerInfo["deploymentType"],
                ["serverTime"] = s.Stamp(), ["serverTitle"] = s.ServerInfo["serverTitle"]
            };
            var numbers = ((string)info["version"]).Split('.').Select(n => int.TryParse(n, out int v) ? v : 0).ToList();
            info["versionNumbers"] = new JArray(numbers);
            return info;
        }

        /// <summary>Major version and deployment decide which create-meta form is served, as in Jira.</summary>
        private static bool IsCloud(Store s) => string.Equals((string)s.ServerInfo["deploymentType"], "Cloud", StringComparison.OrdinalIgnoreCase);

        private static int[] Version(Store s) => ((string)s.ServerInfo["version"]).Split('.').Select(n => int.TryParse(n, out int v) ? v : 0).Concat(new[] { 0, 0 }).ToArray();

        /// <summary>
        /// In this stub active is always true and avatarUrls holds only the 48x48 size. Jira
        /// reports the user's real active flag and avatars in the 16x16, 24x24, 32x32 and 48x48
        /// sizes.
        /// </summary>
        public static JObject UserJson(Call c, JObject user) => user == null ? null : new JObject
        {
            ["self"] = c.BaseUrl + "/rest/api/2/user?username=" + user["name"], ["key"] = user["key"], ["name"] = user["name"], ["accountId"] = user["accountId"],
            ["emailAddress"] = user["emailAddress"], ["displayName"] = user["displayName"], ["active"] = true, ["timeZone"] = user["timeZone"],
            ["avatarUrls"] = new JObject { ["48x48"] = c.BaseUrl + "/secure/useravatar?ownerId=" + user["key"] }
        };

        private static JObject StatusJson(Call c, JObject status)
        {
            var json = Store.StatusRef(status);
            json["self"] = c.BaseUrl + "/rest/api/2/status/" + status["id"];
            return json;
        }

        /// <summary>
        /// The description is always empty and no iconUrl is sent. Jira returns the issue type's
        /// own description and icon URL.
        /// </summary>
        private static JObject IssueTypeJson(Call c, JObject type) => new JObject
        {
            ["self"] = c.BaseUrl + "/rest/api/2/issuetype/" + type["id"], ["id"] = type["id"], ["name"] = type["name"], ["subtask"] = type["subtask"], ["description"] = "",
            ["hierarchyLevel"] = Store.HierarchyLevel(type)
        };

        private static JObject Named(Call c, JObject item, string kind) => new JObject { ["self"] = c.BaseUrl + $"/rest/api/2/{kind}/{item["id"]}", ["id"] = item["id"], ["name"] = item["name"] };

        public static JObject LinkTypeJson(Call c, JObject type) => new JObject
        {
            ["id"] = type["id"], ["name"] = type["name"], ["inward"] = type["inward"], ["outward"] = type["outward"], ["self"] = c.BaseUrl + "/rest/api/2/issueLinkType/" + type["id"]
        };

        private static JObject ProjectJson(Store s, Call c, JObject project, bool full)
        {
            // style is always "classic" and simplified is always false, so this stub never
            // describes a team-managed project. Jira reports such projects as "next-gen" with
            // simplified set to true.
            var json = new JObject
            {
                ["self"] = c.BaseUrl + "/rest/api/2/project/" + project["id"], ["id"] = project["id"], ["key"] = project["key"], ["name"] = project["name"],
                ["projectTypeKey"] = project["projectTypeKey"], ["style"] = "classic", ["simplified"] = false
            };
            if (full)
            {
                json["lead"] = UserJson(c, s.FindUser((string)project["lead"]));
                json["issueTypes"] = new JArray(s.ProjectIssueTypes(project).Select(t => IssueTypeJson(c, t)));
            }
            return json;
        }

        private static Reply Hierarchy(Store s, Call c)
        {
            var project = Project(s, c);
            var types = s.ProjectIssueTypes(project).ToList();
            JObject Level(int level, string name, IEnumerable<JObject> members) => new JObject
            {
                ["entityId"] = Guid.NewGuid().ToString(), ["level"] = level, ["name"] = name,
                ["issueTypes"] = new JArray(members.Select(t => new JObject { ["id"] = long.Parse((string)t["id"], CultureInfo.InvariantCulture), ["name"] = t["name"] }))
            };
            return Ok(new JObject
            {
                ["projectId"] = long.Parse((string)project["id"], CultureInfo.InvariantCulture),
                ["hierarchy"] = new JArray(
                    Level(1, "Epic", types.Where(t => (string)t["name"] == "Epic")),
                    Level(0, "Base", types.Where(t => (string)t["name"] != "Epic" && !(bool)t["subtask"])),
                    Level(-1, "Subtask", types.Where(t => (bool)t["subtask"])))
            });
        }

        /// <summary>The "values" paging of project/search: startAt, maxResults, total, isLast and nextPage.</summary>
        private static Reply Page(Call c, IEnumerable<JObject> all, string self)
        {
            var list = all.ToList();
            int startAt = c.Int("startAt", 0), maxResults = c.Int("maxResults", 50);
            bool isLast = startAt + maxResults >= list.Count;
            var json = new JObject
            {
                ["self"] = self + "?startAt=" + startAt + "&maxResults=" + maxResults, ["maxResults"] = maxResults, ["startAt"] = startAt,
                ["total"] = list.Count, ["isLast"] = isLast, ["values"] = new JArray(list.Skip(startAt).Take(maxResults))
            };
            if (!isLast) json["nextPage"] = self + "?startAt=" + (startAt + maxResults) + "&maxResults=" + maxResults;
            return Ok(json);
        }

        private static IEnumerable<JObject> Members(Store s, JObject project) =>
            ((JArray)project["members"]).Select(m => s.FindUser((string)m)).Where(u => u != null);

        /// <summary>User searches: a user matches when the name, display name or e-mail starts a word with the text.</summary>
        private static Reply Users(Call c, IEnumerable<JObject> users, string text)
        {
            bool all = string.IsNullOrEmpty(text) || text == "." || text == "%" || text == "*";
            var found = users.Where(u => all || new[] { "name", "displayName", "emailAddress", "accountId" }
                                            .Any(p => ((string)u[p] ?? "").Split(' ', '@', '.').Any(w => w.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                                                      || string.Equals((string)u[p], text, StringComparison.OrdinalIgnoreCase)));
            return Ok(new JArray(found.Skip(c.Int("startAt", 0)).Take(c.Int("maxResults", 50)).Select(u => UserJson(c, u))));
        }

        /// <summary>users/search (Cloud): "query=project=KEY" lists the project's users, another query matches by text.</summary>
        private static Reply UsersSearch(Store s, Call c)
        {
            string query = c.Query["query"] ?? "";
            if (query.StartsWith("project", StringComparison.OrdinalIgnoreCase) && query.Contains("="))
                return Users(c, Members(s, Project(s, c, query.Substring(query.IndexOf('=') + 1).Trim().Trim('"', '\''))), null);
            return Users(c, s.Users, query);
        }
    }
}
