/*
 * Builds every REST-backed source and sink for one synchronization profile and hands them out
 * through ITfsConnector getters. Construction runs in a fixed order. Arguments are checked, the
 * projects source is created first, and it is used to resolve the profile's project id into a
 * name. The remaining components are then built from the same credentials and connection factory.
 * Each getter returns the single instance created here.
 */
using System;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sinks;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sinks;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.Users;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest
{
    public class TfsRestConnector : ITfsConnector
    {
        private readonly TfsRestItemsSource tfsRestItemsSource;
        private readonly TfsRestItemsSink tfsRestItemsSink;
        private readonly TfsRestProjectsSource tfsRestProjectsSource;
        private readonly ITfsUsersSynchronizationSource tfsRestTfsUsersSource;
        private readonly TfsRestAttachmentSource tfsRestAttachmentSource;
        private readonly ISprintSource tfsRestSprintSource;
        private readonly TfsRestLinkTypesSynchronizationSource tfsRestLinkTypesSynchronizationSource;
        private readonly TfsRestWorkItemTypesSource tfsRestWorkItemTypesSource;

        /// <summary>
        /// configService is not null-checked here; it is passed only to the users source.
        /// </summary>
        public TfsRestConnector(
            SynchronizationProfile synchronizationProfile, 
            IFetchableFactory fetchableFactory, 
            ITfsRestConnectionFactory tfsRestConnectionFactory,
            IConfigService configService)
        {
            if (synchronizationProfile == null)
            {
                throw new ArgumentNullException("synchronizationProfile");
            }

            if (fetchableFactory == null)
            {
                throw new ArgumentNullException("fetchableFactory");
            }

            if (tfsRestConnectionFactory == null)
            {
                throw new ArgumentNullException("tfsRestConnectionFactory");
            }

            // Built before the other components because its lookup supplies the project name that
            // the items source needs.
            tfsRestProjectsSource = new TfsRestProjectsSource(
                synchronizationProfile.TfsCredentials,
                tfsRestConnectionFactory);

            // This is a remote lookup, so creating a connector contacts the server and can fail
            // before any getter is used.
            IProject project = tfsRestProjectsSource.GetProjectById(synchronizationProfile.TfsProject);
            if (project == null)
            {
                // The text is passed as the exception's single argument, which
                // ArgumentNullException treats as the parameter name.
                throw new ArgumentNullException("Project " + synchronizationProfile.TfsProject + " was not found!");
            }

            // The items source is keyed by name, while the profile stores the project as an id.
            string projectName = project.Name;
            tfsRestItemsSource = new TfsRestItemsSource(
                projectName,
                synchronizationProfile,
                fetchableFactory,
                synchronizationProfile.TfsCredentials,
                tfsRestConnectionFactory
                );

            tfsRestItemsSink = new TfsRestItemsSink(synchronizationProfile, tfsRestConnectionFactory);

            // This is the only component given configService.
            tfsRestTfsUsersSource = new TfsRestUsersSynchronizationSource(synchronizationProfile.TfsCredentials, tfsRestConnectionFactory, configService);

            tfsRestAttachmentSource = new TfsRestAttachmentSource(synchronizationProfile.TfsCredentials, tfsRestConnectionFactory);

            tfsRestLinkTypesSynchronizationSource = new TfsRestLinkTypesSynchronizationSource(synchronizationProfile.TfsCredentials, tfsRestConnectionFactory);

            // Unlike the other sources, this one receives only the connection factory, not the
            // profile or credentials.
            tfsRestSprintSource = new TfsRestIterationPathSyncSource(tfsRestConnectionFactory);

            tfsRestWorkItemTypesSource = new TfsRestWorkItemTypesSource(synchronizationProfile, tfsRestConnectionFactory);
        }

        /// <summary>
        /// Returns the same instance on every call, so callers share its state.
        /// </summary>
        public IItemsSource GetItemsSource()
        {
            return tfsRestItemsSource;
        }

        public IProjectsSource GetProjectsSource()
        {
            return tfsRestProjectsSource;
        }

        public IItemsSink GetItemsSink()
        {
            return tfsRestItemsSink;
        }

        public ITfsUsersSynchronizationSource GetUsersSource()
        {
            return tfsRestTfsUsersSource;
        }

        public IAttachmentSource GetAttachmentSource()
        {
            return tfsRestAttachmentSource;
        }

        public ITfsLinkTypesSynchronizationSource GetLinkTypesSource()
        {
            return tfsRestLinkTypesSynchronizationSource;
        }

        public ISprintSource GetSprintSource()
        {
            return tfsRestSprintSource;
        }

        public IWorkItemTypesSource GetWorkItemTypesSource()
        {
            return tfsRestWorkItemTypesSource;
        }

        #region IDisposable

        /// <summary>
        /// Empty. The connector holds no disposable resources of its own and does not dispose the
        /// components it created.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion IDisposable
    }
}
