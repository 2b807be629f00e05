/*
 * Declares deriving a string key from a password. numberOfBytes defaults to 16 and, being a byte,
 * cannot exceed 255.
 */
namespace ZaldaLor.Synchronizer.Services
{
    public interface IKeyGenerator
    {
        string GenerateKey(string password, byte numberOfBytes = 16);
    }
}
