using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps
{
    /// <summary>
    /// Converts the XML of a TFS test steps field into a Jira markup table with the columns Step,
    /// Action, Expected Result and Step Id. Every class of the Nodes namespace is created once and
    /// registers its tags; a tag no converter registers is bypassed, so only its children are kept.
    /// </summary>
    public class StepsToMarkupConverter
    {
        private const string NODES_NAMESPACE = "ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps.Nodes";
        private const string EMPTY_STEPS = "<steps id=\"0\" last=\"0\"></steps>";

        private readonly IDictionary<string, IConverter> converters = new Dictionary<string, IConverter>();
        private readonly IConverter byPassConverter;

        public IConfigService ConfigService { get; }

        public StepsToMarkupConverter(IConfigService configService)
        {
            ConfigService = configService ?? throw new ArgumentNullException(nameof(configService));

            var created = typeof(StepsToMarkupConverter).Assembly.GetTypes()
                .Where(t => t.Namespace == NODES_NAMESPACE && t.IsClass && !t.IsAbstract && typeof(StepsConverter).IsAssignableFrom(t))
                .Select(t => (StepsConverter)Activator.CreateInstance(t, this))
                .ToList();

            byPassConverter = created.OfType<Nodes.ByPassStep>().Single();
        }

        public void Register(string tagName, IConverter converter)
        {
            converters[tagName] = converter;
        }

        public IConverter Lookup(string tagName)
        {
            return converters.TryGetValue(tagName, out var converter) ? converter : byPassConverter;
        }

        public string Convert(string steps)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(steps);
            return Lookup(doc.DocumentNode.Name).Convert(doc.DocumentNode);
        }

        /// <summary>
        /// The header row alone, for a work item without steps.
        /// </summary>
        public string ConvertToEmptyStepsTable()
        {
            return Convert(EMPTY_STEPS);
        }
    }
}
