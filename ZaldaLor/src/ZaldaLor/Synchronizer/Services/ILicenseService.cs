/*
 * Declares reading the License that applies to a given SyncProfile.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ILicenseService
    {
        License GetLicense(SyncProfile profile);
    }
}
