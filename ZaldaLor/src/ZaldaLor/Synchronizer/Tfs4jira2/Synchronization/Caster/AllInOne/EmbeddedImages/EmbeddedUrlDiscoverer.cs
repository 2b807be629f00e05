using System.Collections.Generic;
using System.Text.RegularExpressions;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages
{
	public class EmbeddedUrlDiscoverer : IEmbeddedUrlDiscoverer
	{
		public IEnumerable<TfsEmbeddedImageCapture> DiscoverInTfs(string markDown)
		{
			// Each match spans from '!' to the next '|' or '!'. The part before the path may not
			// contain '!', '|' or whitespace, so text before the URL on the same line is not included.
			MatchCollection restJiraUrl = Regex.Matches(markDown, @"![^!|\s]*wit\/attachments.*?(\||!)", RegexOptions.IgnoreCase);
			// Unlike the REST pattern, this one is case-sensitive.
			MatchCollection soapJiraUrl = Regex.Matches(markDown, @"![^!|\s]*WorkItemTracking\/v1\.0\/AttachFileHandler\.ashx.*?(\||!)");
			// All REST captures are yielded before all SOAP captures, whatever their order in the
			// text.
			foreach (Match capture in restJiraUrl)
				yield return new TfsEmbeddedImageCapture(RemoveExclamationMarksFromImgMarkdownElement(capture), TfsConnectionType.Rest);
			foreach (Match capture in soapJiraUrl)
				yield return new TfsEmbeddedImageCapture(RemoveExclamationMarksFromImgMarkdownElement(capture), TfsConnectionType.Soap);
		}

		public IEnumerable<string> DiscoverInJira(string html)
		{
			// Every alternative ends at a closing double quote, which is then trimmed away.
			MatchCollection metaJiraUrl = Regex.Matches(html, @"(\/secure\/attachment\/.*?"")|(\/rest\/api\/\d\/attachment\/content\/.+?"")|(http.*?\/attachment\/content\/.+?"")", RegexOptions.IgnoreCase);
			foreach (Match capture in metaJiraUrl)
				// trimming last character because regex phrase contains "" part
				yield return capture.ToString().Substring(0, capture.Length - 1);
		}

		private string RemoveExclamationMarksFromImgMarkdownElement(Capture markdownElement)
		{
			// Drops the first and last characters, e.g. "!url|" becomes "url".
			string urlSyntax = markdownElement.ToString().Substring(1, markdownElement.Length - 2);
			return urlSyntax;
		}
	}
}
