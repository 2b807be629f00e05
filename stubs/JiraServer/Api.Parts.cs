// Stand-in for a Jira server (used only for local runs and tests): comments, attachments, links, transitions,
// properties, worklogs and the agile / greenhopper board and sprint calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;

namespace JiraServer
{
    public static partial class Api
    {
        private static void RegisterIssueParts(Server server)
        {
            var s = server.Store;
            const string I = V + "/issue/(?<key>[^/]+)";

            // comments
            server.Route("GET", I + "/comment", c =>
            {
                var issue = Issue(s, c);
                // The orderBy and expand parameters are not read, so comments always come back in
                // stored order. Jira, by contrast, sorts by orderBy when it is given.
                int startAt = c.Int("startAt", 0), maxResults = c.Int("maxResults", 50);
                return Ok(new JObject
                {
                    ["startAt"] = startAt, ["maxResults"] = maxResults, ["total"] = issue.Comments.Count,
                    ["comments"] = new JArray(issue.Comments.Skip(startAt).Take(maxResults).Select(x => CommentJson(c, issue, x)))
                });
            });
            server.Route("POST", I + "/comment", c =>
            {
                var issue = Issue(s, c);
                var body = (JObject)c.Json;
                return Ok(CommentJson(c, issue, s.AddComment(issue, (string)body["body"], c.User, body["visibility"] as JObject, null)), 201);
            });
            server.Route("POST", "/rest/servicedeskapi/request/(?<key>[^/]+)/comment", c =>
            {
                var issue = s.FindIssue(c["key"]);
                if (issue == null || (string)s.FindProject(issue.ProjectKey)["projectTypeKey"] != "service_desk")
                    throw NotFound("The request does not exist or you do not have access to it.");
                var body = (JObject)c.Json;
                bool isPublic = (bool?)body["public"] ?? true;
                var comment = s.AddComment(issue, (string)body["body"], c.User, null, isPublic);
                var created = DateTime.Parse((string)comment["created"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                return Ok(new JObject
                {
                    ["id"] = comment["id"], ["body"] = comment["body"], ["public"] = isPublic, ["author"] = UserJson(c, c.User),
                    ["created"] = new JObject
                    {
                        ["iso8601"] = created.ToString("yyyy-MM-dd'T'HH:mm:ss+0000", CultureInfo.InvariantCulture), ["jira"] = comment["created"],
                        ["friendly"] = created.ToString("g", CultureInfo.InvariantCulture), ["epochMillis"] = (long)(created - new DateTime(1970, 1, 1)).TotalMilliseconds
                    }
                }, 201);
            });

            // attachments
            server.Route("POST", I + "/attachments", c => AddAttachments(s, c));
            server.Route("GET", V + "/attachment/content/(?<id>\\d+)", c => Download(Attachment(s, c)));
            server.Route("GET", "/secure/attachment/(?<id>\\d+)(?:/[^/]*)?", c => Download(Attachment(s, c)));

            // issue links
            server.Route("POST", V + "/issueLink", c =>
            {
                var body = (JObject)c.Json;
                var type = Store.FindByIdOrName(s.LinkTypes, body["type"]) ?? throw NotFound("No issue link type with name or id found.");
                var source = s.FindIssue((string)(body["inwardIssue"]?["key"] ?? body["inwardIssue"]?["id"])) ?? throw NotFound("Issue Does Not Exist");
                var target = s.FindIssue((string)(body["outwardIssue"]?["key"] ?? body["outwardIssue"]?["id"])) ?? throw NotFound("Issue Does Not Exist");
                s.AddLink(type, source, target, c.User);
                if (body["comment"]?["body"] != null) s.AddComment(target, (string)body["comment"]["body"], c.User, body["comment"]["visibility"] as JObject, null);
                return new Reply(201);
            });
            server.Route("DELETE", V + "/issueLink/(?<id>\\d+)", c =>
            {
                s.RemoveLink(Link(s, c), c.User);
                return NoContent();
            });

            // remote links
            server.Route("GET", I + "/remotelink", c =>
            {
                var issue = Issue(s, c);
                var links = issue.RemoteLinks.Where(l => c.Query["globalId"] == null || (string)l["globalId"] == c.Query["globalId"]);
                return Ok(new JArray(links.Select(l => RemoteLinkJson(c, issue, l))));
            });
            server.Route("POST", I + "/remotelink", c =>
            {
                var issue = Issue(s, c);
                var body = (JObject)c.Json;
                if (body["object"]?["url"] == null || body["object"]?["title"] == null) throw new FieldError("object", "'url' and 'title' are required.");
                var existing = body["globalId"] == null ? null : issue.RemoteLinks.FirstOrDefault(l => (string)l["globalId"] == (string)body["globalId"]);
                var link = (JObject)body.DeepClone();
                link["id"] = existing?["id"] ?? s.NextId();
                if (existing != null) issue.RemoteLinks.Remove(existing);
                issue.RemoteLinks.Add(link);
                var items = new List<JObject> { new JObject { ["field"] = "RemoteIssueLink", ["fieldtype"] = "jira", ["from"] = null, ["fromString"] = null, ["to"] = (string)link["id"], ["toString"] = "This issue links to \"" + link["object"]["title"] + "\"" } };
                s.Record(issue, c.User, items);
                return Ok(new JObject { ["id"] = link["id"], ["self"] = c.BaseUrl + "/rest/api/2/issue/" + issue.Key + "/remotelink/" + link["id"] }, existing == null ? 201 : 200);
            });

            // transitions
            server.Route("GET", I + "/transitions", c =>
            {
                var issue = Issue(s, c);
                bool withFields = (c.Query["expand"] ?? "").Contains("transitions.fields");
                return Ok(new JObject { ["expand"] = "transitions", ["transitions"] = new JArray(Available(s, issue).Select(t => TransitionJson(s, c, t, withFields))) });
            });
            server.Route("POST", I + "/transitions", c => Transition(s, c));

            // properties
            server.Route("GET", I + "/properties", c =>
            {
                var issue = Issue(s, c);
                return Ok(new JObject { ["keys"] = new JArray(issue.Properties.Keys.Select(k => new JObject { ["self"] = c.BaseUrl + "/rest/api/2/issue/" + issue.Id + "/properties/" + k, ["key"] = k })) });
            });
            server.Route("GET", I + "/properties/(?<prop>[^/]+)", c =>
            {
                var issue = Issue(s, c);
                if (!issue.Properties.TryGetValue(c["prop"], out var value)) throw NotFound($"The property with key '{c["prop"]}' does not exist.");
                return Ok(new JObject { ["key"] = c["prop"], ["value"] = value.DeepClone() });
            });
            server.Route("PUT", I + "/properties/(?<prop>[^/]+)", c =>
            {
                var issue = Issue(s, c);
                bool existed = issue.Properties.ContainsKey(c["prop"]);
                issue.Properties[c["prop"]] = c.Json;
                return new Reply(existed ? 200 : 201);
            });
            server.Route("DELETE", I + "/properties/(?<prop>[^/]+)", c =>
            {
                if (!Issue(s, c).Properties.Remove(c["prop"])) throw NotFound($"The property with key '{c["prop"]}' does not exist.");
                return NoContent();
            });

            // worklogs
            server.Route("POST", I + "/worklog", c => AddWorklog(s, c));
        }

        private static Attachment Attachment(Store s, Call c) => s.Attachments.FirstOrDefault(a => a.Id.ToString(CultureInfo.InvariantCulture) == c["id"]) ?? throw NotFound("The attachment with id '" + c["id"] + "' does not exist");

        private static IssueLink Link(Store s, Call c) => s.Links.FirstOrDefault(l => l.Id.ToString(CultureInfo.InvariantCulture) == c["id"]) ?? throw NotFound("No issue link with id '" + c["id"] + "' exists.");

        private static JObject RemoteLinkJson(Call c, Issue issue, JObject link)
        {
            var json = (JObject)link.DeepClone();
            json["self"] = c.BaseUrl + "/rest/api/2/issue/" + issue.Key + "/remotelink/" + link["id"];
            return json;
        }

        private static Reply Download(Attachment a) => new Reply(200) { Bytes = a.Content, ContentType = a.MimeType };

        /// <summary>multipart/form-data upload; Jira refuses it (403) without the X-Atlassian-Token: no-check header.</summary>
        private static Reply AddAttachments(Store s, Call c)
        {
            var issue = Issue(s, c);
            string token = c.Request.Headers["X-Atlassian-Token"];
            if (token != "nocheck" && token != "no-check") throw new Reply(403, Server.Errors("XSRF check failed"));
            var boundary = Regex.Match(c.Request.ContentType ?? "", "boundary=\"?([^\";]+)\"?");
            if (!boundary.Success) throw new Reply(415, Server.Errors("Expected a multipart/form-data body."));
            var added = new List<Attachment>();
            foreach (var part in Multipart(c.Body, boundary.Groups[1].Value))
            {
                if (part.name != "file" || part.fileName == null) continue;
                var attachment = new Attachment
                {
                    Id = s.NextId(), IssueKey = issue.Key, FileName = part.fileName, Content = part.content, Author = c.User, Created = s.Stamp(),
                    MimeType = part.contentType ?? MimeMapping.GetMimeMapping(part.fileName)
                };
                s.Attachments.Add(attachment);
                added.Add(attachment);
            }
            if (added.Count == 0) throw new Reply(400, Server.Errors("No file was sent in the 'file' part."));
            s.Record(issue, c.User, added.Select(a => new JObject
            {
                ["field"] = "Attachment", ["fieldtype"] = "jira", ["from"] = null, ["fromString"] = null, ["to"] = a.Id.ToString(CultureInfo.InvariantCulture), ["toString"] = a.FileName
            }).ToList());
            return Ok(new JArray(added.Select(a => AttachmentJson(c, a))));
        }

        /// <summary>Splits a multipart body into its parts (name, file name, content type, bytes).</summary>
        private static IEnumerable<(string name, string fileName, string contentType, byte[] content)> Multipart(byte[] body, string boundary)
        {
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            string text = latin1.GetString(body);
            foreach (var raw in text.Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
            {
                if (raw.StartsWith("--", StringComparison.Ordinal)) yield break;
                int headerEnd = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0) continue;
                string headers = Encoding.UTF8.GetString(latin1.GetBytes(raw.Substring(0, headerEnd)));
                string content = raw.Substring(headerEnd + 4);
                if (content.EndsWith("\r\n", StringComparison.Ordinal)) content = content.Substring(0, content.Length - 2);
                var name = Regex.Match(headers, "[; ]name=\"([^\"]*)\"");
                var fileName = Regex.Match(headers, "filename=\"([^\"]*)\"");
                var type = Regex.Match(headers, "Content-Type:\\s*([^\r\n;]+)", RegexOptions.IgnoreCase);
                yield return (name.Groups[1].Value, fileName.Success ? fileName.Groups[1].Value : null, type.Success ? type.Groups[1].Value.Trim() : null, latin1.GetBytes(content));
            }
        }

        // ---- transitions ----------------------------------------------------------------------------

        private static IEnumerable<JObject> Available(Store s, Issue issue) =>
            s.Transitions.Where(t => ((JArray)t["from"]).Any(f => (string)f == (string)issue.Fields["status"]["id"]));

        private static JObject TransitionJson(Store s, Call c, JObject transition, bool withFields)
        {
            var to = s.Statuses.First(st => (string)st["id"] == (string)transition["to"]);
            // In this stub isGlobal, isInitial and isConditional are always false, and hasScreen
            // only says whether the transition lists fields. Jira reports each of these from the
            // workflow.
            var json = new JObject
            {
                ["id"] = transition["id"], ["name"] = transition["name"], ["to"] = StatusJson(c, to), ["hasScreen"] = transition["fields"] != null,
                ["isGlobal"] = false, ["isInitial"] = false, ["isConditional"] = false
            };
            if (withFields)
            {
                var fields = new JObject();
                foreach (string field in (transition["fields"] as JArray ?? new JArray()))
                {
                    // Every screen field is reported as required, with the resolutions as its
                    // allowed values, whatever the field is. Jira gives each field its own
                    // required flag and allowed values.
                    fields[field] = new JObject
                    {
                        ["required"] = true, ["schema"] = s.Schema(field), ["name"] = FieldName(s, field), ["key"] = field, ["operations"] = new JArray("set"),
                        ["allowedValues"] = new JArray(s.Resolutions.Select(r => Named(c, r, "resolution")))
                    };
                }
                json["fields"] = fields;
            }
            return json;
        }

        /// <summary>Moves the issue along a workflow transition available from its status; the resolution follows the target.</summary>
        private static Reply Transition(Store s, Call c)
        {
            var issue = Issue(s, c);
            var body = (JObject)c.Json;
            string id = (string)body["transition"]?["id"];
            var transition = Available(s, issue).FirstOrDefault(t => (string)t["id"] == id)
                             ?? throw new Reply(400, Server.Errors($"Transition id '{id}' is not valid for this issue."));
            var screen = (transition["fields"] as JArray ?? new JArray()).Select(f => (string)f).ToList();
            var requested = body["fields"] as JObject ?? new JObject();
            foreach (var p in requested.Properties())
                if (!screen.Contains(p.Name)) throw new FieldError(p.Name, $"Field '{p.Name}' cannot be set. It is not on the appropriate screen, or unknown.");
            var items = new List<JObject>();
            s.SetField(issue, "status", Store.StatusRef(s.Statuses.First(st => (string)st["id"] == (string)transition["to"])), items);
            if (screen.Contains("resolution"))
            {
                var resolution = requested["resolution"] ?? new JObject { ["name"] = s.Resolutions[0]["name"] };
                s.SetField(issue, "resolution", s.Normalize("resolution", resolution, issue), items);
                issue.Fields["resolutiondate"] = s.Stamp();
            }
            if ((bool?)transition["clearResolution"] == true)
            {
                s.SetField(issue, "resolution", null, items);
                issue.Fields["resolutiondate"] = null;
            }
            s.Record(issue, c.User, items);
            if (body["update"] is JObject update) s.EditIssue(issue, null, update, c.User);
            return NoContent();
        }

        // ---- worklogs ---------------------------------------------------------------------------

        /// <summary>Logs work; adjustEstimate auto / new / manual / leave moves the remaining estimate as Jira does.</summary>
        private static Reply AddWorklog(Store s, Call c)
        {
            var issue = Issue(s, c);
            var body = (JObject)c.Json;
            long seconds = (long?)body["timeSpentSeconds"] ?? Store.Duration((string)body["timeSpent"]);
            if (seconds <= 0) throw new FieldError("timeLogged", "You must indicate the time spent working.");
            // When only timeSpentSeconds is sent, timeSpent is written as whole minutes, so 5400
            // seconds gives "90m". Jira formats the same value as "1h 30m".
            var worklog = new JObject
            {
                ["self"] = c.BaseUrl + "/rest/api/2/issue/" + issue.Id + "/worklog/", ["id"] = s.NextId().ToString(CultureInfo.InvariantCulture), ["issueId"] = issue.Id.ToString(CultureInfo.InvariantCulture),
                ["author"] = Store.UserRef(c.User), ["updateAuthor"] = Store.UserRef(c.User), ["comment"] = body["comment"] ?? "", ["created"] = s.Stamp(), ["updated"] = s.Stamp(),
                ["started"] = body["started"] ?? s.Stamp(), ["timeSpent"] = body["timeSpent"] ?? (seconds / 60 + "m"), ["timeSpentSeconds"] = seconds
            };
            worklog["self"] = (string)worklog["self"] + worklog["id"];
            issue.Worklogs.Add(worklog);
            var tracking = issue.Fields["timetracking"] as JObject ?? new JObject();
            long? remaining = (long?)tracking["remainingEstimateSeconds"];
            switch (c.Query["adjustEstimate"] ?? "auto")
            {
                case "auto": if (remaining != null) remaining = Math.Max(0, remaining.Value - seconds); break;
                case "new": remaining = Store.Duration(c.Query["newEstimate"]); break;
                case "manual": if (remaining != null) remaining = Math.Max(0, remaining.Value - Store.Duration(c.Query["reduceBy"])); break;
            }
            var items = new List<JObject>
            {
                new JObject { ["field"] = "timespent", ["fieldtype"] = "jira", ["from"] = null, ["fromString"] = null, ["to"] = issue.Worklogs.Sum(w => (long)w["timeSpentSeconds"]).ToString(CultureInfo.InvariantCulture), ["toString"] = null },
                new JObject { ["field"] = "WorklogId", ["fieldtype"] = "jira", ["from"] = null, ["fromString"] = null, ["to"] = worklog["id"], ["toString"] = worklog["id"] }
            };
            if (remaining != null)
            {
                tracking["remainingEstimateSeconds"] = remaining;
                // The remaining estimate is also written in minutes only, so 7200 seconds left
                // becomes "120m" here but "2h" in Jira.
                tracking["remainingEstimate"] = remaining / 60 + "m";
                issue.Fields["timetracking"] = tracking;
            }
            s.Record(issue, c.User, items);
            return Ok(worklog, 201);
        }
    }
}
