/*
 * Exposes the synchronizer API secret key as a read-only string.
 */
namespace ZaldaLor.Synchronizer.Services
{
    public interface IApiSecretKeySource
    {
        string SynchronizerApiSecretKey { get; }
    }
}
