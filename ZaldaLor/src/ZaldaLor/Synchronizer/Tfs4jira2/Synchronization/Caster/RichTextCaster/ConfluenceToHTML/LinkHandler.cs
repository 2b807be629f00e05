using System.Linq;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.RichTextCaster.ConfluenceToHTML
{
    /// <summary>
    /// Jira puts an empty named anchor into every heading (and for each {anchor} macro); a work
    /// item has no use for it, so anchors with neither a target nor content are dropped. Links stay
    /// as they are.
    /// </summary>
    public class LinkHandler : Handler
    {
        public override void HandleDomDocument(HtmlDocument document)
        {
            foreach (var anchor in document.DocumentNode.Descendants("a").ToList())
            {
                if (anchor.GetAttributeValue("href", string.Empty).Length == 0 && string.IsNullOrWhiteSpace(anchor.InnerHtml))
                {
                    anchor.Remove();
                }
            }
        }
    }
}
