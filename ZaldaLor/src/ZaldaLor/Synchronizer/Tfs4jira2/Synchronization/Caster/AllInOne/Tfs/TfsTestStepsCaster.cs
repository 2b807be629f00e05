/*
 * Converts TFS test steps to Jira markup tables and back, and also picks the TFS caster for each
 * field mapping. Outbound, the steps XML goes through StepsToMarkupConverter. Inbound, the Jira
 * field's rendered HTML is loaded and handed to StepsHandler. StepsHandler accepts it only if it
 * finds the expected four confluenceTh headers, then parses it with an HtmlToStepsConverter
 * resolved through MVC's DependencyResolver. TfsCasterFactory picks a user caster or a caster
 * based on the TFS type.
 */
using HtmlAgilityPack;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.RichTextCaster.ConfluenceToHTML;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static ZaldaLor.Synchronizer.MarkupConverter.Converter;
using Task = System.Threading.Tasks.Task;
using ZaldaLor.Synchronizer.Extensions;
using System.Collections;
using ZaldaLor.Synchronizer.MarkupConverter;
using System.Web.Mvc;
using System.Threading;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsTestStepsCaster : TfsCaster
    {
        private readonly StepsToMarkupConverter stepsConverter;

        public TfsTestStepsCaster(StepsToMarkupConverter stepsToMarkupConverter)
        {
            this.stepsConverter = stepsToMarkupConverter ?? throw new ArgumentNullException(nameof(stepsToMarkupConverter));
        }

        /// <summary>
        /// Null gives an empty value. An empty string becomes an empty steps table rather than
        /// nothing, so Jira still gets the table layout. Any other value is converted as steps XML.
        /// </summary>
        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            if (tfsValue.IsNull())
            {
                return new IntermediateFieldValue();
            }

            string stepsXml = tfsValue.ToString();
            if (stepsXml.Length == 0)
            {
                var markupFromStepsTable = stepsConverter.ConvertToEmptyStepsTable();
                return new IntermediateFieldValue(new List<string> { markupFromStepsTable }, markupFromStepsTable);
            }

            string markup = stepsConverter.Convert(stepsXml);
            return new IntermediateFieldValue(new List<string> { markup }, markup);
        }

        /// <summary>
        /// An empty value list returns an empty string. Otherwise the rendered HTML is required,
        /// and a missing one throws SynchronizationException before any step parsing.
        /// </summary>
        public object IntermediateValueToTfsValue(IntermediateFieldValue value, System.Threading.CancellationToken cancellationToken)
        {
            if (value.Value.Count == 0)
            {
                return "";
            }

            HtmlDocument doc = new HtmlDocument();

            value.HtmlRenderedValue
                .Some(htmlRenderedValue => doc.LoadHtml(htmlRenderedValue))
                .None(() => throw new SynchronizationException("Cannot convert Jira field value to HTML because field does not contain rendered value, try to use Mapping Mode \"without conversion\" for that field."));

            StepsHandler handler = new StepsHandler();
            return handler.ConvertMarkupToSteps(doc);
        }
    }

    /// <summary>
    /// The converter is resolved once, when the handler is constructed. If the resolver returns
    /// nothing, the field is null and the failure surfaces as a SynchronizationException on the
    /// first call.
    /// </summary>
    class StepsHandler
    {
        readonly HtmlToStepsConverter htmlToStepsConverter = DependencyResolver.Current.GetService(typeof(HtmlToStepsConverter)) as HtmlToStepsConverter;

        public string ConvertMarkupToSteps(HtmlDocument document)
        {
            if (htmlToStepsConverter.IsNull())
            {
                throw new SynchronizationException("htmlToStepsConverter is null");
            }

            // The document is parsed only when the header check passes. Otherwise the steps are
            // left unchanged in TFS and an exception explains that the Jira table is set up wrong.
            if (IsTestStepsTableIn(document))
            {
                return htmlToStepsConverter.Convert(document.DocumentNode);
            }

            throw new SynchronizationException("Test Steps table in Jira configured wrong, TFS test steps are not updated");
        }

        /// <summary>
        /// Counts the confluenceTh headers whose lowercased text is one of the four step names, and
        /// accepts only exactly four. For example, "Step", "Action", "Expected Result" and "Step
        /// ID" give 4 and pass. Two such tables give 8 and fail. Text with extra spaces is not
        /// trimmed, so it does not match. If no header nodes are found at all, SelectNodes yields
        /// null and the check is false.
        /// </summary>
        private bool IsTestStepsTableIn(HtmlDocument document)
        {
            var stepsHeaders = new List<string> { "step", "action", "expected result", "step id" };

            IEnumerable<HtmlNode> tableHeadersInDoc = document.DocumentNode.SelectNodes("//th[@class='confluenceTh']")?
                .Where(header => stepsHeaders.Contains(header.InnerText.ToLower()));

            return tableHeadersInDoc?.Count() == 4;
        }
    }

    /// <summary>
    /// The rich-text factory is built once. The configuration service and steps converter are only
    /// null-checked here and handed to it.
    /// </summary>
    public class TfsCasterFactory
    {
        private readonly TfsIdentityCaster tfsIdentityCaster;
        private readonly RichTextCasterFactory richTextCaster;

        public TfsCasterFactory(TfsIdentityCaster tfsIdentityCaster, IConfigService configService, StepsToMarkupConverter stepsToMarkupConverter)
        {
            this.tfsIdentityCaster = tfsIdentityCaster ?? throw new ArgumentNullException(nameof(tfsIdentityCaster));
            if (configService == null) throw new ArgumentNullException(nameof(configService));
            if (stepsToMarkupConverter == null) throw new ArgumentNullException(nameof(stepsToMarkupConverter));

            richTextCaster = new RichTextCasterFactory(configService, stepsToMarkupConverter);
        }

        public TfsCaster GetFromTfsCaster(SynchronizationContext context, Domain.Entity.FieldMapping mapping, Domain.Entity.JiraFieldMeta fieldMeta)
        {
            return GetTfsCaster(context, mapping, fieldMeta);
        }

        private TfsCaster GetTfsCaster(SynchronizationContext context, Domain.Entity.FieldMapping mapping, Domain.Entity.JiraFieldMeta fieldMeta)
        {
            // A username field in convert-types mode gets the user caster whatever its TFS type.
            // fieldMeta is dereferenced only when the mode matches.
            if (mapping.MappingMode == Domain.Entity.FieldMapping.MAPPING_MODE_CONVERT_TYPES && fieldMeta.UserNameField)
            {
                return new TfsUserCaster(context, tfsIdentityCaster);
            }
            // The match is on exact, case-sensitive type names. "String" and "PlainText" share one
            // caster, and any other name falls back to TfsUnknownTypeCaster.
            switch (mapping.TfsType)
            {
                case "String":
                case "PlainText":
                    return new TfsStringCaster(mapping, context.TfsConnector.GetUsersSource(), context);
                case "TreePath":
                    return new TfsTreePathCaster(context, mapping);
                case "Integer":
                    return new TfsIntegerCaster();
                case "Double":
                    return new TfsDoubleCaster();
                case "Html":
                    return richTextCaster.GetTfsRichTextCaster(context, mapping);
                case "DateTime":
                    return new TfsDateTimeCaster();
                case "Boolean":
                    return new TfsBooleanCaster();
                default:
                    return new TfsUnknownTypeCaster(mapping);
            }
        }
    }
}
