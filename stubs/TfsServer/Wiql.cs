// Stands in for a TFS / Azure DevOps server: WIQL queries (POST .../_apis/wit/wiql), parsed and evaluated over the
// work items in memory. Covers the flat "SELECT ... FROM WorkItems WHERE ... ORDER BY ..." form: AND / OR / NOT,
// parentheses, = <> < > <= >=, IN, CONTAINS (WORDS), UNDER, EVER, the macros @Me, @Today, @Project and field-to-field
// comparisons.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TfsServer
{
    public partial class TfsStandIn
    {
        protected void RegisterWiqlRoutes()
        {
            Map("POST", "{project}/_apis/wit/wiql", r =>
            {
                var text = (string)r.BodyJson?["query"] ?? throw new ServerError(400, "VS402337: The query is missing.");
                var query = WiqlQuery.Parse(text);
                var context = new WiqlContext(this, r.User, r.Project, r.Http.QueryString["timePrecision"] == "true");
                // This stub returns every match with no size limit, unlike Azure DevOps, which
                // rejects a WIQL query whose result exceeds 20,000 work items.
                var matches = query.Run(context, workItems.Values.Where(w => !w.Deleted));
                var top = r.QueryInt("$top");
                if (top.HasValue)
                {
                    matches = matches.Take(top.Value).ToList();
                }

                // This stub always reports a flat work item result and an asOf of the moment of
                // the response, even when the query names an ASOF time, unlike Azure DevOps, which
                // reports the time the query was evaluated at.
                return new JObject
                {
                    ["queryType"] = "flat",
                    ["queryResultType"] = "workItem",
                    ["asOf"] = DateTime.UtcNow,
                    ["columns"] = new JArray(query.Columns.Select(c => new JObject { ["referenceName"] = c, ["name"] = FindField(c)?["name"], ["url"] = $"{CollectionUrl}/_apis/wit/fields/{c}" })),
                    ["workItems"] = new JArray(matches.Select(w => new JObject { ["id"] = w.Id, ["url"] = $"{r.ProjectUrl(w.Project)}/_apis/wit/workItems/{w.Id}" })),
                };
            });
        }
    }

    public class WiqlContext
    {
        public WiqlContext(TfsStandIn server, JObject user, JObject project, bool timePrecision)
        {
            Server = server;
            User = user;
            Project = project;
            TimePrecision = timePrecision;
        }

        public TfsStandIn Server { get; }

        public JObject User { get; }

        public JObject Project { get; }

        public bool TimePrecision { get; }

        public JObject Field(string name)
        {
            return Server.FindField(name) ?? throw new ServerError(400, $"TF51005: The query references a field that does not exist. The error is caused by «[{name}]».");
        }
    }

    public abstract class WiqlCondition
    {
        public abstract bool Matches(WiqlContext context, StoredWorkItem item);
    }

    public class WiqlQuery
    {
        private readonly List<Token> tokens;
        private int position;

        private WiqlQuery(string text)
        {
            tokens = Tokenize(text);
        }

        public List<string> Columns { get; } = new List<string>();

        public WiqlCondition Where { get; private set; }

        public List<(string Field, bool Descending)> OrderBy { get; } = new List<(string, bool)>();

        public static WiqlQuery Parse(string text)
        {
            var query = new WiqlQuery(text);
            query.ParseQuery();
            return query;
        }

        public List<StoredWorkItem> Run(WiqlContext context, IEnumerable<StoredWorkItem> items)
        {
            foreach (var column in Columns.Concat(OrderBy.Select(o => o.Field)))
            {
                context.Field(column);
            }

            var matches = items.Where(item => Where == null || Where.Matches(context, item)).ToList();
            IOrderedEnumerable<StoredWorkItem> ordered = null;
            foreach (var (field, descending) in OrderBy)
            {
                var definition = context.Field(field);
                Func<StoredWorkItem, object> key = item => WiqlValues.SortKey(definition, item.Fields[(string)definition["referenceName"]]);
                ordered = ordered == null
                    ? (descending ? matches.OrderByDescending(key, WiqlValues.Comparer) : matches.OrderBy(key, WiqlValues.Comparer))
                    : (descending ? ordered.ThenByDescending(key, WiqlValues.Comparer) : ordered.ThenBy(key, WiqlValues.Comparer));
            }

            return (ordered ?? matches.OrderBy(m => m.Id)).ToList();
        }

        private void ParseQuery()
        {
            Expect("SELECT");
            do
            {
                Columns.Add(ExpectField());
            }
            while (Accept(","));

            Expect("FROM");
            var source = Next();
            // Only a FROM WorkItems query is accepted in this stub, and any other source is
            // rejected with a 400 error, unlike Azure DevOps, which also runs FROM WorkItemLinks
            // queries and returns their link relations as tree or one-hop results.
            if (!source.Text.Equals("WorkItems", StringComparison.OrdinalIgnoreCase))
            {
                throw Error($"only FROM WorkItems is supported, not {source.Text}");
            }

            if (Accept("WHERE"))
            {
                Where = ParseOr();
            }

            if (Accept("ORDER"))
            {
                Expect("BY");
                do
                {
                    var field = ExpectField();
                    var descending = Accept("DESC");
                    if (!descending)
                    {
                        Accept("ASC");
                    }

                    OrderBy.Add((field, descending));
                }
                while (Accept(","));
            }

            // The date after ASOF is read and then ignored in this stub, so matches always come
            // from the current field values, unlike Azure DevOps, which evaluates the query
            // against the work items as they stood at that time.
            if (Accept("ASOF"))
            {
                Next();
            }

            if (position < tokens.Count)
            {
                throw Error($"unexpected «{tokens[position].Text}»");
            }
        }

        private WiqlCondition ParseOr()
        {
            var left = ParseAnd();
            while (Accept("OR"))
            {
                left = new Logical(left, ParseAnd(), false);
            }

            return left;
        }

        private WiqlCondition ParseAnd()
        {
            var left = ParseFactor();
            while (Accept("AND"))
            {
                left = new Logical(left, ParseFactor(), true);
            }

            return left;
        }

        private WiqlCondition ParseFactor()
        {
            if (Accept("NOT"))
            {
                return new Negation(ParseFactor());
            }

            if (Accept("("))
            {
                var inner = ParseOr();
                Expect(")");
                return inner;
            }

            var field = ExpectField();
            var negate = Accept("NOT");
            string op;
            if (Accept("IN"))
            {
                if (Accept("GROUP"))
                {
                    return new Comparison(field, negate ? "NOT IN GROUP" : "IN GROUP", new List<Operand> { ParseOperand() });
                }

                Expect("(");
                var values = new List<Operand>();
                do
                {
                    values.Add(ParseOperand());
                }
                while (Accept(","));
                Expect(")");
                return new Comparison(field, negate ? "NOT IN" : "IN", values);
            }

            if (Accept("UNDER"))
            {
                op = "UNDER";
            }
            else if (Accept("CONTAINS"))
            {
                op = Accept("WORDS") ? "CONTAINS WORDS" : "CONTAINS";
            }
            else if (Accept("EVER"))
            {
                op = "EVER";
            }
            else
            {
                var token = Next();
                if (token.Kind != TokenKind.Operator)
                {
                    throw Error($"an operator is expected after [{field}], not «{token.Text}»");
                }

                op = token.Text == "!=" ? "<>" : token.Text;
            }

            var comparison = new Comparison(field, op, new List<Operand> { ParseOperand() });
            return negate ? (WiqlCondition)new Negation(comparison) : comparison;
        }

        private Operand ParseOperand()
        {
            var token = Next();
            switch (token.Kind)
            {
                case TokenKind.String:
                case TokenKind.Number:
                    return new Operand { Literal = token.Text, IsNumber = token.Kind == TokenKind.Number };
                case TokenKind.Field:
                    return new Operand { FieldName = token.Text };
                case TokenKind.Macro:
                    var operand = new Operand { Macro = token.Text.ToLowerInvariant() };
                    if (position < tokens.Count && (tokens[position].Text == "+" || tokens[position].Text == "-"))
                    {
                        var sign = Next().Text == "-" ? -1 : 1;
                        operand.Offset = sign * int.Parse(Next().Text, CultureInfo.InvariantCulture);
                    }

                    return operand;
                case TokenKind.Word when token.Text.Equals("true", StringComparison.OrdinalIgnoreCase) || token.Text.Equals("false", StringComparison.OrdinalIgnoreCase):
                    return new Operand { Literal = token.Text.ToLowerInvariant() };
                default:
                    throw Error($"a value is expected, not «{token.Text}»");
            }
        }

        private string ExpectField()
        {
            var token = Next();
            if (token.Kind == TokenKind.Field || token.Kind == TokenKind.Word)
            {
                return token.Text;
            }

            throw Error($"a field is expected, not «{token.Text}»");
        }

        private bool Accept(string word)
        {
            if (position < tokens.Count && tokens[position].Kind != TokenKind.String && tokens[position].Kind != TokenKind.Field
                && tokens[position].Text.Equals(word, StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return true;
            }

            return false;
        }

        private void Expect(string word)
        {
            if (!Accept(word))
            {
                throw Error($"«{word}» is expected" + (position < tokens.Count ? $", not «{tokens[position].Text}»" : " at the end"));
            }
        }

        private Token Next()
        {
            if (position >= tokens.Count)
            {
                throw Error("the query ends too early");
            }

            return tokens[position++];
        }

        private static ServerError Error(string detail)
        {
            return new ServerError(400, "TF51006: The query statement is not valid: " + detail + ".");
        }

        private static List<Token> Tokenize(string text)
        {
            var result = new List<Token>();
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '[')
                {
                    var end = text.IndexOf(']', i);
                    if (end < 0)
                    {
                        throw Error("a field name is not closed");
                    }

                    result.Add(new Token(TokenKind.Field, text.Substring(i + 1, end - i - 1).Trim()));
                    i = end + 1;
                }
                else if (c == '\'' || c == '"')
                {
                    var builder = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= text.Length)
                        {
                            throw Error("a string is not closed");
                        }

                        if (text[i] == c)
                        {
                            if (i + 1 < text.Length && text[i + 1] == c)
                            {
                                builder.Append(c);
                                i += 2;
                                continue;
                            }

                            i++;
                            break;
                        }

                        builder.Append(text[i++]);
                    }

                    result.Add(new Token(TokenKind.String, builder.ToString()));
                }
                else if ("<>=!".IndexOf(c) >= 0)
                {
                    var two = i + 1 < text.Length ? text.Substring(i, 2) : null;
                    if (two == "<>" || two == "<=" || two == ">=" || two == "!=")
                    {
                        result.Add(new Token(TokenKind.Operator, two));
                        i += 2;
                    }
                    else
                    {
                        result.Add(new Token(TokenKind.Operator, c.ToString()));
                        i++;
                    }
                }
                else if ("(),+-".IndexOf(c) >= 0)
                {
                    result.Add(new Token(TokenKind.Punctuation, c.ToString()));
                    i++;
                }
                else if (char.IsDigit(c))
                {
                    var start = i;
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                    {
                        i++;
                    }

                    result.Add(new Token(TokenKind.Number, text.Substring(start, i - start)));
                }
                else if (c == '@' || char.IsLetter(c) || c == '_')
                {
                    var start = i;
                    i++;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.'))
                    {
                        i++;
                    }

                    result.Add(new Token(c == '@' ? TokenKind.Macro : TokenKind.Word, text.Substring(start, i - start)));
                }
                else
                {
                    throw Error($"the character «{c}» is not expected");
                }
            }

            return result;
        }

        private enum TokenKind
        {
            Word,
            Field,
            String,
            Number,
            Operator,
            Punctuation,
            Macro,
        }

        private sealed class Token
        {
            public Token(TokenKind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            public TokenKind Kind { get; }

            public string Text { get; }
        }

        private sealed class Logical : WiqlCondition
        {
            private readonly WiqlCondition left;
            private readonly WiqlCondition right;
            private readonly bool and;

            public Logical(WiqlCondition left, WiqlCondition right, bool and)
            {
                this.left = left;
                this.right = right;
                this.and = and;
            }

            public override bool Matches(WiqlContext context, StoredWorkItem item)
            {
                return and ? left.Matches(context, item) && right.Matches(context, item) : left.Matches(context, item) || right.Matches(context, item);
            }
        }

        private sealed class Negation : WiqlCondition
        {
            private readonly WiqlCondition inner;

            public Negation(WiqlCondition inner)
            {
                this.inner = inner;
            }

            public override bool Matches(WiqlContext context, StoredWorkItem item) => !inner.Matches(context, item);
        }
    }

    public class Operand
    {
        public string Literal { get; set; }

        public bool IsNumber { get; set; }

        public string FieldName { get; set; }

        public string Macro { get; set; }

        public int Offset { get; set; }

        /// <summary>The operand's value for one work item: a literal, another field's value or a macro.</summary>
        public JToken Resolve(WiqlContext context, StoredWorkItem item)
        {
            if (FieldName != null)
            {
                return item.Fields[(string)context.Field(FieldName)["referenceName"]];
            }

            switch (Macro)
            {
                case null:
                    return Literal;
                case "@me":
                    return context.User["uniqueName"];
                case "@today":
                    return DateTime.UtcNow.Date.AddDays(Offset);
                case "@project":
                    return context.Project?["name"] ?? throw new ServerError(400, "TF51011: The @project macro needs a project in the query path.");
                // This stub only knows @Me, @Today (with an optional day offset) and @Project, and
                // any other macro gives a 400 error, unlike Azure DevOps, which also supports
                // macros such as @CurrentIteration.
                default:
                    throw new ServerError(400, $"TF51006: The macro {Macro} is not supported.");
            }
        }
    }

    public class Comparison : WiqlCondition
    {
        private readonly string field;
        private readonly string op;
        private readonly List<Operand> operands;

        public Comparison(string field, string op, List<Operand> operands)
        {
            this.field = field;
            this.op = op;
            this.operands = operands;
        }

        public override bool Matches(WiqlContext context, StoredWorkItem item)
        {
            var definition = context.Field(field);
            var reference = (string)definition["referenceName"];
            if (op == "EVER")
            {
                return item.Revisions.Any(revision => WiqlValues.Equal(context, definition, revision.Fields[reference], operands[0].Resolve(context, item)));
            }

            var actual = item.Fields[reference];
            var expected = operands.Select(o => o.Resolve(context, item)).ToList();
            switch (op)
            {
                case "=":
                    return WiqlValues.Equal(context, definition, actual, expected[0]);
                case "<>":
                    return !WiqlValues.Equal(context, definition, actual, expected[0]);
                case "<":
                case ">":
                case "<=":
                case ">=":
                    var order = WiqlValues.Compare(context, definition, actual, expected[0]);
                    if (order == null)
                    {
                        return false;
                    }

                    return op == "<" ? order < 0 : op == ">" ? order > 0 : op == "<=" ? order <= 0 : order >= 0;
                case "IN":
                    return expected.Any(e => WiqlValues.Equal(context, definition, actual, e));
                case "NOT IN":
                    return !expected.Any(e => WiqlValues.Equal(context, definition, actual, e));
                case "CONTAINS":
                    return WiqlValues.Text(actual).IndexOf(WiqlValues.Text(expected[0]), StringComparison.OrdinalIgnoreCase) >= 0;
                case "CONTAINS WORDS":
                    // This stub matches CONTAINS WORDS by splitting the field text on a fixed set
                    // of spaces and punctuation and requiring each query word, separated by single
                    // spaces, to appear whole, ignoring case, unlike Azure DevOps, which answers
                    // CONTAINS WORDS from its full-text search index.
                    var words = WiqlValues.Text(actual).Split(new[] { ' ', '\t', '\n', '\r', '.', ',', ';', ':', '!', '?', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                    return WiqlValues.Text(expected[0]).Split(' ').All(w => words.Contains(w, StringComparer.OrdinalIgnoreCase));
                case "UNDER":
                    var path = WiqlValues.Text(actual);
                    var root = WiqlValues.Text(expected[0]).TrimEnd('\\');
                    return path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
                case "IN GROUP":
                case "NOT IN GROUP":
                    var inGroup = WiqlValues.InGroup(context, definition, item, actual, WiqlValues.Text(expected[0]));
                    return op == "IN GROUP" ? inGroup : !inGroup;
                default:
                    throw new ServerError(400, $"TF51006: The operator {op} is not supported.");
            }
        }
    }

    /// <summary>Comparing stored field values with query values by the field's type.</summary>
    public static class WiqlValues
    {
        public static readonly IComparer<object> Comparer = Comparer<object>.Create((a, b) =>
        {
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }

            return a is string sa && b is string sb ? string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase) : ((IComparable)a).CompareTo(b);
        });

        public static string Text(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            if (value.Type == JTokenType.Object)
            {
                return $"{value["displayName"]} <{value["uniqueName"]}>";
            }

            return value.Type == JTokenType.Date ? value.ToObject<DateTime>().ToString("o", CultureInfo.InvariantCulture) : (string)value;
        }

        public static object SortKey(JObject definition, JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            switch ((string)definition["type"])
            {
                case "integer":
                case "double":
                    return value.ToObject<double>();
                case "dateTime":
                    return value.ToObject<DateTime>();
                default:
                    return value.Type == JTokenType.Object ? (string)value["displayName"] : Text(value);
            }
        }

        public static bool Equal(WiqlContext context, JObject definition, JToken actual, JToken expected)
        {
            var expectedText = Text(expected);
            if (actual == null || actual.Type == JTokenType.Null || Text(actual) == string.Empty)
            {
                return expectedText == string.Empty;
            }

            if (actual.Type == JTokenType.Object)
            {
                var user = context.Server.FindUser(expectedText);
                return user != null ? string.Equals((string)user["uniqueName"], (string)actual["uniqueName"], StringComparison.OrdinalIgnoreCase)
                    : string.Equals((string)actual["displayName"], expectedText, StringComparison.OrdinalIgnoreCase) || string.Equals(Text(actual), expectedText, StringComparison.OrdinalIgnoreCase);
            }

            var order = Compare(context, definition, actual, expected);
            return order == 0;
        }

        public static int? Compare(WiqlContext context, JObject definition, JToken actual, JToken expected)
        {
            if (actual == null || actual.Type == JTokenType.Null)
            {
                return null;
            }

            switch ((string)definition["type"])
            {
                case "integer":
                case "double":
                    if (!double.TryParse(Text(expected), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    {
                        throw new ServerError(400, $"TF51018: The value '{Text(expected)}' is not a number, as field [{definition["referenceName"]}] requires.");
                    }

                    return actual.ToObject<double>().CompareTo(number);
                case "dateTime":
                    var left = actual.Type == JTokenType.Date ? actual.ToObject<DateTime>().ToUniversalTime() : ParseDate(Text(actual), definition);
                    var right = expected != null && expected.Type == JTokenType.Date ? expected.ToObject<DateTime>().ToUniversalTime() : ParseDate(Text(expected), definition);
                    if (!context.TimePrecision)
                    {
                        left = left.Date;
                        right = right.Date;
                    }
                    else if (expected?.Type != JTokenType.Date && !HasTime(Text(expected)))
                    {
                        throw new ServerError(400, $"TF51019: The time precision flag is set but the date '{Text(expected)}' has no time part.");
                    }

                    return left.CompareTo(right);
                case "boolean":
                    return string.Compare(Text(actual), Text(expected), StringComparison.OrdinalIgnoreCase);
                default:
                    return string.Compare(Text(actual), Text(expected), StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool InGroup(WiqlContext context, JObject definition, StoredWorkItem item, JToken actual, string group)
        {
            if ((string)definition["referenceName"] == "System.WorkItemType")
            {
                var category = (context.Server.Data["categories"]?[group] as JArray ?? new JArray()).Select(t => (string)t);
                return category.Contains(Text(actual), StringComparer.OrdinalIgnoreCase);
            }

            var groupJson = (context.Server.Data["groups"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(g =>
                string.Equals((string)g["displayName"], group, StringComparison.OrdinalIgnoreCase) || string.Equals((string)g["uniqueName"], group, StringComparison.OrdinalIgnoreCase));
            return groupJson != null && actual?.Type == JTokenType.Object && ((JArray)groupJson["members"]).Any(m => (string)m == (string)actual["id"]);
        }

        private static bool HasTime(string text) => text.Contains(":");

        private static DateTime ParseDate(string text, JObject definition)
        {
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
            {
                throw new ServerError(400, $"TF51018: The value '{text}' is not a date, as field [{definition["referenceName"]}] requires.");
            }

            return date;
        }
    }
}
