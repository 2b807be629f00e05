/*
 * Lists team projects through the REST project client and follows continuation tokens until the
 * server reports no more pages. The client is either given to the constructor or built from
 * credentials on each call. Each fetched reference becomes a TfsProject that carries the id as a
 * string and the name.
 */
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Extensions;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

  namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources
{
    public class TfsRestProjectsSource : IProjectsSource
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestProjectsSource));

        /// <summary>
        /// Set only by the first constructor; projectHttpClient is set only by the second, so
        /// exactly one of the two is non-null.
        /// </summary>
        private readonly TfsCredentials tfsCredentials;
        private readonly ProjectHttpClient projectHttpClient;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestProjectsSource(TfsCredentials tfsCredentials, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public TfsRestProjectsSource(ProjectHttpClient projectHttpClient, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.projectHttpClient = projectHttpClient ?? throw new ArgumentNullException(nameof(projectHttpClient));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        /// <summary>
        /// A client given to the constructor takes precedence; without one, a new connection is
        /// made from the credentials on every call.
        /// </summary>
        public IEnumerable<IProject> GetProjects()
        {
            if (projectHttpClient != null)
            {
                return GetProjects(projectHttpClient);
            }

            var connection = tfsRestConnectionFactory.Create(tfsCredentials);
            var projectClient = connection.GetClient<ProjectHttpClient>();

           return GetProjects(projectClient);
        }

        /// <summary>
        /// The first pass sends a null token, so the server returns the first page. The loop keeps
        /// going while the last page carried a token. With three pages, the last two requests carry
        /// the tokens from pages one and two, and the loop stops after page three.
        /// </summary>
        private List<IProject> GetProjects(ProjectHttpClient providedProjectHttpClient)
        {
            List<IProject> projects = new List<IProject>();
            IPagedList<TeamProjectReference> teamProjectReferences = null;

            Log.Debug("Fetching TfsRestProjectsSource TFS projects...");
            do
            {
                string continuationToken = teamProjectReferences?.ContinuationToken;
                Log.Debug("Fetching TfsRestProjectsSource TFS project batch...");

                // Blocks the calling thread until the request completes.
                teamProjectReferences = providedProjectHttpClient.GetProjects(continuationToken: continuationToken)
                    .SynchronouslyGetResult();

                var tfsProjects = teamProjectReferences.Select(project => new TfsProject(
                        id: project.Id.ToString(),
                        name: project.Name));

                projects.AddRange(tfsProjects);

                Log.Debug($"TfsRestProjectsSource TFS project batch ready.");
            } while (teamProjectReferences.ContinuationToken != null);

            Log.Debug("TfsRestProjectsSource TFS projects ready.");
            return projects;
        }

        /// <summary>
        /// Fetches every page again on each call and compares ids exactly. Returns null when no
        /// project has that id.
        /// </summary>
        public IProject GetProjectById(string projectIdToFind)
        {
            return GetProjects().FirstOrDefault(project => project.Id.Equals(projectIdToFind));
        }
    }
  }
