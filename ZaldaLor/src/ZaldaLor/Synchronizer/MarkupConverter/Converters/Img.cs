/*
 * Converts img elements to image markup, trying three strategies in order. An inline base64 data
 * URI is resolved to a file name through TfsBase64ImageHandler, and a secure/attachment URL is
 * reduced to the part after its last underscore. Otherwise the raw src is used, with width and
 * height added when the OriginalImageSizePlatform app setting equals Jira. Each result is wrapped
 * in exclamation marks.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LanguageExt;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers;
using Environment = System.Environment;
using LanguageExt.UnsafeValueAccess;
using HtmlAgilityPack;
using static LanguageExt.Prelude;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
    public class Img : ConverterBase
    {
        private const string APP_SETTINGS_IMAGE_CONVERT_TYPE_KEY = "OriginalImageSizePlatform";
        private const string JIRA_VALUE_IN_APPSETTINGS_IMAGE_CONVERT_TYPE = "Jira";

        public Img(Converter converter) : base(converter)
        {
            Converter.Register("img", this);
        }

        public override string Convert(HtmlNode node)
        {
            // A missing setting reads as null, which differs from Jira and so selects the plain
            // form below.
            string convertType = ConfigurationManager.AppSettings[APP_SETTINGS_IMAGE_CONVERT_TYPE_KEY];
            string src = node.GetAttributeValue("src", string.Empty);

            if (src != "")
            {
                if (src.Contains("data:") && src.Contains("base64"))
                {
                    var result = ConvertToBase64Anchor(src);
                    if (!result.IsNone)
                    {
                        return Environment.NewLine + result.ValueUnsafe() + Environment.NewLine;
                    }
                }

                if (src.Contains("secure/attachment"))
                {
                    var result = ConvertToImageAnchor(src);
                    if (!result.IsNone)
                    {
                        return result.ValueUnsafe();
                    }
                }
            }

            if (convertType != JIRA_VALUE_IN_APPSETTINGS_IMAGE_CONVERT_TYPE)
            {
                return Environment.NewLine + "!" + src + "!" + Environment.NewLine;
            }
            return ConvertWithWidthAndHeight(node, src);
        }

        /// <summary>
        /// With width 100 and no height this builds a newline, " !src|width=100!" and a newline;
        /// with both sizes it writes "|width=100,height=50"; with neither, no pipe is written.
        /// </summary>
        private string ConvertWithWidthAndHeight(HtmlNode node, string src)
        {
            var sizes = new List<KeyValuePair<string, string>>();
            sizes.Add(new KeyValuePair<string, string>("width", node.GetAttributeValue("width", string.Empty)));
            sizes.Add(new KeyValuePair<string, string>("height", node.GetAttributeValue("height", string.Empty)));

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.Append(" !" + src);

            if (sizes.Any(x => !string.IsNullOrEmpty(x.Value)))
                sb.Append("|");

            sb.Append(string.Join(",", sizes.Where(x => !string.IsNullOrEmpty(x.Value)).Select(x => x.Key + "=" + x.Value)));

            sb.Append("!");

            sb.AppendLine();
            return sb.ToString();
        }

        private Option<string> ConvertToImageAnchor(string src)
        {
            // The greedy first .* makes the group capture everything after the last underscore, so
            // secure/attachment/42_chart.png gives !chart.png!.
            var digits = new Regex(@".*_(.*)", RegexOptions.IgnoreCase);
            var match = digits.Match(src);
            if (match.Success && match.Groups.Count >= 2)
            {
                return Some($"!{match.Groups[1].ToString().Trim()}!");
            }
            return None;
        }

        private Option<string> ConvertToBase64Anchor(string src)
        {
            // Captures the media type, the subtype and the payload up to a double quote; the Match
            // is handed to the handler whether or not it succeeded.
            var regex = new Regex(@"data:([a-zA-Z]*)/([a-zA-Z]*);base64,([^""]*)", RegexOptions.IgnoreCase);
            var match = regex.Match(src);

            var base64 = TfsBase64ImageHandler.GetBase64SingleFileInfo(match);

            // When the handler yields file info the image becomes !FileName!, referring to the
            // stored file instead of inlining the data.
            return base64.Match(
                fileInfo =>
                    Some($"!{fileInfo.FileName}!"),
                () =>
                    (Option<string>)"");
        }
    }
}
