using System.Linq;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.RichTextCaster.ConfluenceToHTML
{
    /// <summary>
    /// Jira draws table borders with its own style sheet, which a work item does not have: every
    /// table gets its borders inline, on the table and on each cell. Header cells keep their
    /// confluenceTh class, by which a steps table is recognised. The line breaks Jira writes
    /// between rows and cells are dropped, so a row holds its cells alone.
    /// </summary>
    public class TableHandler : Handler
    {
        private const string TABLE_STYLE = "border-collapse: collapse";
        private const string CELL_STYLE = "border: 1px solid #ccc; padding: 3px 4px";
        private static readonly string[] TABLE_PARTS = { "table", "thead", "tbody", "tr" };

        public override void HandleDomDocument(HtmlDocument document)
        {
            foreach (var table in document.DocumentNode.Descendants("table").ToList())
            {
                foreach (var whiteSpace in table.DescendantsAndSelf().Where(node => TABLE_PARTS.Contains(node.Name))
                    .SelectMany(node => node.ChildNodes).Where(IsWhiteSpace).ToList())
                {
                    whiteSpace.Remove();
                }
                table.SetAttributeValue("border", "1");
                AddStyle(table, TABLE_STYLE);
                foreach (var cell in table.Descendants().Where(node => node.Name == "td" || node.Name == "th"))
                {
                    AddStyle(cell, CELL_STYLE);
                }
            }
        }

        private static bool IsWhiteSpace(HtmlNode node)
        {
            return node.NodeType == HtmlNodeType.Text && string.IsNullOrWhiteSpace(node.InnerText);
        }

        private static void AddStyle(HtmlNode node, string style)
        {
            string current = node.GetAttributeValue("style", string.Empty).Trim().TrimEnd(';');
            node.SetAttributeValue("style", current.Length == 0 ? style : current + "; " + style);
        }
    }
}
