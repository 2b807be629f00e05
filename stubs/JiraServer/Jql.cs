// Stand-in for a Jira server (used only for local runs and tests): parses JQL and evaluates it over the stored issues.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace JiraServer
{
    /// <summary>A JQL text the stand-in cannot read; answered as 400 with "errorMessages".</summary>
    public class JqlError : Exception
    {
        public JqlError(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// JQL as the synchronizer writes it: clauses (=, !=, ~, !~, &lt;, &lt;=, &gt;, &gt;=, IN, NOT IN, IS [NOT] EMPTY)
    /// joined by AND / OR / NOT and parentheses, quoted names, cf[n], a few functions, and ORDER BY.
    /// </summary>
    public class Jql
    {
        private readonly Store store;
        private readonly JObject currentUser;
        private readonly List<string> tokens = new List<string>();
        private readonly List<bool> quoted = new List<bool>();
        private int position;

        private Jql(Store store, JObject currentUser, string text)
        {
            this.store = store;
            this.currentUser = currentUser;
            Tokenize(text ?? "");
        }

        /// <summary>Issues matching the query, in the query's order.</summary>
        public static List<Issue> Search(Store store, JObject currentUser, string text)
        {
            var jql = new Jql(store, currentUser, text);
            Func<Issue, bool> filter = _ => true;
            if (!jql.AtEnd && !jql.IsWord("ORDER")) filter = jql.ParseOr();
            var order = jql.ParseOrderBy();
            if (!jql.AtEnd) throw new JqlError($"Error in the JQL Query: Expecting either 'OR' or 'AND' but got '{jql.Peek}'.");
            IEnumerable<Issue> result = store.Issues.Where(filter);
            if (order.Count == 0) return result.OrderByDescending(i => i.Id).ToList();
            IOrderedEnumerable<Issue> sorted = null;
            foreach (var (field, descending) in order)
            {
                Func<Issue, IComparable> key = i => jql.SortKey(i, field);
                sorted = sorted == null
                    ? (descending ? result.OrderByDescending(key) : result.OrderBy(key))
                    : (descending ? sorted.ThenByDescending(key) : sorted.ThenBy(key));
            }
            return sorted.ToList();
        }

        // ---- tokens -----------------------------------------------------------------------------

        private void Tokenize(string text)
        {
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '"' || c == '\'')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (i < text.Length && text[i] != c)
                    {
                        if (text[i] == '\\' && i + 1 < text.Length) i++;
                        sb.Append(text[i++]);
                    }
                    if (i >= text.Length) throw new JqlError("Error in the JQL Query: The quoted string has not been completed.");
                    i++;
                    Add(sb.ToString(), true);
                    continue;
                }
                if ("(),".IndexOf(c) >= 0) { Add(c.ToString(), false); i++; continue; }
                if ("=!~<>".IndexOf(c) >= 0)
                {
                    string two = i + 1 < text.Length ? text.Substring(i, 2) : null;
                    string op = two == "!=" || two == "!~" || two == "<=" || two == ">=" ? two : c.ToString();
                    if (op == "!") throw new JqlError("Error in the JQL Query: '!' is a reserved character.");
                    Add(op, false);
                    i += op.Length;
                    continue;
                }
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && "(),=!~<>\"'".IndexOf(text[i]) < 0) i++;
                Add(text.Substring(start, i - start), false);
            }
        }

        private void Add(string token, bool isQuoted)
        {
            tokens.Add(token);
            quoted.Add(isQuoted);
        }

        private bool AtEnd => position >= tokens.Count;
        private string Peek => AtEnd ? null : tokens[position];
        private bool IsWord(string word) => !AtEnd && !quoted[position] && string.Equals(tokens[position], word, StringComparison.OrdinalIgnoreCase);

        private string Next()
        {
            if (AtEnd) throw new JqlError("Error in the JQL Query: The query ended unexpectedly.");
            return tokens[position++];
        }

        private void Expect(string token)
        {
            if (Peek != token) throw new JqlError($"Error in the JQL Query: Expecting '{token}' but got '{Peek}'.");
            position++;
        }

        // ---- grammar ----------------------------------------------------------------------------

        private Func<Issue, bool> ParseOr()
        {
            var left = ParseAnd();
            while (IsWord("OR"))
            {
                position++;
                var l = left;
                var r = ParseAnd();
                left = i => l(i) || r(i);
            }
            return left;
        }

        private Func<Issue, bool> ParseAnd()
        {
            var left = ParseNot();
            while (IsWord("AND"))
            {
                position++;
                var l = left;
                var r = ParseNot();
                left = i => l(i) && r(i);
            }
            return left;
        }

        private Func<Issue, bool> ParseNot()
        {
            if (IsWord("NOT"))
            {
                position++;
                var inner = ParseNot();
                return i => !inner(i);
            }
            if (Peek == "(" && !quoted[position])
            {
                position++;
                var inner = ParseOr();
                Expect(")");
                return inner;
            }
            return ParseClause();
        }

        private List<(string field, bool descending)> ParseOrderBy()
        {
            var order = new List<(string, bool)>();
            if (!IsWord("ORDER")) return order;
            position++;
            if (!IsWord("BY")) throw new JqlError("Error in the JQL Query: Expecting 'BY' after 'ORDER'.");
            position++;
            do
            {
                if (Peek == ",") position++;
                string field = ResolveField(Next());
                bool descending = false;
                if (IsWord("ASC")) position++;
                else if (IsWord("DESC")) { position++; descending = true; }
                order.Add((field, descending));
            } while (Peek == ",");
            return order;
        }

        private Func<Issue, bool> ParseClause()
        {
            string fieldName = Next();
            string field = ResolveField(fieldName);
            string op = Next().ToUpperInvariant();
            if (op == "NOT")
            {
                if (!IsWord("IN")) throw new JqlError($"Error in the JQL Query: Expecting 'IN' after 'NOT' but got '{Peek}'.");
                position++;
                op = "NOT IN";
            }
            else if (op == "IS" && IsWord("NOT")) { position++; op = "IS NOT"; }
            else if (op == "IN") { }
            else if (!new[] { "=", "!=", "~", "!~", "<", "<=", ">", ">=", "IS" }.Contains(op))
                throw new JqlError($"Error in the JQL Query: '{op}' is not a valid operator for field '{fieldName}'.");

            var operands = ParseOperand();
            bool empty = operands.Count == 1 && operands[0] == null;
            switch (op)
            {
                case "IS":
                case "IS NOT":
                    if (!empty) throw new JqlError("Error in the JQL Query: The operator 'IS' only supports EMPTY or NULL.");
                    return op == "IS" ? (Func<Issue, bool>)(i => Values(i, field).Count == 0) : i => Values(i, field).Count > 0;
                case "=":
                    if (empty) return i => Values(i, field).Count == 0;
                    return i => Equal(i, field, operands[0]);
                case "!=":
                    if (empty) return i => Values(i, field).Count > 0;
                    return i => Values(i, field).Count > 0 && !Equal(i, field, operands[0]);
                case "IN":
                    return i => operands.Any(o => o == null ? Values(i, field).Count == 0 : Equal(i, field, o));
                case "NOT IN":
                    return i => Values(i, field).Count > 0 && !operands.Any(o => o != null && Equal(i, field, o));
                case "~":
                    return i => Contains(i, field, operands[0]);
                case "!~":
                    return i => !Contains(i, field, operands[0]);
                default:
                    return i => Values(i, field).Any(v => Compare(field, v, operands[0], op));
            }
        }

        /// <summary>One value or a parenthesised list; EMPTY and NULL become null; functions are evaluated.</summary>
        private List<string> ParseOperand()
        {
            if (Peek == "(" && !quoted[position])
            {
                position++;
                var list = new List<string>();
                while (Peek != ")")
                {
                    list.AddRange(ParseOperand());
                    if (Peek == ",") position++;
                    else if (Peek != ")") throw new JqlError("Error in the JQL Query: Expecting ',' or ')'.");
                }
                position++;
                return list;
            }
            bool isQuoted = !AtEnd && quoted[position];
            string value = Next();
            if (!isQuoted && (value.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) || value.Equals("NULL", StringComparison.OrdinalIgnoreCase)))
                return new List<string> { null };
            if (!isQuoted && Peek == "(")
            {
                position++;
                while (Peek != ")") Next();
                position++;
                return Function(value);
            }
            return new List<string> { value };
        }

        private List<string> Function(string name)
        {
            // The clock is UTC, so the day boundaries these functions return fall at UTC midnight,
            // not in the searching user's time zone as in Jira.
            var now = store.Now();
            switch (name.ToLowerInvariant())
            {
                case "currentuser": return new List<string> { (string)currentUser["name"] };
                // now() is cut to whole minutes here, so a clause such as created < now() treats
                // everything from the current minute as equal to now, unlike Jira, whose now() is
                // the exact current time.
                case "now": return new List<string> { now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) };
                case "startofday": return new List<string> { now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
                case "endofday": return new List<string> { now.Date.AddDays(1).AddMinutes(-1).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) };
                case "opensprints": return SprintIds("active");
                case "closedsprints": return SprintIds("closed");
                case "futuresprints": return SprintIds("future");
                default: throw new JqlError($"Error in the JQL Query: Unable to find JQL function '{name}()'.");
            }
        }

        private List<string> SprintIds(string state) => store.Sprints.Where(s => (string)s["state"] == state).Select(s => (string)s["id"]).ToList();

        // ---- fields -----------------------------------------------------------------------------

        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["key"] = "key", ["issuekey"] = "key", ["id"] = "key", ["issue"] = "key", ["type"] = "issuetype",
            ["createdDate"] = "created", ["updatedDate"] = "updated", ["resolved"] = "resolutiondate", ["resolutionDate"] = "resolutiondate",
            ["due"] = "duedate", ["dueDate"] = "duedate", ["text"] = "text", ["comment"] = "comment", ["attachments"] = "attachment", ["issueLink"] = "issuelinks"
        };

        /// <summary>A JQL field name as a stored field id; unknown names are an error, as in Jira.</summary>
        private string ResolveField(string name)
        {
            if (Aliases.TryGetValue(name, out var alias)) return alias;
            if (name.StartsWith("cf[", StringComparison.OrdinalIgnoreCase) && name.EndsWith("]", StringComparison.Ordinal))
                name = "customfield_" + name.Substring(3, name.Length - 4);
            if (Store.SystemFields.ContainsKey(name.ToLowerInvariant())) return name.ToLowerInvariant();
            var system = Store.SystemFields.FirstOrDefault(f => string.Equals(f.Value.Name, name, StringComparison.OrdinalIgnoreCase));
            if (system.Key != null) return system.Key;
            var custom = store.CustomFields.FirstOrDefault(c => string.Equals((string)c["id"], name, StringComparison.OrdinalIgnoreCase)
                                                                || string.Equals((string)c["name"], name, StringComparison.OrdinalIgnoreCase));
            if (custom != null) return (string)custom["id"];
            throw new JqlError($"Field '{name}' does not exist or you do not have permission to view it.");
        }

        /// <summary>The strings a clause can match for a field: ids, keys, names, option values, user names.</summary>
        private List<string> Values(Issue issue, string field)
        {
            var result = new List<string>();
            switch (field)
            {
                case "key":
                    result.Add(issue.Key);
                    result.Add(issue.Id.ToString(CultureInfo.InvariantCulture));
                    return result;
                case "comment":
                    result.AddRange(issue.Comments.Select(c => (string)c["body"]));
                    return result;
                case "text":
                    result.AddRange(issue.Comments.Select(c => (string)c["body"]));
                    result.AddRange(new[] { "summary", "description", "environment" }.Select(f => (string)issue.Fields[f]).Where(s => s != null));
                    result.AddRange(store.CustomFields.Where(c => (string)c["type"] == "string").Select(c => (string)issue.Fields[(string)c["id"]]).Where(s => s != null));
                    return result;
                case "attachment":
                    result.AddRange(store.Attachments.Where(a => a.IssueKey == issue.Key).Select(a => a.FileName));
                    return result;
                case "issuelinks":
                    result.AddRange(store.Links.Where(l => l.SourceKey == issue.Key).Select(l => l.TargetKey));
                    result.AddRange(store.Links.Where(l => l.TargetKey == issue.Key).Select(l => l.SourceKey));
                    return result;
            }
            Collect(issue.Fields[field], result);
            return result;
        }

        private static void Collect(JToken value, List<string> result)
        {
            if (value == null || value.Type == JTokenType.Null) return;
            if (value is JArray array)
            {
                foreach (var element in array) Collect(element, result);
                return;
            }
            if (value is JObject o)
            {
                foreach (var p in new[] { "id", "key", "name", "value", "displayName", "accountId", "emailAddress" })
                    if (o[p] != null && o[p].Type != JTokenType.Null) result.Add((string)o[p]);
                return;
            }
            result.Add(value.Type == JTokenType.Float ? ((double)value).ToString(CultureInfo.InvariantCulture) : (string)value);
        }

        private string FieldType(string field)
        {
            if (field == "key") return "key";
            return (string)store.Schema(field)?["type"];
        }

        private bool Equal(Issue issue, string field, string operand)
        {
            string type = FieldType(field);
            if (type == "date" || type == "datetime" || type == "number") return Values(issue, field).Any(v => Compare(field, v, operand, "="));
            return Values(issue, field).Any(v => string.Equals(v, operand, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Text search: every word of the operand (wildcards dropped) occurs in one of the values.</summary>
        private bool Contains(Issue issue, string field, string operand)
        {
            if (operand == null) throw new JqlError("Error in the JQL Query: The operator '~' does not support EMPTY.");
            // Wildcards are dropped and each remaining word is a case-insensitive substring test
            // on the raw value, unlike Jira's text search, which matches indexed words and honours
            // * and ? as wildcards.
            var words = operand.Replace("*", " ").Replace("?", " ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return Values(issue, field).Any(v => words.All(w => v.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private bool Compare(string field, string value, string operand, string op)
        {
            if (operand == null) return false;
            int comparison;
            switch (FieldType(field))
            {
                case "date":
                case "datetime":
                    comparison = ParseStored(value).CompareTo(ParseOperandDate(operand));
                    break;
                case "number":
                    comparison = double.Parse(value, CultureInfo.InvariantCulture).CompareTo(double.Parse(operand, CultureInfo.InvariantCulture));
                    break;
                case "key":
                    var (project, number) = SplitKey(value);
                    var (otherProject, otherNumber) = SplitKey(FindKey(operand));
                    if (!string.Equals(project, otherProject, StringComparison.OrdinalIgnoreCase)) return false;
                    comparison = number.CompareTo(otherNumber);
                    break;
                default:
                    comparison = string.Compare(value, operand, StringComparison.OrdinalIgnoreCase);
                    break;
            }
            switch (op)
            {
                case "=": return comparison == 0;
                case "<": return comparison < 0;
                case "<=": return comparison <= 0;
                case ">": return comparison > 0;
                default: return comparison >= 0;
            }
        }

        private string FindKey(string keyOrId) => store.FindIssue(keyOrId)?.Key ?? keyOrId;

        private static (string project, int number) SplitKey(string key)
        {
            int dash = key.LastIndexOf('-');
            return dash < 0 || !int.TryParse(key.Substring(dash + 1), out int n) ? (key, 0) : (key.Substring(0, dash), n);
        }

        private static DateTime ParseStored(string value) =>
            DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        /// <summary>"yyyy-MM-dd HH:mm", "yyyy/MM/dd", ... or a relative period such as "-2d", "-4h", "-1w", "-30m".</summary>
        private DateTime ParseOperandDate(string operand)
        {
            var formats = new[] { "yyyy-MM-dd HH:mm", "yyyy/MM/dd HH:mm", "yyyy-MM-dd", "yyyy/MM/dd" };
            if (DateTime.TryParseExact(operand, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
                return date;
            // Only a single amount with a single unit is understood, such as -2d; a combined
            // period like '4w 2d', which Jira accepts and the message below names, ends in that
            // error here.
            if (operand.Length > 1 && int.TryParse(operand.Substring(0, operand.Length - 1), out int amount))
            {
                var now = store.Now();
                switch (char.ToLowerInvariant(operand[operand.Length - 1]))
                {
                    case 'm': return now.AddMinutes(amount);
                    case 'h': return now.AddHours(amount);
                    case 'd': return now.AddDays(amount);
                    case 'w': return now.AddDays(7 * amount);
                }
            }
            throw new JqlError($"Date value '{operand}' for field is invalid. Valid formats include: 'yyyy/MM/dd HH:mm', 'yyyy-MM-dd HH:mm', 'yyyy/MM/dd', 'yyyy-MM-dd', or a period format e.g. '-5d', '4w 2d'.");
        }

        private IComparable SortKey(Issue issue, string field)
        {
            string type = FieldType(field);
            // Sorting by key here follows the numeric issue id, which is creation order across all
            // projects, whereas Jira sorts keys by project and then by issue number.
            if (field == "key") return issue.Id;
            var values = Values(issue, field);
            if (values.Count == 0) return type == "date" || type == "datetime" ? (IComparable)DateTime.MinValue : "";
            if (type == "date" || type == "datetime") return ParseStored(values[0]);
            if (type == "number") return double.Parse(values[0], CultureInfo.InvariantCulture);
            return Store.Display(issue.Fields[field]) ?? values[0];
        }
    }
}
