/*
 * Contract for combining one or more hashable parts into a single hash string.
 */
namespace ZaldaLor.Synchronizer.Common.Hash
{
    public interface IHashService
    {
        string CalculateHash(params IHashable[] hashable);
    }
}
