using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.MarkupConverter.Converters;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.MarkupConverter
{
    /// <summary>
    /// Converts TFS HTML into Jira wiki markup. Every converter class of the Converters namespace
    /// is created once and registers the tags it handles; text, comments and pre are handled here.
    /// A tag no converter registers is bypassed, so only its children's text is kept.
    /// </summary>
    public class Converter
    {
        private const string CONVERTERS_NAMESPACE = "ZaldaLor.Synchronizer.MarkupConverter.Converters";

        private readonly IDictionary<string, IConverter> converters = new Dictionary<string, IConverter>();
        private readonly IConverter byPassConverter;

        public Config Config { get; } = new Config();
        public IConfigService ConfigService { get; }

        public Converter(IConfigService configService)
        {
            ConfigService = configService ?? throw new ArgumentNullException(nameof(configService));

            var created = typeof(Converter).Assembly.GetTypes()
                .Where(t => t.Namespace == CONVERTERS_NAMESPACE && t.IsClass && !t.IsAbstract && typeof(ConverterBase).IsAssignableFrom(t))
                .Select(t => (ConverterBase)Activator.CreateInstance(t, this))
                .ToList();

            byPassConverter = created.OfType<ByPass>().Single();
            var drop = created.OfType<Drop>().Single();
            Register("#text", new Text(this));
            Register("pre", new Pre(this));
            Register("#comment", drop);
        }

        public void Register(string tagName, IConverter converter)
        {
            converters[tagName] = converter;
        }

        public IConverter Lookup(string tagName)
        {
            return converters.TryGetValue(tagName, out var converter) ? converter : byPassConverter;
        }

        public string Convert(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(new Cleaner().PreTidy(html));

            string markup = Lookup(doc.DocumentNode.Name).Convert(doc.DocumentNode);

            // Block converters each add their own surrounding line breaks; more than one empty line
            // in a row is collapsed, and lines holding only spaces count as empty.
            markup = Regex.Replace(markup, @"[ \t]+(\r?\n)(?=[ \t]*\r?\n)", "$1");
            markup = Regex.Replace(markup, @"(\r?\n){3,}", Environment.NewLine + Environment.NewLine);
            return markup.Trim('\r', '\n', ' ');
        }

        /// <summary>
        /// Preformatted text keeps its lines: Jira renders a code block as a pre of class
        /// code-(language), which becomes {code:language} again; any other pre becomes {noformat}.
        /// </summary>
        private class Pre : ConverterBase
        {
            public Pre(Converter converter) : base(converter)
            {
            }

            public override string Convert(HtmlNode node)
            {
                var language = node.GetAttributeValue("class", string.Empty).Split(' ')
                    .FirstOrDefault(cssClass => cssClass.StartsWith("code-", StringComparison.Ordinal));
                string macro = language == null ? "{noformat}" : "{code:" + language.Substring("code-".Length) + "}";
                string closing = language == null ? "{noformat}" : "{code}";
                string text = WebUtility.HtmlDecode(node.InnerText).Trim('\r', '\n');
                return Environment.NewLine + macro + Environment.NewLine + text + Environment.NewLine + closing + Environment.NewLine;
            }
        }

        /// <summary>
        /// Text nodes: entities are decoded and HTML white space collapses to one space, except
        /// inside pre, where the text is kept as written.
        /// </summary>
        private class Text : ConverterBase
        {
            private static readonly HashSet<string> BlockTags = new HashSet<string>
            {
                "p", "div", "table", "thead", "tbody", "tr", "td", "th", "ul", "ol", "li", "br", "hr", "pre",
                "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "body", "html"
            };

            public Text(Converter converter) : base(converter)
            {
            }

            public override string Convert(HtmlNode node)
            {
                string text = WebUtility.HtmlDecode(node.InnerText);
                if (node.Ancestors("pre").Any())
                {
                    return text;
                }

                if (string.IsNullOrWhiteSpace(text))
                {
                    // Only white space between two inline elements separates words.
                    return IsNextToBlock(node.PreviousSibling) || IsNextToBlock(node.NextSibling)
                        ? string.Empty
                        : " ";
                }

                return Regex.Replace(text, @"\s+", " ");
            }

            private static bool IsNextToBlock(HtmlNode sibling)
            {
                return sibling == null || BlockTags.Contains(sibling.Name);
            }
        }
    }

    /// <summary>
    /// Settings of one conversion.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// When set, a br gives a plain line break instead of the two-space hard break.
        /// </summary>
        public bool GithubFlavored { get; set; }
    }
}
