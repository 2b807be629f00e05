/*
 * An internal handler that takes a node, a content string and a style value, and returns a string.
 */
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    interface IStyleHandler
    {
        string handle(HtmlNode node, string content, string styleValue);
    }
}
