// Stands in for a TFS server (none can be had here): the routes of the TFVC history and of the collection settings
// the client object model reads, served from VersionControlStore (seeded from tfvc.json beside the program).
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TfsServer
{
    public partial class TfsStandIn
    {
        private VersionControlStore versionControl;

        protected void RegisterVersionControlRoutes()
        {
            versionControl = new VersionControlStore();
            Map("GET", "/_apis/tfvc/changesets", r => versionControl.ListChangesets(r.CollectionUrl, r.Query("searchCriteria.itemPath"),
                r.QueryInt("searchCriteria.fromId"), r.QueryInt("searchCriteria.toId"), r.QueryInt("$top"), r.QueryInt("$skip")));
            Map("GET", "/_apis/tfvc/changesets/(?<id>\\d+)", r => Changeset(() => versionControl.GetChangeset(r.CollectionUrl, int.Parse(r["id"]),
                r.QueryBool("includeDetails"), r.QueryBool("includeWorkItems"), id => workItems.TryGetValue(id, out var item) && !item.Deleted ? item.Fields : null)));
            Map("GET", "/_apis/tfvc/changesets/(?<id>\\d+)/changes", r => Changeset(() => versionControl.GetChanges(int.Parse(r["id"]), r.QueryInt("$top"), r.QueryInt("$skip"))));
            Map("GET", "/_apis/build/serverVersion", r => versionControl.BuildServerVersion());
            Map("GET", "/_apis/wit/attachmentSettings", r => versionControl.AttachmentSettings());
        }

        private static JObject Changeset(System.Func<JObject> read)
        {
            try
            {
                return read();
            }
            catch (KeyNotFoundException e)
            {
                throw new ServerError(404, e.Message);
            }
        }
    }
}
