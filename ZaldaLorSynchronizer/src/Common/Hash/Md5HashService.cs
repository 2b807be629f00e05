/*
 * Hashes the concatenated strings of the given items with MD5 over their UTF-8 bytes and returns
 * the digest as 32 uppercase hexadecimal characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZaldaLor.Synchronizer.Common.Hash
{
    public class Md5HashService : IHashService
    {
        public string CalculateHash(params IHashable[] hashable)
        {
            if (hashable == null)
            {
                throw new ArgumentNullException(nameof(hashable));
            }

            var hash = HashElements(hashable);

            var builder = new StringBuilder();
            foreach (byte b in hash)
            {
                // X2 writes two uppercase hex digits per byte; for example, byte 10 becomes "0A".
                builder.Append(b.ToString("X2"));
            }

            return builder.ToString();
        }

        private static IEnumerable<byte> HashElements(IEnumerable<IHashable> hashable)
        {
            // Parts are joined with no separator, so ("ab", "c") and ("a", "bc") hash alike; an
            // empty array hashes the empty string.
            var toBeHashed = string.Join(string.Empty, hashable.Select(item => item.GetStringToHash()));

            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(toBeHashed));
            }
        }
    }
}
