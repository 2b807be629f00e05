/*
 * Lists build server versions by fixed numeric codes; no member has value 2.
 */
#pragma warning disable 1591
namespace Microsoft.TeamFoundation.Build.Client
{
	public enum BuildServerVersion
	{
		DevelopmentVersionObsolete = 0,
		Tfs2005RTM = 1,
		Tfs2010 = 3,
		Tfs2012 = 4
	}
}
