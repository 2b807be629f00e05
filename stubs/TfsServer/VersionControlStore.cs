// Stands in for the TFVC part of a TFS server (none can be had here): the changesets of the collection with their
// changes, check-in notes and associated work items, as the TFVC REST API reports them
// (GET {collection}/_apis/tfvc/changesets[/{id}[/changes]]), plus the collection settings the client object model
// reads (build server version, largest attachment). State in memory, seeded from tfvc.json beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TfsServer
{
    public class VersionControlStore
    {
        /// <summary>tfvc.json beside the program (its original place, also when a test runner shadow-copies the assembly).</summary>
        public static string DefaultDataFile => Path.Combine(Path.GetDirectoryName(new Uri(typeof(VersionControlStore).Assembly.CodeBase).LocalPath), "tfvc.json");

        private readonly JObject data;

        public VersionControlStore(string dataFile = null)
        {
            data = JObject.Parse(File.ReadAllText(dataFile ?? DefaultDataFile));
        }

        private IEnumerable<JObject> Changesets => (data["changesets"] as JArray ?? new JArray()).OfType<JObject>();

        /// <summary>
        /// The changesets touching the item path (a server path such as "$/Project/src", the path itself or below it),
        /// within fromId..toId, newest first, paged by top and skip.
        /// </summary>
        public JObject ListChangesets(string collectionUrl, string itemPath, int? fromId, int? toId, int? top, int? skip)
        {
            var found = Changesets
                .Where(changeset => itemPath == null || Changes(changeset).Any(change => IsUnder((string)change["path"], itemPath)))
                .Where(changeset => fromId == null || (int)changeset["changesetId"] >= fromId)
                .Where(changeset => toId == null || (int)changeset["changesetId"] <= toId)
                .OrderByDescending(changeset => (int)changeset["changesetId"])
                .Skip(skip ?? 0)
                .Take(top ?? 100)
                .Select(changeset => Summary(collectionUrl, changeset));
            return List(found);
        }

        /// <summary>One changeset; with details its check-in notes, with work items the work items it is associated with.</summary>
        public JObject GetChangeset(string collectionUrl, int id, bool includeDetails, bool includeWorkItems, Func<int, JObject> findWorkItemFields)
        {
            var changeset = Find(id);
            var json = Summary(collectionUrl, changeset);
            if (includeDetails)
            {
                json["checkinNotes"] = new JArray((changeset["checkinNotes"] as JArray ?? new JArray()).Select(note => new JObject { ["name"] = note["name"], ["value"] = note["value"] }));
            }

            if (includeWorkItems)
            {
                json["workItems"] = new JArray((changeset["workItems"] as JArray ?? new JArray()).Select(workItemId =>
                {
                    var fields = findWorkItemFields((int)workItemId);
                    return new JObject
                    {
                        ["id"] = workItemId,
                        ["title"] = fields?["System.Title"],
                        ["state"] = fields?["System.State"],
                        ["workItemType"] = fields?["System.WorkItemType"],
                        ["assignedTo"] = fields?["System.AssignedTo"] is JObject person ? person["displayName"] : fields?["System.AssignedTo"],
                        ["url"] = $"{collectionUrl}/_apis/wit/workItems/{workItemId}",
                    };
                }));
            }

            return json;
        }

        /// <summary>The changes of one changeset, paged by top and skip.</summary>
        public JObject GetChanges(int id, int? top, int? skip)
        {
            var changes = Changes(Find(id)).Skip(skip ?? 0).Take(top ?? 100).Select(change => new JObject
            {
                ["item"] = new JObject
                {
                    ["itemId"] = change["itemId"],
                    ["version"] = id,
                    ["path"] = change["path"],
                    ["isFolder"] = change["isFolder"] ?? false,
                },
                ["changeType"] = change["changeType"],
            });
            return List(changes);
        }

        public JObject BuildServerVersion() => new JObject { ["buildServerVersion"] = data["buildServerVersion"] };

        public JObject AttachmentSettings() => new JObject { ["maxAttachmentSize"] = data["maxAttachmentSize"] };

        private JObject Find(int id)
        {
            return Changesets.FirstOrDefault(changeset => (int)changeset["changesetId"] == id)
                   ?? throw new KeyNotFoundException($"TF14019: The changeset {id} does not exist.");
        }

        private static IEnumerable<JObject> Changes(JObject changeset) => (changeset["changes"] as JArray ?? new JArray()).OfType<JObject>();

        private static bool IsUnder(string path, string folder)
        {
            folder = folder.TrimEnd('/', '*');
            return string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
                   || (path ?? string.Empty).StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
        }

        private static JObject Summary(string collectionUrl, JObject changeset)
        {
            var id = (int)changeset["changesetId"];
            return new JObject
            {
                ["changesetId"] = id,
                ["url"] = $"{collectionUrl}/_apis/tfvc/changesets/{id}",
                ["author"] = changeset["author"],
                ["checkedInBy"] = changeset["checkedInBy"] ?? changeset["author"],
                ["createdDate"] = changeset["createdDate"],
                ["comment"] = changeset["comment"],
            };
        }

        private static JObject List(IEnumerable<JToken> items)
        {
            var array = new JArray(items);
            return new JObject { ["count"] = array.Count, ["value"] = array };
        }
    }
}
