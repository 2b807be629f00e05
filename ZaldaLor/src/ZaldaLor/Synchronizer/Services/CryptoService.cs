/*
 * Ciphers strings with AES in CBC mode and PKCS7 padding, passing keys, IVs and ciphertexts as
 * Base64. The generic methods take a caller's key and either make a fresh IV, which is returned
 * beside the ciphertext in Encoded, or use the IV given. The synchronizer password methods derive
 * a cipher key and a MAC key from the key SynchronizerKeySource supplies, salted with the profile
 * GUID. They pack IV, ciphertext and HMAC-SHA256 into one Base64 string.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZaldaLor.Synchronizer.Exceptions;

namespace ZaldaLor.Synchronizer.Services
{
    /// <summary>
    /// AES (CBC, PKCS7) with Base64 keys, IVs and ciphertexts. Stored passwords are ciphered with
    /// the synchronizer key (ApplicationSettings "SYNCHRONIZER.CRYPTOKEY") joined with a GUID and
    /// carry an HMAC, so a wrong key or GUID fails with PasswordDecodeException.
    /// </summary>
    public class CryptoService : ICryptoService
    {
        /// <summary>
        /// The PBKDF2 round count for both GenerateKey and DerivePasswordKeys; changing it changes
        /// every derived key, so passwords stored earlier would no longer decode.
        /// </summary>
        private const int KEY_DERIVATION_ITERATIONS = 1000;
        private static readonly byte[] KeySalt = Encoding.UTF8.GetBytes("SYNCHRONIZER.CRYPTOKEY");

        /// <summary>
        /// Gives the synchronizer key; the wiring points it at
        /// IApplicationSettingsService.SynchronizerCryptoKey, which reads or creates the setting.
        /// </summary>
        public static Func<string> SynchronizerKeySource { get; set; }

        /// <summary>
        /// The salt and rounds are fixed, so one password always gives the same key, and a null
        /// password counts as empty. The default 16 bytes give an AES-128 key of 24 Base64
        /// characters; sizes other than 16, 24 or 32 fail once CreateAes sets the key.
        /// </summary>
        public string GenerateKey(string password, byte numberOfBytes = 16)
        {
            using (var derive = new Rfc2898DeriveBytes(password ?? string.Empty, KeySalt, KEY_DERIVATION_ITERATIONS))
            {
                return Convert.ToBase64String(derive.GetBytes(numberOfBytes));
            }
        }

        public Encoded Encode(string key, string plaintext)
        {
            using (var aes = CreateAes(Convert.FromBase64String(key)))
            {
                // Each call gets a new random IV, so the same plaintext gives different
                // ciphertexts, and the caller must keep Iv to decode.
                aes.GenerateIV();
                return new Encoded
                {
                    Ciphertext = Convert.ToBase64String(Encrypt(aes, Encoding.UTF8.GetBytes(plaintext))),
                    Iv = Convert.ToBase64String(aes.IV)
                };
            }
        }

        public string EncodeWithIV(string key, string iv, string plaintext)
        {
            using (var aes = CreateAes(Convert.FromBase64String(key)))
            {
                aes.IV = Convert.FromBase64String(iv);
                return Convert.ToBase64String(Encrypt(aes, Encoding.UTF8.GetBytes(plaintext)));
            }
        }

        public string Decode(string key, Encoded encoded)
        {
            return DecodeWithIV(key, encoded.Iv, encoded.Ciphertext);
        }

        public string DecodeWithIV(string key, string iv, string encoded)
        {
            // No MAC is checked here, so a wrong key or IV either fails on the padding with
            // CryptographicException or gives different text.
            using (var aes = CreateAes(Convert.FromBase64String(key)))
            {
                aes.IV = Convert.FromBase64String(iv);
                return Encoding.UTF8.GetString(Decrypt(aes, Convert.FromBase64String(encoded)));
            }
        }

        /// <summary>
        /// An empty value stays empty. The result is Base64 of IV, ciphertext and a 32-byte HMAC.
        /// </summary>
        public string EncodeSynchronizerPassword(string plainTextPassword, Guid guid)
        {
            if (string.IsNullOrEmpty(plainTextPassword))
            {
                return plainTextPassword;
            }

            // The keys are derived on each call from the current synchronizer key and the GUID, so
            // a password encoded for one GUID does not decode under another.
            DerivePasswordKeys(guid, out var cipherKey, out var macKey);
            using (var aes = CreateAes(cipherKey))
            using (var hmac = new HMACSHA256(macKey))
            {
                aes.GenerateIV();
                // The IV goes in front so decoding can take it back, and the MAC covers IV and
                // ciphertext together. For "abc" this is a 16-byte IV, a 16-byte padded ciphertext
                // and a 32-byte MAC: 64 bytes, or 88 Base64 characters.
                var body = aes.IV.Concat(Encrypt(aes, Encoding.UTF8.GetBytes(plainTextPassword))).ToArray();
                return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
            }
        }

        /// <summary>
        /// Nothing stored (null or empty) reads as an empty string.
        /// </summary>
        public string DecodeSynchronizerPassword(string encryptedPassword, Guid guid)
        {
            if (string.IsNullOrEmpty(encryptedPassword))
            {
                return string.Empty;
            }

            try
            {
                DerivePasswordKeys(guid, out var cipherKey, out var macKey);
                var data = Convert.FromBase64String(encryptedPassword);
                using (var aes = CreateAes(cipherKey))
                using (var hmac = new HMACSHA256(macKey))
                {
                    // A 128-bit AES block and a 256-bit SHA-256 hash give 16 and 32 bytes, so any
                    // input under 48 bytes cannot hold both.
                    var ivLength = aes.BlockSize / 8;
                    var macLength = hmac.HashSize / 8;
                    if (data.Length < ivLength + macLength)
                    {
                        throw new CryptographicException("Ciphered password is too short");
                    }

                    var body = data.Take(data.Length - macLength).ToArray();
                    // The MAC is checked before decrypting, so a wrong key, a wrong GUID or
                    // altered data fails here rather than on the padding or as wrong text.
                    if (!hmac.ComputeHash(body).SequenceEqual(data.Skip(data.Length - macLength)))
                    {
                        throw new CryptographicException("Ciphered password does not match the key");
                    }

                    aes.IV = body.Take(ivLength).ToArray();
                    return Encoding.UTF8.GetString(Decrypt(aes, body.Skip(ivLength).ToArray()));
                }
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException)
            {
                // Only bad Base64 and cryptographic failures are wrapped; the
                // InvalidOperationException for a missing synchronizer key passes through
                // unchanged.
                throw new PasswordDecodeException(e);
            }
        }

        private static void DerivePasswordKeys(Guid guid, out byte[] cipherKey, out byte[] macKey)
        {
            var synchronizerKey = SynchronizerKeySource?.Invoke()
                ?? throw new InvalidOperationException("The synchronizer crypto key is not available");
            using (var derive = new Rfc2898DeriveBytes(synchronizerKey, guid.ToByteArray(), KEY_DERIVATION_ITERATIONS))
            {
                // Two successive reads of one PBKDF2 stream give 64 bytes: the first 32 for
                // AES-256 and the next 32 for the HMAC. Swapping the reads would swap the keys.
                cipherKey = derive.GetBytes(32);
                macKey = derive.GetBytes(32);
            }
        }

        private static Aes CreateAes(byte[] key)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            return aes;
        }

        private static byte[] Encrypt(Aes aes, byte[] plain)
        {
            using (var encryptor = aes.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
        }

        private static byte[] Decrypt(Aes aes, byte[] cipher)
        {
            using (var decryptor = aes.CreateDecryptor())
            {
                return decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
            }
        }
    }
}
