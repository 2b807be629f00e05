/*
 * Immutable connection settings for a TFS server: URL, user, domain, password, collection guid and
 * a hosted flag.
 */
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Common.Hash;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models
{
    public class TfsCredentials : IHashable
    {
        public bool IsHostedTfs { get; }

        public string Url { get; }

        public string User { get; }

        public string Domain { get; }

        public string Password { get; }

        public string CollectionGuid { get; }

        public TfsCredentials(bool isHostedTfs, string url, string user, string domain, string password, string collectionGuid)
        {
            IsHostedTfs = isHostedTfs;
            Url = url;
            User = user;
            this.Domain = domain;
            Password = password;
            CollectionGuid = collectionGuid;
        }

        /// <summary>
        /// Only the user, domain and password feed the hash string; the URL, collection guid and
        /// hosted flag do not. Two servers with the same login therefore give the same string.
        /// </summary>
        public string GetStringToHash()
        {
            return "TfsCredentials" + User + Domain + Password;
        }
    }
}
