/*
 * Converts one HtmlAgilityPack node into a string.
 */
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public interface IConverter
    {
        string Convert(HtmlNode node);
    }
}
