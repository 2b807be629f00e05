// Stands in for Microsoft.TeamFoundation.VersionControl.Client (TFS client object model, not served here): the TFVC
// history of a project collection, read from the server's TFVC REST API ({collection}/_apis/tfvc/changesets...).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    [Flags]
    public enum ChangeType
    {
        None = 1,
        Add = 2,
        Edit = 4,
        Encoding = 8,
        Rename = 16,
        Delete = 32,
        Undelete = 64,
        Branch = 128,
        Merge = 256,
        Lock = 512,
        Rollback = 1024,
        SourceRename = 2048,
        Property = 8192,
    }

    public enum ItemType
    {
        Any = 0,
        Folder = 1,
        File = 2,
    }

    public enum RecursionType
    {
        None = 0,
        OneLevel = 1,
        Full = 120,
    }

    public abstract class VersionSpec
    {
        internal abstract int ChangesetNumber { get; }
    }

    public class ChangesetVersionSpec : VersionSpec
    {
        public ChangesetVersionSpec(int changeset)
        {
            ChangesetId = changeset;
        }

        public int ChangesetId { get; }

        internal override int ChangesetNumber => ChangesetId;
    }

    public class QueryHistoryParameters
    {
        public QueryHistoryParameters(string itemSpec, RecursionType recursion)
        {
            ItemSpec = itemSpec;
            RecursionType = recursion;
            MaxResults = int.MaxValue;
        }

        public string ItemSpec { get; }

        public RecursionType RecursionType { get; }

        public VersionSpec VersionStart { get; set; }

        public VersionSpec VersionEnd { get; set; }

        public int MaxResults { get; set; }

        public bool IncludeChanges { get; set; }

        /// <summary>
        /// SlotMode is stored but QueryHistory never reads it. The real client uses it to choose
        /// between the history of the path slot and the history of the item that is there now,
        /// across renames.
        /// </summary>
        public bool SlotMode { get; set; }
    }

    public class Item
    {
        internal Item(JObject item)
        {
            ItemId = (int?)item["itemId"] ?? 0;
            ServerItem = (string)item["path"];
            ItemType = (bool?)item["isFolder"] == true ? ItemType.Folder : ItemType.File;
            ChangesetId = (int?)item["version"] ?? 0;
        }

        public int ItemId { get; }

        public ItemType ItemType { get; }

        public string ServerItem { get; }

        public int ChangesetId { get; }
    }

    public class Change
    {
        internal Change(JObject change)
        {
            Item = new Item(change["item"] as JObject ?? new JObject());
            ChangeType = ParseChangeType((string)change["changeType"]);
        }

        public Item Item { get; }

        public ChangeType ChangeType { get; }

        /// <summary>"add, edit, encoding" and the like; names the enum does not know are left out.</summary>
        private static ChangeType ParseChangeType(string text)
        {
            var result = (ChangeType)0;
            foreach (var name in (text ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Enum.TryParse(name, true, out ChangeType flag))
                {
                    result |= flag;
                }
            }

            return result == 0 ? ChangeType.None : result;
        }
    }

    public class CheckinNoteFieldValue
    {
        public CheckinNoteFieldValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class CheckinNote
    {
        public CheckinNote(CheckinNoteFieldValue[] values)
        {
            Values = values ?? new CheckinNoteFieldValue[0];
        }

        public CheckinNoteFieldValue[] Values { get; }
    }

    public class AssociatedWorkItemInfo
    {
        internal AssociatedWorkItemInfo(JObject workItem)
        {
            Id = (int?)workItem["id"] ?? 0;
            Title = (string)workItem["title"];
            State = (string)workItem["state"];
            WorkItemType = (string)workItem["workItemType"];
            AssignedTo = (string)workItem["assignedTo"];
        }

        public int Id { get; }

        public string Title { get; }

        public string State { get; }

        public string WorkItemType { get; }

        public string AssignedTo { get; }
    }

    /// <summary>One check-in with its notes, associated work items and, when asked for, its changes.</summary>
    public class Changeset
    {
        private readonly VersionControlServer server;
        private WorkItem[] workItems;

        internal Changeset(VersionControlServer server, JObject details, Change[] changes)
        {
            this.server = server;
            ChangesetId = (int)details["changesetId"];
            Comment = (string)details["comment"];
            Owner = UniqueName(details["author"]);
            Committer = UniqueName(details["checkedInBy"]) ?? Owner;
            CreationDate = ((DateTime?)details["createdDate"] ?? DateTime.MinValue).ToLocalTime();
            CheckinNote = new CheckinNote((details["checkinNotes"] as JArray ?? new JArray())
                .Select(note => new CheckinNoteFieldValue((string)note["name"], (string)note["value"])).ToArray());
            AssociatedWorkItems = (details["workItems"] as JArray ?? new JArray()).OfType<JObject>().Select(item => new AssociatedWorkItemInfo(item)).ToArray();
            Changes = changes ?? new Change[0];
        }

        public int ChangesetId { get; }

        public string Comment { get; }

        public string Owner { get; }

        public string Committer { get; }

        public DateTime CreationDate { get; }

        public CheckinNote CheckinNote { get; }

        public AssociatedWorkItemInfo[] AssociatedWorkItems { get; }

        public Change[] Changes { get; }

        /// <summary>The associated work items the user may read (deleted ones are left out), read from the work item store on first use.</summary>
        public WorkItem[] WorkItems => workItems ?? (workItems = AssociatedWorkItems.Select(item => ReadWorkItem(item.Id)).Where(item => item != null).ToArray());

        private WorkItem ReadWorkItem(int id)
        {
            try
            {
                return server.WorkItemStore.GetWorkItem(id);
            }
            catch (DeniedOrNotExistException)
            {
                return null;
            }
        }

        private static string UniqueName(JToken identity)
        {
            return identity is JObject person ? (string)person["uniqueName"] ?? (string)person["displayName"] : (string)identity;
        }
    }

    [Serializable]
    public class ItemNotFoundException : TeamFoundationServerException
    {
        public ItemNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>TFVC of one project collection.</summary>
    public class VersionControlServer
    {
        private readonly TfsTeamProjectCollection collection;

        internal VersionControlServer(TfsTeamProjectCollection collection)
        {
            this.collection = collection;
        }

        internal WorkItemStore WorkItemStore => collection.GetService<WorkItemStore>();

        /// <summary>The newest changeset of the collection (changesets come newest first).</summary>
        public int GetLatestChangesetId()
        {
            var answer = collection.Http.Get("_apis/tfvc/changesets", TfsHttp.Q("$top", 1));
            var latest = (answer?["value"] as JArray ?? new JArray()).FirstOrDefault();
            return latest == null ? 0 : (int)latest["changesetId"];
        }

        /// <summary>
        /// The changesets under the item path within the version range, newest first, at most MaxResults, each with its
        /// notes and work items and, with IncludeChanges, its changes.
        /// </summary>
        public IEnumerable<Changeset> QueryHistory(QueryHistoryParameters parameters)
        {
            var path = parameters.ItemSpec;
            if (parameters.RecursionType == RecursionType.None && path.EndsWith("/*", StringComparison.Ordinal))
            {
                path = path.Substring(0, path.Length - 2);
            }

            var answer = collection.Http.Get("_apis/tfvc/changesets",
                TfsHttp.Q("searchCriteria.itemPath", path),
                TfsHttp.Q("searchCriteria.fromId", parameters.VersionStart?.ChangesetNumber),
                TfsHttp.Q("searchCriteria.toId", parameters.VersionEnd?.ChangesetNumber),
                TfsHttp.Q("$top", parameters.MaxResults));
            return (answer?["value"] as JArray ?? new JArray())
                .Select(summary => (int)summary["changesetId"])
                .Select(id => GetChangeset(id, parameters.IncludeChanges))
                .ToList();
        }

        private Changeset GetChangeset(int changesetId, bool includeChanges)
        {
            var details = (JObject)collection.Http.Get("_apis/tfvc/changesets/" + changesetId,
                TfsHttp.Q("includeDetails", "true"),
                TfsHttp.Q("includeWorkItems", "true"));
            Change[] changes = null;
            if (includeChanges)
            {
                // Only the first 100000 changes of a changeset are read, through $top. The real
                // client returns every change of the changeset.
                var answer = collection.Http.Get("_apis/tfvc/changesets/" + changesetId + "/changes", TfsHttp.Q("$top", 100000));
                changes = (answer?["value"] as JArray ?? new JArray()).OfType<JObject>().Select(change => new Change(change)).ToArray();
            }

            return new Changeset(this, details, changes);
        }
    }
}
