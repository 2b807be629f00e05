/*
 * Extends IKeyGenerator with three encode/decode pairs. One pair works on an Encoded value, one
 * takes an explicit IV string, and one handles synchronizer passwords keyed by a Guid.
 */
using System.Security.Cryptography;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ICryptoService : IKeyGenerator
    {
        Encoded Encode(string key, string plaintext);
        string EncodeWithIV(string key, string iv, string plaintext);
        string Decode(string key, Encoded encoded);
        string DecodeWithIV(string key, string iv, string encoded);
        string DecodeSynchronizerPassword(string encryptedPassword, System.Guid guid);
        string EncodeSynchronizerPassword(string plainTextPassword, System.Guid guid);
    }
}
