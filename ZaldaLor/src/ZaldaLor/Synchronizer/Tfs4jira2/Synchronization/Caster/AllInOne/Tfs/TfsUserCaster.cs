/*
 * Converts TFS user fields through TfsIdentityCaster, using the sync profile and users source
 * taken from the context at construction. Reading passes the raw value to
 * GetTfsUserIdentityFromDisplayName and stores the returned identity in the intermediate value.
 * Writing passes the intermediate value's identity to GetUserDisplayNameFromTfsIdentity and
 * returns that string. Both directions log the unique name involved, or "<null>" when there is
 * none.
 */
using System;
using System.Threading;
using log4net;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsUserCaster : TfsCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsUserCaster));
        private readonly TfsIdentityCaster tfsIdentityCaster;
        private readonly SyncProfile syncProfile;
        private readonly ITfsUsersSynchronizationSource tfsUsersSource;

        public TfsUserCaster(SynchronizationContext context, TfsIdentityCaster tfsIdentityCaster)
        {
            // A null identity caster is rejected at construction; the context must also be
            // non-null, since the next two lines dereference it.
            this.tfsIdentityCaster = tfsIdentityCaster ?? throw new ArgumentNullException(nameof (tfsIdentityCaster));
            syncProfile = context.SyncProfile;
            tfsUsersSource = context.TfsConnector.GetUsersSource();
        }

        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            if (tfsValue == null)
            {
                return new IntermediateFieldValue();
            }

            var user = tfsIdentityCaster.GetTfsUserIdentityFromDisplayName(syncProfile, tfsUsersSource, tfsValue);
            Log.Debug("TfsValueToIntermediateValue: attempted to convert user field from \"" + tfsValue + "\" to TFS user identity. Received \"" + (user == null ? "<null>" : (object) user.UniqueName) + "\"");
            // The identity may be null when no user is found; the log above shows this as
            // "<null>".
            return new IntermediateFieldValue(user);
        }

        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            // A null value or a null identity is passed on as null, and the identity caster
            // decides what to return for it.
            var str = tfsIdentityCaster.GetUserDisplayNameFromTfsIdentity(value?.TfsUserIdentity);
            Log.Debug("IntermediateValueToTfsValue: attempted to convert intermediate value from \"" + (value != null && value.TfsUserIdentity != null ? value.TfsUserIdentity.UniqueName : "<null>") + "\" to TFS value. Received \"" + (str ?? "<null>") + "\"");
            return str;
        }
    }
}
