// Stand-in for System.DirectoryServices.AccountManagement.UserPrincipal (the assembly is not in Mono): a user entry of
// the directory stand-in (stubs/DirectoryServer), found through a PrincipalContext.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal : IDisposable
    {
        // userAccountControl bit of a disabled account.
        private const int AccountDisabled = 2;

        private readonly PrincipalContext context;
        private readonly JObject entry;
        private DirectoryEntry underlyingObject;

        private UserPrincipal(PrincipalContext context, JObject entry)
        {
            this.context = context;
            this.entry = entry;
        }

        public string SamAccountName => (string)entry["sAMAccountName"];

        /// <summary>From userAccountControl; null when the entry has none.</summary>
        public bool? Enabled
        {
            get
            {
                int? userAccountControl = (int?)entry["userAccountControl"];
                return userAccountControl.HasValue ? (userAccountControl.Value & AccountDisabled) == 0 : (bool?)null;
            }
        }

        /// <summary>
        /// Matches the value as a sAMAccountName (also DOMAIN\name) or a userPrincipalName; null when nothing matches.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return Single(context, identityValue, Find(context, IdentityType.SamAccountName, identityValue).Concat(Find(context, IdentityType.UserPrincipalName, identityValue)));
        }

        /// <summary>Matches the value against the attribute of the identity type; null when nothing matches.</summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Single(context, identityValue, Find(context, identityType, identityValue));
        }

        private static IEnumerable<JObject> Find(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (identityValue == null) throw new ArgumentNullException(nameof(identityValue));
            switch (identityType)
            {
                case IdentityType.SamAccountName:
                    // DOMAIN\name names an account of that domain only.
                    int slash = identityValue.IndexOf('\\');
                    if (slash >= 0)
                    {
                        string domain = identityValue.Substring(0, slash);
                        if (!string.Equals(domain, context.Domain, StringComparison.OrdinalIgnoreCase) && !string.Equals(domain, context.DnsDomain, StringComparison.OrdinalIgnoreCase))
                        {
                            return Enumerable.Empty<JObject>();
                        }
                        identityValue = identityValue.Substring(slash + 1);
                    }
                    return context.FindUsers("sAMAccountName", identityValue);
                case IdentityType.UserPrincipalName:
                    return context.FindUsers("userPrincipalName", identityValue);
            }
            throw new ArgumentException("Unsupported identity type: " + identityType, nameof(identityType));
        }

        private static UserPrincipal Single(PrincipalContext context, string identityValue, IEnumerable<JObject> entries)
        {
            var found = entries.GroupBy(e => (string)e["distinguishedName"]).Select(g => g.First()).ToList();
            if (found.Count > 1) throw new InvalidOperationException("Multiple principals match " + identityValue);
            return found.Count == 0 ? null : new UserPrincipal(context, found[0]);
        }

        /// <summary>
        /// The entry as a System.DirectoryServices.DirectoryEntry bound to LDAP://{host}/{DN}, its property cache holding
        /// the attributes the directory answered (numbers as int, as the framework's ADSI gives them). Mono's
        /// DirectoryEntry is an LDAP client that loads the cache on first read; committing the still-empty cache
        /// creates it without a server call, so the attributes read later are these.
        /// </summary>
        public object GetUnderlyingObject()
        {
            if (underlyingObject == null)
            {
                var directoryEntry = new DirectoryEntry("LDAP://" + context.Name + "/" + entry["distinguishedName"], context.UserName, context.Password);
                directoryEntry.CommitChanges();
                foreach (var property in entry.Properties())
                {
                    var values = property.Value is JArray array ? array.ToList() : new List<JToken> { property.Value };
                    foreach (var value in values)
                    {
                        directoryEntry.Properties[property.Name].Add(value.Type == JTokenType.Integer ? (object)(int)value : (string)value);
                    }
                }
                underlyingObject = directoryEntry;
            }
            return underlyingObject;
        }

        public void Dispose()
        {
            underlyingObject?.Dispose();
        }
    }
}
