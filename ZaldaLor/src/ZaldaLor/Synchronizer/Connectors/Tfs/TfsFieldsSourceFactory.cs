/*
 * Chooses the fields source by the credentials' IsHostedTfs flag. Hosted TFS gets a REST source
 * with the injected connection factory, and any other server gets a SOAP source built from the
 * credentials alone.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources;
using System;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public class TfsFieldsSourceFactory : ITfsFieldsSourceFactory
    {
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsFieldsSourceFactory(ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        /// <summary>
        /// No connection is opened here. Each branch only constructs a source object.
        /// </summary>
        public ITfsFieldsSource CreateFieldsSource(TfsCredentials tfsCredentials)
        {
            if (tfsCredentials.IsHostedTfs)
            {
                return new TfsRestFieldsSource(tfsCredentials, tfsRestConnectionFactory);
            }

            return new TfsSoapFieldSource(tfsCredentials);
        }
    }
}
