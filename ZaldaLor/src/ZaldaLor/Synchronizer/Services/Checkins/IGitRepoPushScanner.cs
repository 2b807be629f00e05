/*
 * Declares a push scan for the given Git repository ids, done within one TFS repository and
 * scanning context.
 */
using log4net;

namespace ZaldaLor.Synchronizer.Services.Checkins
{
	public interface IGitRepoPushScanner
	{
		void RunScanForGit(Domain.IRepositoryScanningContext context, Domain.scan.TfsRepository tfsRepository, System.Collections.Generic.IEnumerable<string> gitRepoIds);
	}
}
