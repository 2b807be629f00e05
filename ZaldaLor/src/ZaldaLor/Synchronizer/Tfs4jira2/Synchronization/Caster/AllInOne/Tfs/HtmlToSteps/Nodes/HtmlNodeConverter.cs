using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes
{
	/// <summary>
	/// Base of the node converters of Jira's rendered steps table. Children are converted by the
	/// first available converter that lists their tag; text is kept as HTML, and a tag no
	/// converter lists adds nothing but its children.
	/// </summary>
	public abstract class HtmlNodeConverter : IHtmlNodeConverter
	{
		protected HtmlNodeConverter(List<IHtmlNodeConverter> nodeConverters, StepsModel stepsModel)
		{
			AvailableNodeConverters = nodeConverters;
			StepsModel = stepsModel;
		}

		public List<IHtmlNodeConverter> AvailableNodeConverters { get; }
		public StepsModel StepsModel { get; }
		public abstract List<string> SupporrtedTags { get; }

		public abstract string ConvertToString(HtmlNode node);
		public abstract void ConvertToStepsModel(HtmlNode node);

		protected string ConvertStringChildren(HtmlNode node)
		{
			return string.Concat(node.ChildNodes.Select(ConvertChildToString));
		}

		/// <summary>
		/// Text outside the table cells adds no steps.
		/// </summary>
		protected void ConvertStepsModelChildren(HtmlNode node)
		{
			foreach (var child in node.ChildNodes.Where(child => child.NodeType == HtmlNodeType.Element))
			{
				var converter = ConverterFor(child);
				if (converter == null)
				{
					ConvertStepsModelChildren(child);
				}
				else
				{
					converter.ConvertToStepsModel(child);
				}
			}
		}

		private string ConvertChildToString(HtmlNode child)
		{
			if (child.NodeType == HtmlNodeType.Text)
			{
				return child.InnerHtml;
			}
			var converter = ConverterFor(child);
			return converter == null ? ConvertStringChildren(child) : converter.ConvertToString(child);
		}

		private IHtmlNodeConverter ConverterFor(HtmlNode node)
		{
			return AvailableNodeConverters.Find(nodeConverter => nodeConverter.SupporrtedTags.Contains(node.Name));
		}
	}
}
