/*
 * Declares how to find embedded image URLs: TFS ones in markdown, returned as captures, and Jira
 * ones in HTML, returned as strings.
 */
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages
{
	public interface IEmbeddedUrlDiscoverer
	{
		IEnumerable<TfsEmbeddedImageCapture> DiscoverInTfs(string markDown);
		IEnumerable<string> DiscoverInJira(string html);
	}
}
