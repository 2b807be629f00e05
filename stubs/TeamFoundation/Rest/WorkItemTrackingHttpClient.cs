// Stands in for Microsoft.TeamFoundation.WorkItemTracking.WebApi (client library not served here): the work item
// tracking REST client, sending its requests to {collection}[/{project}]/_apis/wit/... with JSON in and out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    public enum WorkItemExpand
    {
        None = 0,
        Relations = 1,
        Fields = 2,
        Links = 3,
        All = 4,
    }

    public enum WorkItemTypeFieldsExpandLevel
    {
        None = 0,
        AllowedValues = 1,
        DependentFields = 2,
        All = 3,
    }

    public enum GetFieldsExpand
    {
        None = 0,
        ExtensionFields = 1,
        IncludeDeleted = 2,
    }

    public enum CommentSortOrder
    {
        Asc = 1,
        Desc = 2,
    }

    public abstract class WorkItemTrackingHttpClientBase : VssHttpClientBase
    {
        /// <summary>
        /// Each call here sends its fixed path and fixed API version. The public client instead
        /// looks each resource up on the server by its location id and builds the route and the
        /// negotiated version from that answer, so a server that moves or versions a route
        /// differently will see different requests from this stub.
        /// </summary>
        private const string ApiVersion = "7.1";
        private const string PatchMediaType = "application/json-patch+json";

        protected WorkItemTrackingHttpClientBase(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        protected WorkItemTrackingHttpClientBase(Uri baseUrl, VssCredentials credentials, params DelegatingHandler[] handlers) : base(baseUrl, credentials, handlers)
        {
        }

        protected WorkItemTrackingHttpClientBase(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings) : base(baseUrl, credentials, settings)
        {
        }

        protected WorkItemTrackingHttpClientBase(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings, params DelegatingHandler[] handlers) : base(baseUrl, credentials, settings, handlers)
        {
        }

        protected WorkItemTrackingHttpClientBase(Uri baseUrl, HttpMessageHandler pipeline, bool disposeHandler) : base(baseUrl, pipeline, disposeHandler)
        {
        }

        private static string ExpandValue(WorkItemExpand? expand)
        {
            return expand?.ToString().ToLowerInvariant();
        }

        public Task<WorkItem> GetWorkItemAsync(int id, IEnumerable<string> fields = null, DateTime? asOf = null, WorkItemExpand? expand = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<WorkItem>(HttpMethod.Get, "_apis/wit/workitems/" + id, new[]
            {
                Q("fields", fields == null ? null : string.Join(",", fields)),
                Q("asOf", asOf?.ToUniversalTime().ToString("o")),
                Q("$expand", ExpandValue(expand)),
                Q("api-version", ApiVersion),
            }, null, cancellationToken);
        }

        public Task<List<WorkItem>> GetRevisionsAsync(int id, int? top = null, int? skip = null, WorkItemExpand? expand = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendForListAsync<WorkItem>(HttpMethod.Get, $"_apis/wit/workItems/{id}/revisions", new[]
            {
                Q("$top", top), Q("$skip", skip), Q("$expand", ExpandValue(expand)), Q("api-version", ApiVersion),
            }, null, cancellationToken);
        }

        public Task<WorkItem> CreateWorkItemAsync(JsonPatchDocument document, string project, string type, bool? validateOnly = null, bool? bypassRules = null, bool? suppressNotifications = null, WorkItemExpand? expand = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<WorkItem>(HttpMethod.Post, $"{Escape(project)}/_apis/wit/workitems/${Escape(type)}", new[]
            {
                Q("validateOnly", validateOnly), Q("bypassRules", bypassRules), Q("suppressNotifications", suppressNotifications),
                Q("$expand", ExpandValue(expand)), Q("api-version", ApiVersion),
            }, document, cancellationToken, PatchMediaType);
        }

        public Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument document, int id, bool? validateOnly = null, bool? bypassRules = null, bool? suppressNotifications = null, WorkItemExpand? expand = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<WorkItem>(new HttpMethod("PATCH"), "_apis/wit/workitems/" + id, new[]
            {
                Q("validateOnly", validateOnly), Q("bypassRules", bypassRules), Q("suppressNotifications", suppressNotifications),
                Q("$expand", ExpandValue(expand)), Q("api-version", ApiVersion),
            }, document, cancellationToken, PatchMediaType);
        }

        public Task<WorkItemDelete> DeleteWorkItemAsync(int id, bool? destroy = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<WorkItemDelete>(HttpMethod.Delete, "_apis/wit/workitems/" + id, new[] { Q("destroy", destroy), Q("api-version", ApiVersion) }, null, cancellationToken);
        }

        /// <summary>The comments of a work item as the history of its revisions (fromRevision counts from 1).</summary>
        public Task<WorkItemComments> GetCommentsAsync(int id, int? fromRevision = null, int? top = null, CommentSortOrder? order = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<WorkItemComments>(HttpMethod.Get, $"_apis/wit/workItems/{id}/comments", new[]
            {
                Q("fromRevision", fromRevision), Q("$top", top), Q("order", order?.ToString().ToLowerInvariant()), Q("api-version", "5.0-preview.2"),
            }, null, cancellationToken);
        }

        public Task<WorkItemQueryResult> QueryByWiqlAsync(Wiql wiql, string project, bool? timePrecision = null, int? top = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<WorkItemQueryResult>(HttpMethod.Post, Escape(project) + "/_apis/wit/wiql", new[]
            {
                Q("timePrecision", timePrecision), Q("$top", top), Q("api-version", ApiVersion),
            }, wiql, cancellationToken);
        }

        public Task<WorkItemQueryResult> QueryByWiqlAsync(Wiql wiql, bool? timePrecision = null, int? top = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<WorkItemQueryResult>(HttpMethod.Post, "_apis/wit/wiql", new[]
            {
                Q("timePrecision", timePrecision), Q("$top", top), Q("api-version", ApiVersion),
            }, wiql, cancellationToken);
        }

        public Task<List<WorkItemRelationType>> GetRelationTypesAsync(object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendForListAsync<WorkItemRelationType>(HttpMethod.Get, "_apis/wit/workitemrelationtypes", new[] { Q("api-version", ApiVersion) }, null, cancellationToken);
        }

        public Task<List<WorkArtifactLink>> GetWorkArtifactLinkTypesAsync(object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendForListAsync<WorkArtifactLink>(HttpMethod.Get, "_apis/wit/artifactlinktypes", new[] { Q("api-version", "7.1-preview.1") }, null, cancellationToken);
        }

        public Task<List<WorkItemType>> GetWorkItemTypesAsync(string project, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendForListAsync<WorkItemType>(HttpMethod.Get, Escape(project) + "/_apis/wit/workitemtypes", new[] { Q("api-version", ApiVersion) }, null, cancellationToken);
        }

        public Task<List<WorkItemTypeFieldInstance>> GetWorkItemTypeFieldsAsync(string project, string type, WorkItemTypeFieldsExpandLevel? expand = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendForListAsync<WorkItemTypeFieldInstance>(HttpMethod.Get, $"{Escape(project)}/_apis/wit/workitemtypes/{Escape(type)}/fields", new[]
            {
                Q("$expand", expand?.ToString().ToLowerInvariant()), Q("api-version", ApiVersion),
            }, null, cancellationToken);
        }

        public Task<WorkItemTypeFieldInstance> GetWorkItemTypeFieldAsync(string project, string type, string field, WorkItemTypeFieldsExpandLevel? expand = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<WorkItemTypeFieldInstance>(HttpMethod.Get, $"{Escape(project)}/_apis/wit/workitemtypes/{Escape(type)}/fields/{Escape(field)}", new[]
            {
                Q("$expand", expand?.ToString().ToLowerInvariant()), Q("api-version", ApiVersion),
            }, null, cancellationToken);
        }

        public Task<WorkItemField> GetFieldAsync(string project, string fieldNameOrRefName, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync<WorkItemField>(HttpMethod.Get, $"{Escape(project)}/_apis/wit/fields/{Escape(fieldNameOrRefName)}", new[] { Q("api-version", ApiVersion) }, null, cancellationToken);
        }

        public Task<List<WorkItemField>> GetFieldsAsync(string project, GetFieldsExpand? expand = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendForListAsync<WorkItemField>(HttpMethod.Get, Escape(project) + "/_apis/wit/fields", new[]
            {
                Q("$expand", expand?.ToString().ToLowerInvariant()), Q("api-version", ApiVersion),
            }, null, cancellationToken);
        }

        public Task<WorkItemClassificationNode> GetClassificationNodeAsync(string project, TreeStructureGroup structureGroup, string path = null, int? depth = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var relative = $"{Escape(project)}/_apis/wit/classificationnodes/{structureGroup}";
            if (!string.IsNullOrEmpty(path))
            {
                relative += "/" + path.Trim('/');
            }

            return SendAsync<WorkItemClassificationNode>(HttpMethod.Get, relative, new[] { Q("$depth", depth), Q("api-version", ApiVersion) }, null, cancellationToken);
        }

        public async Task<AttachmentReference> CreateAttachmentAsync(Stream uploadStream, Guid project, string fileName = null, string uploadType = null, string areaPath = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var content = new StreamContent(uploadStream);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            var query = new[] { Q("fileName", fileName), Q("uploadType", uploadType), Q("areaPath", areaPath), Q("api-version", ApiVersion) };
            using (var response = await SendRawAsync(HttpMethod.Post, project + "/_apis/wit/attachments", query, content, cancellationToken).ConfigureAwait(false))
            {
                return await ReadAsync<AttachmentReference>(response).ConfigureAwait(false);
            }
        }
    }

    public class WorkItemTrackingHttpClient : WorkItemTrackingHttpClientBase
    {
        public WorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        public WorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials, params DelegatingHandler[] handlers) : base(baseUrl, credentials, handlers)
        {
        }

        public WorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings) : base(baseUrl, credentials, settings)
        {
        }

        public WorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings, params DelegatingHandler[] handlers) : base(baseUrl, credentials, settings, handlers)
        {
        }

        public WorkItemTrackingHttpClient(Uri baseUrl, HttpMessageHandler pipeline, bool disposeHandler) : base(baseUrl, pipeline, disposeHandler)
        {
        }
    }
}
