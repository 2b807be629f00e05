/*
 * Builds and hands out every SOAP-based TFS source and sink for one synchronization profile. The
 * constructor opens a configuration server connection from the profile's credentials and checks
 * that the profile's project exists in the collection. It then opens a single work item store,
 * which the items source, items sink, attachment source, link type, sprint and work item type
 * sources all share. Each getter returns the same instance created in the constructor, so any
 * state a source or sink holds lasts as long as the connector.
 */
using System;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sinks;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sinks;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources.Users;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap
{
    public class TfsSoapConnector : ITfsConnector
    {
        private readonly TfsSoapItemsSink itemsSink;
        private readonly TfsSoapProjectsSource tfsSoapProjectsSource;
        private readonly TfsSoapItemsSource itemsSource;
        private readonly ITfsUsersSynchronizationSource tfsSoapTfsUsersSource;
        private readonly TfsSoapAttachmentSource tfsSoapAttachmentSource;
        private readonly ITfsLinkTypesSynchronizationSource tfsSoapLinkTypesSynchronizationSource;
        private readonly ISprintSource tfsSoapSprintSource;
        private readonly IWorkItemTypesSource tfsSoapWorkItemTypesSource;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(TfsSoapConnector));

        public TfsSoapConnector(SynchronizationProfile synchronizationProfile, ITfsSoapConnectionFactory tfsSoapConnectionFactory)
        {
            // This one connection serves both the project lookup and the work item store, so both
            // run under the same credentials.
            var tfsConfigurationServer = tfsSoapConnectionFactory.Create(synchronizationProfile.TfsCredentials);
            this.tfsSoapProjectsSource = new TfsSoapProjectsSource(synchronizationProfile.TfsCollection, tfsConfigurationServer);

            Log.Debug($"Getting TFS project by id in TfsSoapConnector...");
            // The project is resolved before the work item store is opened, so a wrong project
            // name fails here without the store ever being opened.
            var tfsProject = tfsSoapProjectsSource.GetProjectById(synchronizationProfile.TfsProject);
            Log.Debug($"TfsSoapConnector TFS project ready.");

            if (tfsProject == null)
            {
                // A missing project stops construction, and no connector is returned.
                throw new ArgumentNullException($"Project {synchronizationProfile.TfsProject} was not found!");
            }

            var workItemStore = new TfsWorkItemStore(
                synchronizationProfile.TfsCollection,
                tfsConfigurationServer).WorkItemStore;
            // The items source receives the resolved project name, not the raw TfsProject value
            // from the profile.
            var projectName = tfsProject.Name;
            // Built from the credentials and the factory rather than from the server created
            // above. The items source and the users source share this one instance.
            var tfsSoapProjectCollectionSource = new TfsSoapProjectCollectionSource(synchronizationProfile.TfsCredentials, tfsSoapConnectionFactory);
            this.itemsSource = new TfsSoapItemsSource(
                    synchronizationProfile,
                    workItemStore,
                    projectName,
                    tfsSoapProjectCollectionSource);
            this.itemsSink = new TfsSoapItemsSink(workItemStore);
            this.tfsSoapTfsUsersSource = new TfsSoapUsersSynchronizationSource(synchronizationProfile, tfsSoapProjectCollectionSource);
            this.tfsSoapAttachmentSource = new TfsSoapAttachmentSource(workItemStore);
            this.tfsSoapLinkTypesSynchronizationSource = new TfsSoapLinkTypesSynchronizationSource(workItemStore);
            this.tfsSoapSprintSource = new TfsSoapSprintSource(workItemStore);
            this.tfsSoapWorkItemTypesSource = new TfsSoapWorkItemTypesSource(synchronizationProfile, workItemStore);
        }

        public IItemsSource GetItemsSource()
        {
            return this.itemsSource;
        }

        public IItemsSink GetItemsSink()
        {
            return this.itemsSink;
        }

        public ITfsUsersSynchronizationSource GetUsersSource()
        {
            return this.tfsSoapTfsUsersSource;
        }

        public IAttachmentSource GetAttachmentSource()
        {
            return this.tfsSoapAttachmentSource;
        }

        public ISprintSource GetSprintSource()
        {
            return this.tfsSoapSprintSource;
        }

        public ITfsLinkTypesSynchronizationSource GetLinkTypesSource()
        {
            return tfsSoapLinkTypesSynchronizationSource;
        }

        public IProjectsSource GetProjectsSource()
        {
            return this.tfsSoapProjectsSource;
        }

        public IWorkItemTypesSource GetWorkItemTypesSource()
        {
            return this.tfsSoapWorkItemTypesSource;
        }

        /// <summary>
        /// Only the items sink is disposed; the other sources and the shared work item store are
        /// not touched here.
        /// </summary>
        public void Dispose()
        {
            itemsSink.Dispose();
        }

    }
}
