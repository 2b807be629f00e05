/*
 * Rewrites image sources and hyperlinks in an HTML document that point to Jira attachment paths so
 * they point at the same-named attachment on the TFS work item given at construction. Each img src
 * and a href is URL-decoded and matched against the attachment path pattern. The file name after
 * the numeric prefix is looked up in the work item's attachments. Links that do not match, or
 * whose attachment is missing or yields no URL, keep their value.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using HtmlAgilityPack;
using log4net;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using LanguageExt;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster
{
    public class AttachmentLinksHandler : Handler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AttachmentLinksHandler));
        private readonly IItem workItem;

        public AttachmentLinksHandler(IItem workItem)
        {
            this.workItem = workItem;
        }

        public override void HandleDomDocument(HtmlDocument document)
        {
            ReplaceAttributesForTag(document, "img", "src");
            ReplaceAttributesForTag(document, "a", "href");
        }

        private void ReplaceAttributesForTag(HtmlDocument document, string tagName, string attributeName)
        {
            HtmlNodeCollection nodes = document.DocumentNode.SelectNodes("//" + tagName);
            // HtmlAgilityPack returns null rather than an empty collection when no node matches.
            if (nodes == null)
            {
                return;
            }

            foreach (var node in nodes)
            {
                ReplaceAttributeValue(node, attributeName);
            }
        }

        private void ReplaceAttributeValue(HtmlNode node, string attributeName)
        {
            var urlAttribute = node.Attributes[attributeName];
            // A node without the attribute gives null here, which UrlDecode passes through and the
            // next check skips.
            string decodedUrl = HttpUtility.UrlDecode(urlAttribute?.Value);

            if (decodedUrl == null)
            {
                return;
            }

            // Example: a decoded path /secure/attachment/10200/10200_report v2.pdf gives group 2
            // "report v2.pdf". Decoding first lets an encoded name such as one containing %20
            // match the stored attachment name.
            var match = Regex.Match(decodedUrl, @"(\/secure\/attachment\/[\d]+\/[\d]+_)([^""]+)");

            if (!match.Success)
            {
                return;
            }

            string attachmentName = match.Groups[2].ToString();

            GetTfsAttachmentUriByName(attachmentName).IfSome(uri => urlAttribute.Value = uri.ToString());
        }

        private Option<Uri> GetTfsAttachmentUriByName(string attachmentName)
        {
            // Exact, case-sensitive name match; when names repeat, the first attachment wins.
            var attachment = workItem.AttachmentCollection.FirstOrDefault(att => att.Name == attachmentName);
            if (attachment == null)
            {
                Log.Warn($@"Could not find attachment with name: ""{attachmentName}"" in workItem #{workItem.Id}");
                return Option<Uri>.None;
            }
            return attachment.GenerateUrlForInnerText();
        }
    }
}
