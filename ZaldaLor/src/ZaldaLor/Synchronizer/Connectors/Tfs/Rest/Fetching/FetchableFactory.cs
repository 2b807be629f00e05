/*
 * Creates items backed by the TFS REST API, either for an existing work item found by id or as an
 * empty item of a named type in a project. The connection factory and the fields source are both
 * required at construction and are handed on to the items it builds.
 */
using System;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching
{
    public class FetchableFactory : IFetchableFactory
    {

        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        private readonly ITfsRestTypeFieldsSource tfsFieldsSource;

        public FetchableFactory(ITfsRestConnectionFactory tfsRestConnectionFactory, ITfsRestTypeFieldsSource tfsFieldsSource)
        {
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            this.tfsFieldsSource = tfsFieldsSource ?? throw new ArgumentNullException(nameof(tfsFieldsSource));
        }

        /// <summary>
        /// The credentials, cloud flag and project guid pass through unchanged.
        /// </summary>
        public IItem  CreateFetchableItem(int itemId, TfsCredentials tfsCredentials, bool isCloudTfs, string projectGuid)
            => new TfsRestItem(itemId, isCloudTfs, projectGuid, tfsCredentials, this.tfsRestConnectionFactory, tfsFieldsSource);

        /// <summary>
        /// The empty item gets the fields source but no connection factory.
        /// </summary>
        public IItem CreateFetchableEmptyItem(string typeName, IProject project, TfsCredentials tfsCredentials)
            => new TfsRestEmptyItem(typeName, project, tfsCredentials, tfsFieldsSource);
    }
}
