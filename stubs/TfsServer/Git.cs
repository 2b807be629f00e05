// Stands in for a TFS / Azure DevOps server: git repositories with their branches, pushes and commits, as the data
// file describes them, at the git REST paths (collection or project level).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TfsServer
{
    public partial class TfsStandIn
    {
        protected void RegisterGitRoutes()
        {
            Map("GET", "{project}/_apis/git/repositories", r => Reply.List(Objects("gitRepositories")
                .Where(repo => r.Project == null || string.Equals((string)repo["project"], (string)r.Project["name"], StringComparison.OrdinalIgnoreCase))
                .Select(repo => RepositoryJson(r, repo))));
            Map("GET", "{project}/_apis/git/repositories/(?<repo>[^/]+)/refs(?<heads>/heads)?", r =>
            {
                var repo = Repository(r);
                var filter = r["heads"] != null ? "heads/" : r.Query("filter") ?? string.Empty;
                return Reply.List((repo["branches"] as JArray ?? new JArray()).OfType<JObject>()
                    .Select(b => new JObject { ["name"] = "refs/heads/" + b["name"], ["objectId"] = b["objectId"], ["url"] = $"{RepositoryUrl(r, repo)}/refs?filter=heads%2F{b["name"]}" })
                    .Where(b => ((string)b["name"]).Substring("refs/".Length).StartsWith(filter, StringComparison.OrdinalIgnoreCase)));
            });
            Map("GET", "{project}/_apis/git/repositories/(?<repo>[^/]+)/pushes", r =>
            {
                var repo = Repository(r);
                var from = ParseQueryDate(r.Query("fromdate") ?? r.Query("searchCriteria.fromDate"));
                var to = ParseQueryDate(r.Query("todate") ?? r.Query("searchCriteria.toDate"));
                var skip = r.QueryInt("$skip") ?? 0;
                var top = r.QueryInt("$top") ?? 100;
                return Reply.List(Pushes(repo)
                    .Where(p => (from == null || (DateTime)p["date"] >= from) && (to == null || (DateTime)p["date"] <= to))
                    .OrderByDescending(p => (DateTime)p["date"])
                    .Skip(skip).Take(top)
                    .Select(p => PushJson(r, repo, p, 0)));
            });
            Map("GET", "{project}/_apis/git/repositories/(?<repo>[^/]+)/pushes/(?<push>\\d+)", r =>
            {
                var repo = Repository(r);
                var push = Pushes(repo).FirstOrDefault(p => (string)p["pushId"] == r["push"]) ?? throw new ServerError(404, $"TF401175: The push {r["push"]} does not exist in repository {repo["name"]}.");
                return PushJson(r, repo, push, r.QueryInt("includeCommits") ?? 0);
            });
            Map("GET", "{project}/_apis/git/repositories/(?<repo>[^/]+)/commits/(?<commit>[0-9a-fA-F]+)", r =>
            {
                var repo = Repository(r);
                // Only commits listed under a push in the data file are found here, while the real
                // server finds any commit in the repository.
                var commit = Pushes(repo).SelectMany(p => (p["commits"] as JArray ?? new JArray()).OfType<JObject>())
                    .FirstOrDefault(c => ((string)c["commitId"]).Equals(r["commit"], StringComparison.OrdinalIgnoreCase))
                    ?? throw new ServerError(404, $"TF401175: The commit {r["commit"]} does not exist in repository {repo["name"]}.");
                return CommitJson(r, repo, commit, r.QueryInt("changeCount") ?? 0);
            });
        }

        private JObject Repository(Request r)
        {
            return Objects("gitRepositories").FirstOrDefault(repo =>
                       string.Equals((string)repo["id"], r["repo"], StringComparison.OrdinalIgnoreCase) || string.Equals((string)repo["name"], r["repo"], StringComparison.OrdinalIgnoreCase))
                   ?? throw new ServerError(404, $"TF401019: The Git repository with name or identifier {r["repo"]} does not exist or you do not have permissions for the operation you are attempting.");
        }

        private static IEnumerable<JObject> Pushes(JObject repo) => (repo["pushes"] as JArray ?? new JArray()).OfType<JObject>();

        /// <summary>A date of the query string; a '+' of a time zone offset arrives decoded as a space.</summary>
        private static DateTime? ParseQueryDate(string text)
        {
            return string.IsNullOrEmpty(text) ? (DateTime?)null : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        private string RepositoryUrl(Request r, JObject repo)
        {
            var project = FindProject((string)repo["project"]);
            return $"{r.ProjectUrl(project)}/_apis/git/repositories/{repo["id"]}";
        }

        private JObject RepositoryJson(Request r, JObject repo)
        {
            var project = FindProject((string)repo["project"]);
            // The default branch is the first branch the data file lists, or main when it lists
            // none, while the real server reports the branch set as the repository's default.
            return new JObject
            {
                ["id"] = repo["id"],
                ["name"] = repo["name"],
                ["url"] = RepositoryUrl(r, repo),
                ["project"] = new JObject { ["id"] = project["id"], ["name"] = project["name"], ["state"] = "wellFormed" },
                ["defaultBranch"] = "refs/heads/" + ((repo["branches"] as JArray)?.First?["name"] ?? "main"),
                ["remoteUrl"] = $"{CollectionUrl}/{project["name"]}/_git/{repo["name"]}",
            };
        }

        private JObject PushJson(Request r, JObject repo, JObject push, int includeCommits)
        {
            var json = new JObject
            {
                ["pushId"] = push["pushId"],
                ["date"] = push["date"],
                ["pushedBy"] = IdentityJson(FindUserForCredentials((string)push["pushedBy"])),
                ["repository"] = RepositoryJson(r, repo),
                ["url"] = $"{RepositoryUrl(r, repo)}/pushes/{push["pushId"]}",
            };
            if (includeCommits > 0)
            {
                json["commits"] = new JArray((push["commits"] as JArray ?? new JArray()).OfType<JObject>().Take(includeCommits).Select(c => CommitJson(r, repo, c, 0)));
                json["refUpdates"] = push["refUpdates"] ?? new JArray();
            }

            return json;
        }

        private JObject CommitJson(Request r, JObject repo, JObject commit, int changeCount)
        {
            var changes = (commit["changes"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            var json = new JObject
            {
                ["commitId"] = commit["commitId"],
                ["author"] = commit["author"],
                ["committer"] = commit["committer"] ?? commit["author"],
                ["comment"] = commit["comment"],
                ["changeCounts"] = new JObject(changes.GroupBy(c => Capitalize((string)c["changeType"])).Select(g => new JProperty(g.Key, g.Count()))),
                ["url"] = $"{RepositoryUrl(r, repo)}/commits/{commit["commitId"]}",
            };
            if (changeCount > 0)
            {
                json["changes"] = new JArray(changes.Take(changeCount).Select(c => new JObject
                {
                    ["item"] = new JObject { ["gitObjectType"] = "blob", ["path"] = c["path"], ["url"] = $"{RepositoryUrl(r, repo)}/items{c["path"]}" },
                    ["changeType"] = c["changeType"],
                }));
            }

            return json;
        }

        private static string Capitalize(string text) => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }
}
