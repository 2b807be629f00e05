/*
 * Resolves the WorkItemStore service of one TFS team project collection, given by its Guid string,
 * from a configuration server. This happens once in the constructor, and the result is exposed
 * with a private setter.
 */
using System;
using System.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Tfs
{
    using Microsoft.TeamFoundation.Client;
    using Microsoft.TeamFoundation.WorkItemTracking.Client;
    using Services;

    public class TfsWorkItemStore
    {
        public WorkItemStore WorkItemStore { get; private set; }

        public TfsWorkItemStore(string tfsCollectionGuid, TfsConfigurationServer tfsConfigurationServer)
        {
            ConfigureWorkItemStore(tfsCollectionGuid, tfsConfigurationServer);
        }

        private void ConfigureWorkItemStore(string tfsCollectionGuid, TfsConfigurationServer tfsConfigurationServer)
        {
            // new Guid throws FormatException when the string is not a valid Guid; a null
            // collection is reported with a plain Exception.
            var tfsTeamProjectCollection = tfsConfigurationServer.GetTeamProjectCollection(new Guid(tfsCollectionGuid));
            if (tfsTeamProjectCollection == null)
            {
                throw new Exception("Cannot get project collection " + tfsCollectionGuid + " from TFS");
            }

            WorkItemStore = (WorkItemStore)tfsTeamProjectCollection.GetService(typeof(WorkItemStore));
        }
    }
}
