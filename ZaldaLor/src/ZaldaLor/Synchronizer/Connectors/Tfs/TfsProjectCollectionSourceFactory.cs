using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources;
using System;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    /// <summary>
    /// Chooses the project-collection source by the credentials' IsHostedTfs flag. The matching
    /// connection factory is passed to the source for either REST or SOAP.
    /// </summary>
    public class TfsProjectCollectionSourceFactory
    {
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        private readonly ITfsSoapConnectionFactory tfsSoapConnectionFactory;

        public TfsProjectCollectionSourceFactory(ITfsRestConnectionFactory tfsRestConnectionFactory, ITfsSoapConnectionFactory tfsSoapConnectionFactory)
        {
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            this.tfsSoapConnectionFactory = tfsSoapConnectionFactory ?? throw new ArgumentNullException(nameof(tfsSoapConnectionFactory));
        }

        /// <summary>
        /// Virtual, so a subclass can replace the choice. The SOAP branch receives the factory
        /// itself rather than an open connection, so nothing connects during this call.
        /// </summary>
        public virtual ITfsProjectCollectionSource CreateProjectCollectionSource(TfsCredentials tfsCredentials)
        {
            if (tfsCredentials.IsHostedTfs)
            {
                return new TfsRestProjectCollectionSource(tfsCredentials, tfsRestConnectionFactory);
            }

            return new TfsSoapProjectCollectionSource(tfsCredentials, tfsSoapConnectionFactory);
        }
    }
}
