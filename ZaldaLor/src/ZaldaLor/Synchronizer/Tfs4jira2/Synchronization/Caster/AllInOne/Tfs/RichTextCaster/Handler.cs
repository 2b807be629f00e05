using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster
{
    /// <summary>
    /// Rewrites one aspect of an HTML document in place before it is written to a work item.
    /// </summary>
    public abstract class Handler
    {
        public abstract void HandleDomDocument(HtmlDocument document);
    }
}
