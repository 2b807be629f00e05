/*
 * Declares conversion of HtmlAgilityPack nodes either to a string or into a StepsModel. Each
 * converter also exposes its supported tags and the converters available to it.
 */
using System.Collections.Generic;
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Utils;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes
{
	public interface IHtmlNodeConverter
	{
		List<IHtmlNodeConverter> AvailableNodeConverters { get; }
		StepsModel StepsModel { get; }
		List<string> SupporrtedTags { get; }

		string ConvertToString(HtmlNode node);
		void ConvertToStepsModel(HtmlNode node);
	}
}
