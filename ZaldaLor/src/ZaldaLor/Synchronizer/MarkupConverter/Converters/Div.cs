/*
 * Converts div elements by their class attribute. Code panel wrappers, code content blocks and
 * header/content panels each get their own handling, and any other div becomes its trimmed
 * children on a line of their own.
 */
using System;
using Environment = System.Environment;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class Div : ConverterBase
    {
        public Div(Converter converter) : base(converter)
        {
            Converter.Register("div", this);
        }

        public override string Convert(HtmlNode node)
        {
            // Substring checks on class, so a class list containing these words also matches; the
            // code panel wrapper only loses its leading whitespace.
            if (node.GetAttributeValue("class", "").Contains("code panel"))
            {
                return TreatChildren(node).TrimStart();
            }
            if (node.GetAttributeValue("class", "").Contains("codeContent"))
            {
                return TreatChildren(node).Trim() + Environment.NewLine;
            }

            // Exact match only; a panel missing either the panelHeader or the panelContent child
            // div falls through to the generic block below.
            if (node.GetAttributeValue("class", "") == "panel")
            {
                var header = node.SelectSingleNode("div[@class='panelHeader']");
                var content = node.SelectSingleNode("div[@class='panelContent']");

                if (header != null && content != null)
                {
                    return GeneratePanelBlock(header, content, node);
                }
            }

            return Environment.NewLine + TreatChildren(node).Trim() + Environment.NewLine;
        }

        private string GeneratePanelBlock(HtmlNode header, HtmlNode content, HtmlNode node)
        {
            // For header text Note and content text body this yields {panel:title=Note}, body and
            // {panel}, joined by newlines, with one newline before and one after.
            string block = string.Join(Environment.NewLine, new string[] {
                Environment.NewLine + "{panel" + (header == null ? "" : ":title=" + header.InnerText) + "}",
                TreatChildren(content).Trim(),
                "{panel}" + Environment.NewLine});
            return block;
        }
    }
}
