/*
 * Lists projects, or looks one up by its string id.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Sources
{
    public interface IProjectsSource
    {
        IEnumerable<IProject> GetProjects();

        IProject GetProjectById(string projectIdToFind);
    }
}
