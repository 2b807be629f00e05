using System.Linq;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.RichTextCaster.ConfluenceToHTML
{
    /// <summary>
    /// Jira wraps each table in a div of class table-wrap that only scrolls it; the work item gets
    /// the table alone. Panels (code, noformat, panel) keep their classes, from which the way back
    /// rebuilds the markup, and get their frame inline as Jira's style sheet is missing.
    /// </summary>
    public class DivHandler : Handler
    {
        private const string PANEL_STYLE = "border: 1px solid #ccc; padding: 4px";

        public override void HandleDomDocument(HtmlDocument document)
        {
            foreach (var div in document.DocumentNode.Descendants("div").ToList())
            {
                var classes = div.GetAttributeValue("class", string.Empty).Split(' ');
                if (classes.Contains("table-wrap"))
                {
                    foreach (var child in div.ChildNodes.ToList())
                    {
                        div.ParentNode.InsertBefore(child, div);
                    }
                    div.Remove();
                }
                else if (classes.Contains("panel"))
                {
                    div.SetAttributeValue("style", PANEL_STYLE);
                }
            }
        }
    }
}
