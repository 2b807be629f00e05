/*
 * Casts TFS HTML fields to Jira markup and back. The outbound direction runs the markup Converter
 * over the field text. The inbound direction needs the Jira field's rendered HTML: it loads that
 * HTML into an HtmlAgilityPack document, lets image, table, div and link handlers rewrite it in
 * turn, and returns the resulting inner HTML. The optional context only supplies the work item id.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.MarkupConverter;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.RichTextCaster.ConfluenceToHTML;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;


namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsRichTextCasterWithConversion : TfsCaster
    {
        private readonly SynchronizationContext context;
        private readonly IConfigService configService;

        /// <summary>
        /// The handlers run in this array order over the same document, each one changing it in
        /// place before the next sees it.
        /// </summary>
        readonly Handler[] handlers = {
            new ImgHandler(),
            new TableHandler(),
            new DivHandler(),
            new LinkHandler()
        };

        public TfsRichTextCasterWithConversion(IConfigService configService, SynchronizationContext context = null)
        {
            this.context = context;
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
        }

        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            if (tfsValue == null)
            {
                // Null and empty input both give an empty intermediate value that still carries
                // the work item id. A missing context leaves that id null.
                return new IntermediateFieldValue {TfsWorkItemId = context?.TfsWorkItemId};
            }

            string inputForJira = tfsValue.ToString();

            if (inputForJira.Length == 0)
            {
                return new IntermediateFieldValue {TfsWorkItemId = context?.TfsWorkItemId};
            }

            // A new Converter is created for each call from the injected configuration service.
            Converter converter = new Converter(configService);

            string convertedIntoJira = converter.Convert(inputForJira);

            return new IntermediateFieldValue(new List<string>{convertedIntoJira}, convertedIntoJira, context?.TfsWorkItemId);
        }

        public object IntermediateValueToTfsValue(IntermediateFieldValue value, System.Threading.CancellationToken cancellationToken)
        {
            // An empty value list returns an empty string without requiring any rendered HTML.
            if (value.Value.Count == 0)
            {
                return "";
            }

            HtmlDocument doc = new HtmlDocument();

            // Without rendered HTML no conversion is attempted: a SynchronizationException tells
            // the user to switch the mapping to "without conversion".
            value.HtmlRenderedValue
                .Some(htmlRenderedValue => doc.LoadHtml(htmlRenderedValue))
                .None(() => throw new SynchronizationException("Cannot convert Jira field value to HTML because field does not contain rendered value, try to use Mapping Mode \"without conversion\" for that field."));

            foreach(var handler in handlers)
            {
                handler.HandleDomDocument(doc);
            }

            return doc.DocumentNode.InnerHtml;
        }
    }
}
