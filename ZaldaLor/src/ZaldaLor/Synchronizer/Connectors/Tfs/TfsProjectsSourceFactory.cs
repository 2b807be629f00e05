using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources;
using ZaldaLor.Synchronizer.Domain;
using System;
using System.Collections.Concurrent;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    /// <summary>
    /// Chooses the projects source by the credentials' IsHostedTfs flag. The REST source gets the
    /// connection factory, while the SOAP path opens a configuration-server connection first and
    /// passes that in.
    /// </summary>
    public class TfsProjectsSourceFactory
    {
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        private readonly ITfsSoapConnectionFactory tfsSoapConnectionFactory;

        public TfsProjectsSourceFactory(ITfsRestConnectionFactory tfsRestConnectionFactory, ITfsSoapConnectionFactory tfsSoapConnectionFactory)
        {
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            this.tfsSoapConnectionFactory = tfsSoapConnectionFactory ?? throw new ArgumentNullException(nameof(tfsSoapConnectionFactory));
        }   

        public IProjectsSource CreateProjectsSource(TfsCredentials tfsCredentials)
        {
            if (tfsCredentials.IsHostedTfs)
            {
                return new TfsRestProjectsSource(tfsCredentials, tfsRestConnectionFactory);
            }

            // Unlike the REST branch, a connection is obtained during this call. With
            // TfsSoapConnectionFactory it may come from that factory's cache, and a connection
            // error surfaces here.
            var configurationServer = tfsSoapConnectionFactory.Create(tfsCredentials);
            // The collection GUID from the credentials is passed alongside the server connection.
            return new TfsSoapProjectsSource(tfsCredentials.CollectionGuid, configurationServer);
        }
    }
}
