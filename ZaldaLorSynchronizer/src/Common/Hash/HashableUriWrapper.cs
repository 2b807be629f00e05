/*
 * Adapts a Uri to IHashable so it can be passed to IHashService. Implicit conversions in both
 * directions let callers cast a Uri in and get it back out.
 */
using System;

namespace ZaldaLor.Synchronizer.Common.Hash
{
    public sealed class HashableUriWrapper : IHashable
    {
        private readonly Uri uri;

        private HashableUriWrapper(Uri uri)
        {
            this.uri = uri;
        }

        public string GetStringToHash()
        {
            return uri.ToString();
        }

        public static implicit operator HashableUriWrapper(Uri uri)
        {
            return new HashableUriWrapper(uri);
        }

        public static implicit operator Uri(HashableUriWrapper wrapper)
        {
            return wrapper.uri;
        }
    }
}
