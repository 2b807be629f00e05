using System.Linq;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.RichTextCaster.ConfluenceToHTML
{
    /// <summary>
    /// Jira wraps an embedded image in a span of class image-wrap and styles it with Jira's border;
    /// the work item gets the bare image. Jira's own icons (emoticons, link icons) are files of the
    /// Jira server a work item cannot show: an emoticon becomes its alternative text and an icon is
    /// removed.
    /// </summary>
    public class ImgHandler : Handler
    {
        private const string JIRA_IMAGE_BORDER_STYLE = "border: 0px solid black";

        public override void HandleDomDocument(HtmlDocument document)
        {
            foreach (var wrap in document.DocumentNode.Descendants("span").Where(HasClass("image-wrap")).ToList())
            {
                foreach (var child in wrap.ChildNodes.ToList())
                {
                    wrap.ParentNode.InsertBefore(child, wrap);
                }
                wrap.Remove();
            }

            foreach (var img in document.DocumentNode.Descendants("img").ToList())
            {
                if (HasClass("emoticon")(img))
                {
                    img.ParentNode.ReplaceChild(HtmlNode.CreateNode(img.GetAttributeValue("alt", string.Empty)), img);
                    continue;
                }
                if (HasClass("rendericon")(img))
                {
                    RemoveWithEmptyParent(img);
                    continue;
                }
                if (img.GetAttributeValue("style", string.Empty).Trim().TrimEnd(';') == JIRA_IMAGE_BORDER_STYLE)
                {
                    img.Attributes.Remove("style");
                }
            }
        }

        private static void RemoveWithEmptyParent(HtmlNode node)
        {
            var parent = node.ParentNode;
            node.Remove();
            // Jira puts the link icon alone in a sup element.
            if (parent.Name == "sup" && string.IsNullOrWhiteSpace(parent.InnerHtml))
            {
                parent.Remove();
            }
        }

        private static System.Func<HtmlNode, bool> HasClass(string className)
        {
            return node => node.GetAttributeValue("class", string.Empty).Split(' ').Contains(className);
        }
    }
}
