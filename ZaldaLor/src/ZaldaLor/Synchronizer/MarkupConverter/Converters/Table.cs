/*
 * Starts each table on a new line, then emits its converted children, leaving cell and row markup
 * to the row and cell converters.
 */
using System;
using Environment = System.Environment;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class Table : ConverterBase
    {
        public Table(Converter converter) : base(converter)
        {
            Converter.Register("table", this);
        }

        public override string Convert(HtmlNode node)
        {
            return Environment.NewLine + TreatChildren(node);
        }
    }
}
