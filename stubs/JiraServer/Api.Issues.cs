// Stand-in for a Jira server (used only for local runs and tests): issue endpoints, search and field metadata.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JiraServer
{
    public static partial class Api
    {
        private static Reply CreateIssue(Store s, Call c)
        {
            var body = c.Json as JObject ?? throw new Reply(400, Server.Errors("Request body must be an object."));
            var fields = body["fields"] as JObject ?? throw new Reply(400, Server.Errors("Field 'fields' is required."));
            var issue = s.CreateIssue(fields, c.User);
            if (body["update"] is JObject update) s.EditIssue(issue, null, update, c.User);
            return Ok(new JObject { ["id"] = issue.Id.ToString(CultureInfo.InvariantCulture), ["key"] = issue.Key, ["self"] = c.BaseUrl + "/rest/api/2/issue/" + issue.Id }, 201);
        }

        private static Reply EditIssue(Store s, Call c)
        {
            var issue = Issue(s, c);
            var body = c.Json as JObject ?? throw new Reply(400, Server.Errors("Request body must be an object."));
            s.EditIssue(issue, body["fields"] as JObject, body["update"] as JObject, c.User);
            return NoContent();
        }

        private static Reply DeleteIssue(Store s, Call c)
        {
            var issue = Issue(s, c);
            var subtasks = s.Issues.Where(i => i.ParentKey == issue.Key).ToList();
            if (subtasks.Count > 0 && c.Query["deleteSubtasks"] != "true")
                throw new Reply(400, Server.Errors("The issue has subtasks; set deleteSubtasks=true to delete them as well."));
            subtasks.ForEach(s.DeleteIssue);
            s.DeleteIssue(issue);
            return NoContent();
        }

        /// <summary>
        /// POST search: {jql, startAt, maxResults, fields, expand}; the body's "total" counts every match.
        /// </summary>
        private static Reply Search(Store s, Call c, JObject body)
        {
            var found = Jql.Search(s, c.User, (string)body?["jql"]);
            int startAt = (int?)body?["startAt"] ?? 0;
            int maxResults = Math.Min((int?)body?["maxResults"] ?? 50, 1000);
            string expand = body?["expand"] is JArray e ? string.Join(",", e) : (string)body?["expand"];
            string fields = body?["fields"] is JArray f ? string.Join(",", f) : (string)body?["fields"];
            return Ok(new JObject
            {
                ["expand"] = "schema,names", ["startAt"] = startAt, ["maxResults"] = maxResults, ["total"] = found.Count,
                ["issues"] = new JArray(found.Skip(startAt).Take(maxResults).Select(i => IssueJson(s, c, i, expand, fields)))
            });
        }

        /// <summary>The issue as Jira answers it; "expand" may ask for renderedFields, changelog and names.</summary>
        public static JObject IssueJson(Store s, Call c, Issue issue, string expand, string fieldList)
        {
            var expands = (expand ?? "").Split(',').Select(x => x.Trim()).ToList();
            var fields = (JObject)issue.Fields.DeepClone();
            fields["comment"] = new JObject
            {
                ["comments"] = new JArray(issue.Comments.Select(x => CommentJson(c, issue, x))), ["maxResults"] = issue.Comments.Count,
                ["total"] = issue.Comments.Count, ["startAt"] = 0
            };
            fields["attachment"] = new JArray(s.Attachments.Where(a => a.IssueKey == issue.Key).Select(a => AttachmentJson(c, a)));
            fields["issuelinks"] = new JArray(s.Links.Where(l => l.SourceKey == issue.Key || l.TargetKey == issue.Key).Select(l => LinkJson(s, c, l, issue.Key)));
            fields["subtasks"] = new JArray(s.Issues.Where(i => i.ParentKey == issue.Key).Select(Store.IssueRef));
            // Every worklog is embedded here, while Jira puts at most 20 in an issue's worklog
            // field and leaves the rest to the worklog endpoint, with total still counting all of
            // them.
            fields["worklog"] = new JObject { ["startAt"] = 0, ["maxResults"] = issue.Worklogs.Count, ["total"] = issue.Worklogs.Count, ["worklogs"] = new JArray(issue.Worklogs) };
            fields["timespent"] = issue.Worklogs.Count == 0 ? null : (JToken)issue.Worklogs.Sum(w => (long)w["timeSpentSeconds"]);
            if (!string.IsNullOrEmpty(fieldList) && fieldList != "*all" && fieldList != "*navigable")
            {
                var wanted = fieldList.Split(',').Select(x => x.Trim()).ToList();
                bool onlyExclusions = wanted.All(w => w.StartsWith("-", StringComparison.Ordinal));
                foreach (var name in fields.Properties().Select(p => p.Name).ToList())
                {
                    if (wanted.Contains("-" + name) || (!onlyExclusions && !wanted.Contains(name))) fields.Remove(name);
                }
            }
            var json = new JObject
            {
                ["expand"] = "renderedFields,names,schema,operations,editmeta,changelog,versionedRepresentations",
                ["id"] = issue.Id.ToString(CultureInfo.InvariantCulture), ["self"] = c.BaseUrl + "/rest/api/2/issue/" + issue.Id, ["key"] = issue.Key,
                ["fields"] = fields
            };
            if (expands.Contains("renderedFields"))
            {
                var rendered = new JObject();
                foreach (var p in fields.Properties())
                {
                    string type = (string)s.Schema(p.Name)?["type"];
                    rendered[p.Name] = p.Value.Type != JTokenType.String ? null
                        : type == "string" ? Render(s, issue, (string)p.Value)
                        : type == "datetime" || type == "date" ? RenderDate((string)p.Value, type == "date") : null;
                }
                rendered["comment"] = new JObject
                {
                    ["comments"] = new JArray(issue.Comments.Select(x =>
                    {
                        var r = CommentJson(c, issue, x);
                        r["body"] = Render(s, issue, (string)x["body"]);
                        r["created"] = RenderDate((string)x["created"], false);
                        r["updated"] = RenderDate((string)x["updated"], false);
                        return r;
                    })),
                    ["maxResults"] = issue.Comments.Count, ["total"] = issue.Comments.Count, ["startAt"] = 0
                };
                json["renderedFields"] = rendered;
            }
            if (expands.Contains("names"))
                json["names"] = new JObject(fields.Properties().Select(p => new JProperty(p.Name, FieldName(s, p.Name))));
            if (expands.Contains("changelog"))
                json["changelog"] = new JObject { ["startAt"] = 0, ["maxResults"] = issue.Histories.Count, ["total"] = issue.Histories.Count, ["histories"] = new JArray(issue.Histories.Select(h => h.DeepClone())) };
            return json;
        }

        /// <summary>
        /// Wiki text as HTML: escaped, one paragraph per blank-line block, line breaks kept, "h1." to "h3." headings,
        /// "* " and "# " lines as lists, *bold*, _italic_, [text|url] links, and !name! / !name|...! of an attached image
        /// shown from /secure/attachment/{id}/{id}_{name}, as Jira Server renders them.
        /// </summary>
        private static string Render(Store s, Issue issue, string wiki)
        {
            var html = new StringBuilder();
            // Only the markup named above is turned into HTML; Jira's renderer also handles tables
            // and {code}, {quote} and {color} blocks, and here those stay as escaped text.
            foreach (var paragraph in wiki.Replace("\r\n", "\n").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var text = new List<string>();
                string list = null;
                void Close()
                {
                    if (text.Count > 0) html.Append("<p>" + string.Join("<br/>\n", text) + "</p>\n");
                    if (list != null) html.Append("</" + list + ">\n");
                    text.Clear();
                    list = null;
                }
                foreach (var line in paragraph.Split('\n'))
                {
                    var heading = Regex.Match(line, @"^h([1-3])\.\s+(.*)");
                    var item = Regex.Match(line, @"^([*#])\s+(.*)");
                    if (heading.Success)
                    {
                        Close();
                        html.Append("<h" + heading.Groups[1].Value + ">" + Inline(heading.Groups[2].Value) + "</h" + heading.Groups[1].Value + ">\n");
                    }
                    else if (item.Success)
                    {
                        string tag = item.Groups[1].Value == "*" ? "ul" : "ol";
                        if (list != tag)
                        {
                            Close();
                            html.Append("<" + tag + ">\n");
                            list = tag;
                        }
                        html.Append("<li>" + Inline(item.Groups[2].Value) + "</li>\n");
                    }
                    else
                    {
                        if (list != null) Close();
                        text.Add(Inline(line));
                    }
                }
                Close();
            }
            return Regex.Replace(html.ToString().TrimEnd('\n'), "!([^!|\n]+)(\\|[^!\n]*)?!", m =>
            {
                string name = WebUtility.HtmlDecode(m.Groups[1].Value);
                var attachment = s.Attachments.FirstOrDefault(a => a.IssueKey == issue.Key && a.FileName == name);
                if (attachment == null) return m.Value;
                string src = "/secure/attachment/" + attachment.Id + "/" + attachment.Id + "_" + Uri.EscapeDataString(name);
                return "<span class=\"image-wrap\" style=\"\"><img src=\"" + src + "\" style=\"border: 0px solid black\" /></span>";
            });
        }

        private static string Inline(string wiki)
        {
            string html = Regex.Replace(WebUtility.HtmlEncode(wiki), @"\[([^|\]]+)\|([^\]]+)\]", "<a href=\"$2\">$1</a>");
            html = Regex.Replace(html, @"(?<![\w*])\*([^*]+)\*(?![\w*])", "<b>$1</b>");
            return Regex.Replace(html, @"(?<![\w_])_([^_]+)_(?![\w_])", "<em>$1</em>");
        }

        /// <summary>Dates in renderedFields read as Jira shows them, e.g. "14/Dec/26 5:44 AM".</summary>
        private static string RenderDate(string stored, bool dateOnly)
        {
            // The stored time is always shown in UTC with one fixed pattern, whereas Jira renders
            // dates in the viewing user's time zone and in the instance's configured format.
            var date = DateTime.Parse(stored, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return date.ToString(dateOnly ? "dd/MMM/yy" : "dd/MMM/yy h:mm tt", CultureInfo.InvariantCulture);
        }

        private static string FieldName(Store s, string fieldId) =>
            (string)s.CustomFields.FirstOrDefault(f => (string)f["id"] == fieldId)?["name"] ?? (Store.SystemFields.TryGetValue(fieldId, out var f2) ? f2.Name : fieldId);

        public static JObject CommentJson(Call c, Issue issue, JObject comment)
        {
            var json = (JObject)comment.DeepClone();
            json["self"] = c.BaseUrl + "/rest/api/2/issue/" + issue.Id + "/comment/" + comment["id"];
            return json;
        }

        public static JObject AttachmentJson(Call c, Attachment a) => new JObject
        {
            ["self"] = c.BaseUrl + "/rest/api/2/attachment/" + a.Id, ["id"] = a.Id.ToString(CultureInfo.InvariantCulture), ["filename"] = a.FileName,
            ["author"] = Store.UserRef(a.Author), ["created"] = a.Created, ["size"] = a.Content.Length, ["mimeType"] = a.MimeType,
            ["content"] = c.BaseUrl + "/secure/attachment/" + a.Id + "/" + Uri.EscapeDataString(a.FileName)
        };

        /// <summary>A link as one end sees it: the source lists the other end as outwardIssue, the target as inwardIssue.</summary>
        public static JObject LinkJson(Store s, Call c, IssueLink link, string fromKey)
        {
            var json = new JObject { ["id"] = link.Id.ToString(CultureInfo.InvariantCulture), ["self"] = c.BaseUrl + "/rest/api/2/issueLink/" + link.Id, ["type"] = LinkTypeJson(c, link.Type) };
            if (link.SourceKey == fromKey) json["outwardIssue"] = Store.IssueRef(s.FindIssue(link.TargetKey));
            else json["inwardIssue"] = Store.IssueRef(s.FindIssue(link.SourceKey));
            return json;
        }

        // ---- fields and metadata -------------------------------------------------------------------

        private static IEnumerable<JObject> AllFields(Store s)
        {
            foreach (var f in Store.SystemFields)
            {
                var clauses = new JArray(f.Key);
                if (f.Key == "issuetype") clauses.Add("type");
                if (f.Key == "parent") clauses = new JArray("parent");
                yield return new JObject
                {
                    ["id"] = f.Key, ["key"] = f.Key, ["name"] = f.Value.Name, ["custom"] = false, ["orderable"] = f.Value.Settable, ["navigable"] = true,
                    ["searchable"] = true, ["clauseNames"] = clauses, ["schema"] = s.Schema(f.Key)
                };
            }
            foreach (var f in s.CustomFields)
            {
                string id = (string)f["id"];
                yield return new JObject
                {
                    ["id"] = id, ["key"] = id, ["name"] = f["name"], ["custom"] = true, ["orderable"] = true, ["navigable"] = true, ["searchable"] = true,
                    ["clauseNames"] = new JArray("cf[" + id.Substring("customfield_".Length) + "]", f["name"]), ["schema"] = s.Schema(id)
                };
            }
        }

        /// <summary>Create or edit screen fields of an issue type, each with schema, operations and allowed values.</summary>
        private static JObject FieldsMeta(Store s, Call c, JToken issueTypeRef, bool create, bool withFieldId, JObject project = null)
        {
            var type = Store.FindByIdOrName(s.IssueTypes, issueTypeRef);
            var result = new JObject();
            // This list of system fields is fixed, and every custom field follows it for every
            // issue type and project, whereas Jira builds the list from the screen configured for
            // that project and issue type.
            var ids = new[] { "summary", "issuetype", "description", "priority", "assignee", "reporter", "labels", "duedate", "environment", "timetracking" }.ToList();
            if (create) ids.Insert(1, "project");
            if ((bool)type["subtask"]) ids.Add("parent");
            if (!create) ids.AddRange(new[] { "resolution", "comment", "issuelinks" });
            ids.AddRange(s.CustomFields.Select(f => (string)f["id"]));
            foreach (var id in ids)
            {
                var schema = s.Schema(id);
                bool array = (string)schema["type"] == "array" && id != "comment";
                var meta = new JObject
                {
                    ["required"] = id == "summary" || id == "issuetype" || id == "project" || id == "parent",
                    ["schema"] = schema, ["name"] = FieldName(s, id), ["key"] = id, ["hasDefaultValue"] = id == "priority",
                    ["operations"] = id == "comment" ? new JArray("add") : id == "issuelinks" ? new JArray("add") : array ? new JArray("add", "set", "remove") : new JArray("set")
                };
                if (withFieldId) meta["fieldId"] = id;
                JArray allowed = null;
                switch (id)
                {
                    case "issuetype": allowed = new JArray((project != null ? s.ProjectIssueTypes(project) : s.IssueTypes).Where(t => (bool)t["subtask"] == (bool)type["subtask"]).Select(t => IssueTypeJson(c, t))); break;
                    case "project": allowed = new JArray(ProjectJson(s, c, project, false)); break;
                    case "priority": allowed = new JArray(s.Priorities.Select(p => Named(c, p, "priority"))); break;
                    case "resolution": allowed = new JArray(s.Resolutions.Select(r => Named(c, r, "resolution"))); break;
                }
                var options = s.CustomFields.FirstOrDefault(f => (string)f["id"] == id)?["options"] as JArray;
                if (options != null)
                    allowed = new JArray(options.Select(o => new JObject { ["self"] = c.BaseUrl + "/rest/api/2/customFieldOption/" + o["id"], ["value"] = o["value"], ["id"] = o["id"] }));
                if (id == "assignee" || id == "reporter" || (string)schema["type"] == "user")
                    meta["autoCompleteUrl"] = c.BaseUrl + "/rest/api/latest/user/search?username=";
                if (allowed != null) meta["allowedValues"] = allowed;
                result[id] = meta;
            }
            return result;
        }

        /// <summary>issue/createmeta (classic form); Jira Server/Data Center 9 and later no longer serve it.</summary>
        private static Reply ClassicCreateMeta(Store s, Call c)
        {
            if (!IsCloud(s) && Version(s)[0] >= 9) throw NotFound("null for uri: " + c.Request.Url);
            var keys = (c.Query["projectKeys"] ?? "").Split(',').Concat((c.Query["projectIds"] ?? "").Split(',')).Where(k => k.Length > 0).ToList();
            var typeIds = (c.Query["issuetypeIds"] ?? "").Split(',').Where(k => k.Length > 0).ToList();
            var typeNames = (c.Query["issuetypeNames"] ?? "").Split(',').Where(k => k.Length > 0).ToList();
            bool withFields = (c.Query["expand"] ?? "").Contains("projects.issuetypes.fields");
            var projects = s.Projects.Where(p => keys.Count == 0 || keys.Any(k => string.Equals(k, (string)p["key"], StringComparison.OrdinalIgnoreCase) || k == (string)p["id"]));
            return Ok(new JObject
            {
                ["expand"] = "projects",
                ["projects"] = new JArray(projects.Select(p =>
                {
                    var json = ProjectJson(s, c, p, false);
                    json["issuetypes"] = new JArray(s.ProjectIssueTypes(p)
                        .Where(t => (typeIds.Count == 0 || typeIds.Contains((string)t["id"])) && (typeNames.Count == 0 || typeNames.Contains((string)t["name"])))
                        .Select(t =>
                        {
                            var type = IssueTypeJson(c, t);
                            type["expand"] = "fields";
                            if (withFields) type["fields"] = FieldsMeta(s, c, t, true, false, p);
                            return type;
                        }));
                    return json;
                }))
            });
        }

        /// <summary>Paged create meta exists on Cloud and from Jira 8.4 on Server/Data Center.</summary>
        private static void RequirePagedCreateMeta(Store s, Call c)
        {
            var v = Version(s);
            if (!IsCloud(s) && (v[0] < 8 || (v[0] == 8 && v[1] < 4))) throw NotFound("null for uri: " + c.Request.Url);
        }

        private static Reply PagedIssueTypes(Store s, Call c)
        {
            RequirePagedCreateMeta(s, c);
            var project = Project(s, c);
            return PagedValues(c, s.ProjectIssueTypes(project).Select(t => IssueTypeJson(c, t)));
        }

        private static Reply PagedFields(Store s, Call c)
        {
            RequirePagedCreateMeta(s, c);
            var project = Project(s, c);
            var type = s.ProjectIssueTypes(project).FirstOrDefault(t => (string)t["id"] == c["t"]) ?? throw NotFound("Issue type with id " + c["t"] + " does not exist in the project.");
            return PagedValues(c, FieldsMeta(s, c, type, true, true, project).Properties().Select(p => (JObject)p.Value));
        }

        private static Reply PagedValues(Call c, IEnumerable<JObject> all)
        {
            var list = all.ToList();
            int startAt = c.Int("startAt", 0), maxResults = c.Int("maxResults", 50);
            return Ok(new JObject
            {
                ["maxResults"] = maxResults, ["startAt"] = startAt, ["total"] = list.Count, ["isLast"] = startAt + maxResults >= list.Count,
                ["values"] = new JArray(list.Skip(startAt).Take(maxResults))
            });
        }
    }
}
