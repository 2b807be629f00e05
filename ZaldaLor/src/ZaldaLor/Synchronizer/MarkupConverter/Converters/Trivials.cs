/*
 * Maps several inline tags to symmetric wrapper markup from one table: cite to ??, sub to ~, sup
 * to ^, u to +, and both i and em to _.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class Trivials : ConverterBase
    {
        /// <summary>
        /// Keys are lowercase and all registered in the constructor, and Convert looks up the
        /// lowercased tag name, so every registered tag has an entry.
        /// </summary>
        private readonly IDictionary<string, string> mappings = new Dictionary<string, string>
        {
            {"cite", "??"},
            {"sub", "~"},
            {"sup", "^"},
            {"u", "+"},
            {"i", "_"},
            {"em", "_"}
        };

        public Trivials(Converter converter) : base(converter)
        {
            foreach (var key in mappings.Keys)
            {
                Converter.Register(key, this);
            }
        }

        public override string Convert(HtmlNode node)
        {
            string ret = TreatChildren(node);

            if (string.IsNullOrEmpty(ret.Trim()) || AlreadyItalic(node)) return ret;

            var trimmed = ret.Trim();
            var replaced = mappings[node.Name.ToLower()] + trimmed + mappings[node.Name.ToLower()];
            // Replacing the trimmed text within the original keeps outer whitespace, so sup with "
            // 2 " gives " ^2^ ".
            return ret.Replace(trimmed, replaced);
        }

        /// <summary>
        /// Checks only ancestors with the same tag name, so an em inside an i is still wrapped.
        /// </summary>
        private bool AlreadyItalic(HtmlNode node)
        {
            return node.Ancestors(node.Name.ToLower()).Count() > 0;
        }
    }
}
