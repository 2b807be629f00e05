/*
 * Declares saving a whole list of Git repository models in a single call.
 */
using System.Collections.Generic;
using log4net;
using ZaldaLor.Synchronizer.Models.Git;

namespace ZaldaLor.Synchronizer.Services.Checkins
{
    public interface IRepositoryProjectRepo
    {
        void SaveRepositoriesList(IList<Repository> repositories);
    }
}
