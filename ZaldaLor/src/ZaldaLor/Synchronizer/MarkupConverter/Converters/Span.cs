/*
 * Converts span elements by reading their inline style. Each recognized declaration goes to an
 * IStyleHandler that wraps the text, so bold, italic, underline and color combine as nested
 * markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    /// <summary>
    /// Wraps content in TransformTo on both sides when RequiredValue is empty, which matches any
    /// value, or when it equals the style value exactly.
    /// </summary>
    class StyleHandler : IStyleHandler
    {
        public string TransformTo { get; set; }
        public string RequiredValue { get; set; }

        public StyleHandler(string requireValue, string transformTo)
        {
            TransformTo = transformTo;
            RequiredValue = requireValue;
        }

        public string handle(HtmlNode node, string content, string styleValue)
        {
            if (RequiredValue == "" || RequiredValue == styleValue)
                return $"{TransformTo}{content}{TransformTo}";
            return content;
        }
    }

    /// <summary>
    /// Emits {color:...} markup; rgb(r, g, b) values are turned into hex, so rgb(255, 0, 10)
    /// becomes #FF000A, and any other value is used as written. Text directly inside a link is
    /// returned unchanged.
    /// </summary>
    class ColorHandler : IStyleHandler
    {
        public string handle(HtmlNode node, string content, string styleValue)
        {
            if (node.ParentNode.Name == "a")
                return content;

            var regex = new System.Text.RegularExpressions.Regex(@"rgb\([ ]*(\d+)[ ]*,[ ]*(\d+)[ ]*,[ ]*(\d+)[ ]*\)");
            var match = regex.Match(styleValue);
            if (match.Success && match.Groups.Count == 4)
            {
                string value = "#" + int.Parse(match.Groups[1].Value).ToString("X2")
                    + int.Parse(match.Groups[2].Value).ToString("X2")
                    + int.Parse(match.Groups[3].Value).ToString("X2");
                return "{color:" + value + "}" + content + "{color}";
            }

            return "{color:" + styleValue + "}" + content + "{color}";
        }
    }

    public class Span : ConverterBase
    {
        /// <summary>
        /// Keys are lowercase CSS property names; font-weight wraps for any value, since its
        /// required value is empty.
        /// </summary>
        readonly Dictionary<string, IStyleHandler> handlers = new Dictionary<string, IStyleHandler>()
        {
            { "font-weight", new StyleHandler("", "*") },
            { "font-style", new StyleHandler("italic", "_") },
            { "text-decoration-line", new StyleHandler("underline", "+" ) },
            { "color", new ColorHandler() },
        };

        public Span(Converter converter) : base(converter)
        {
            Converter.Register("span", this);
        }

        public override string Convert(HtmlNode node)
        {
            string content = TreatChildren(node);
            var style = node.GetAttributeValue("style", string.Empty);
            if (content == string.Empty)
                return string.Empty;

            if (style == string.Empty)
            {
                return content;
            }

            var ret = content.Trim();

            // Declarations are applied last to first, so the first one ends up outermost:
            // font-weight:bold;color:red gives *{color:red}text{color}*.
            foreach (var str in style.Split(';').Reverse())
            {
                var kv = str.ToLower().Split(':');
                var key = kv.First().Trim();
                // Declarations whose value contains another colon split into more than two parts
                // and are skipped, as are properties without a handler.
                if (kv.Length == 2 && handlers.ContainsKey(key))
                {
                    ret = handlers[key].handle(node, ret, kv[1].Trim());
                }
            }

            return ret.Trim();
        }
    }
}
