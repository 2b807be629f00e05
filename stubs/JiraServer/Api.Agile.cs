// Stand-in for a Jira server (used only for local runs and tests): agile and greenhopper board and sprint calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JiraServer
{
    public static partial class Api
    {
        private static void RegisterAgile(Server server)
        {
            var s = server.Store;
            const string A = "/rest/agile/(?:1\\.0|latest)";

            server.Route("GET", A + "/board", c =>
            {
                string project = c.Query["projectKeyOrId"];
                var boards = s.Boards.Where(b => (c.Query["type"] == null || (string)b["type"] == c.Query["type"])
                                                 && (project == null || s.FindProject(project)?["key"]?.ToString() == (string)b["projectKey"]));
                return PagedValues(c, boards.Select(b => BoardJson(s, c, b)));
            });
            server.Route("GET", A + "/board/(?<id>\\d+)/sprint", c =>
            {
                var board = Board(s, c);
                var states = (c.Query["state"] ?? "").Split(',').Where(x => x.Length > 0).ToList();
                var sprints = s.Sprints.Where(sp => (int)sp["boardId"] == (int)board["id"] && (states.Count == 0 || states.Contains((string)sp["state"])));
                return PagedValues(c, sprints.Select(sp => SprintJson(c, sp)));
            });
            server.Route("POST", A + "/sprint/(?<id>\\d+)/issue", c =>
            {
                var sprint = Sprint(s, c["id"]);
                if ((string)sprint["state"] == "closed") throw new Reply(400, Server.Errors("Issues can not be moved to a closed sprint."));
                MoveToSprint(s, c, c.Json["issues"], sprint);
                return NoContent();
            });
            server.Route("POST", A + "/backlog/issue", c =>
            {
                MoveToSprint(s, c, c.Json["issues"], null);
                return NoContent();
            });

            server.Route("GET", "/rest/greenhopper/1\\.0/rapidview", c => Ok(new JObject
            {
                ["views"] = new JArray(s.Boards.Select(b => new JObject
                {
                    ["id"] = b["id"], ["name"] = b["name"], ["canEdit"] = true, ["sprintSupportEnabled"] = (string)b["type"] == "scrum"
                }))
            }));
            server.Route("GET", "/rest/greenhopper/1\\.0/sprintquery/(?<id>\\d+)", c =>
            {
                var board = Board(s, c);
                bool historic = c.Query["includeHistoricSprints"] == "true", future = c.Query["includeFutureSprints"] == "true";
                var sprints = s.Sprints.Where(sp => (int)sp["boardId"] == (int)board["id"]
                                                    && ((string)sp["state"] == "active" || (historic && (string)sp["state"] == "closed") || (future && (string)sp["state"] == "future")));
                return Ok(new JObject
                {
                    ["sprints"] = new JArray(sprints.Select(sp => new JObject { ["id"] = sp["id"], ["name"] = sp["name"], ["state"] = ((string)sp["state"]).ToUpperInvariant() })),
                    ["rapidViewId"] = board["id"]
                });
            });
            server.Route("PUT", "/rest/greenhopper/1\\.0/sprint/rank", c =>
            {
                var body = (JObject)c.Json;
                var sprintId = body["sprintId"];
                var sprint = sprintId == null || sprintId.Type == JTokenType.Null ? null : Sprint(s, (string)sprintId);
                MoveToSprint(s, c, body["issuesToMoveFromActiveSprint"] ?? body["idOrKeys"], sprint);
                return NoContent();
            });
        }

        private static JObject Board(Store s, Call c) => s.Boards.FirstOrDefault(b => (string)b["id"] == c["id"]) ?? throw NotFound("The requested board cannot be viewed because it either does not exist or you do not have permission to view it.");

        private static JObject Sprint(Store s, string id) => s.Sprints.FirstOrDefault(sp => (string)sp["id"] == id) ?? throw NotFound("Sprint does not exist.");

        private static JObject BoardJson(Store s, Call c, JObject board)
        {
            var project = s.FindProject((string)board["projectKey"]);
            return new JObject
            {
                ["id"] = board["id"], ["self"] = c.BaseUrl + "/rest/agile/1.0/board/" + board["id"], ["name"] = board["name"], ["type"] = board["type"],
                ["location"] = new JObject { ["projectId"] = long.Parse((string)project["id"]), ["projectKey"] = project["key"], ["projectName"] = project["name"] }
            };
        }

        private static JObject SprintJson(Call c, JObject sprint) => new JObject
        {
            ["id"] = sprint["id"], ["self"] = c.BaseUrl + "/rest/agile/1.0/sprint/" + sprint["id"], ["state"] = sprint["state"], ["name"] = sprint["name"], ["originBoardId"] = sprint["boardId"]
        };

        /// <summary>Puts the issues into the sprint (or the backlog for null); closed sprints stay in the field, as in Jira.</summary>
        private static void MoveToSprint(Store s, Call c, JToken keys, JObject sprint)
        {
            var field = (string)s.CustomFields.First(f => ((string)f["custom"]).EndsWith(":gh-sprint", StringComparison.Ordinal))["id"];
            // Any number of keys is moved here, while Jira's agile API accepts at most 50 issues
            // in one move to a sprint or to the backlog and rejects a larger request.
            foreach (string key in keys as JArray ?? new JArray())
            {
                var issue = s.FindIssue(key) ?? throw new Reply(400, Server.Errors($"Issue '{key}' does not exist."));
                var kept = (issue.Fields[field] as JArray ?? new JArray()).Where(x => (string)x["state"] == "closed").Select(x => x.DeepClone()).ToList();
                if (sprint != null) kept.Add(Store.SprintRef(sprint));
                var items = new List<JObject>();
                s.SetField(issue, field, kept.Count == 0 ? null : new JArray(kept), items);
                s.Record(issue, c.User, items);
            }
        }
    }
}
