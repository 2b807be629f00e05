/*
 * Supplies the text that a hash service feeds into its hash.
 */
namespace ZaldaLor.Synchronizer.Common.Hash
{
    public interface IHashable
    {
        string GetStringToHash();
    }
}
