/*
 * Checks that the configured user and password can sign in to the collection, and returns the
 * signed-in identity. It opens its own short-lived VssConnection with basic credentials instead of
 * a cached factory connection, and disposes it once AuthorizedIdentity has been read. An identity
 * named "Anonymous" counts as not authorized. Every failure reaches the caller as a
 * TfsConnectionException.
 */
using System;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Models.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;

public class TfsRestAuthorizedIdentitySource : ITfsAuthorizedIdentitySource
    {
        private readonly TfsCredentials tfsCredentials;

        public TfsRestAuthorizedIdentitySource(TfsCredentials tfsCredentials)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
        }

        public TfsUserIdentity GetAuthorizedTfsIdentity()
        {
            var basicCredential = new VssBasicCredential(tfsCredentials.User, tfsCredentials.Password);
            using (var vssconnection = new VssConnection(TfsRestConnectionFactory.GetTfsDefaultCollectionUri(tfsCredentials.Url), basicCredential))
            {
                try
                {
                    var identity = new TfsUserIdentity(vssconnection.AuthorizedIdentity);
                    // The server answered but accepted no sign-in for these credentials.
                    if ("Anonymous".Equals(identity.UniqueName))
                    {
                        throw new TfsConnectionException(@"You are not authorized to access " + tfsCredentials.Url);
                    }

                    return identity;
                }
                catch (Exception e)
                {
                    // This catch also catches the TfsConnectionException thrown just above, so
                    // that message arrives prefixed with "Error while connecting to TFS server: "
                    // and wrapped a second time.
                    throw new TfsConnectionException(@"Error while connecting to TFS server: " + e.Message, e);
                }
            }
        }
    }
