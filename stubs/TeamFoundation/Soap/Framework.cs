// Stands in for Microsoft.TeamFoundation.Framework.Client / .Framework.Common (TFS client object model, not served
// here): the catalog of collections and team projects, and the identity service, reading identities from the server's
// REST identities API (GET {url}/_apis/identities).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.Framework.Common
{
    public static class CatalogResourceTypes
    {
        public static readonly Guid OrganizationalRoot = new Guid("d988878f-fd17-4434-a205-917b42b7f047");
        public static readonly Guid ProjectCollection = new Guid("3a8aab4d-c178-4540-98fa-a0b3391b52db");
        public static readonly Guid TeamProject = new Guid("bfbd143a-0335-4797-9690-6bc4997f8acd");
    }

    [Flags]
    public enum CatalogQueryOptions
    {
        None = 0,
    }

    public enum IdentitySearchFactor
    {
        AccountName = 0,
        DisplayName = 1,
        AdministratorsGroup = 2,
        Identifier = 3,
        MailAddress = 4,
        General = 5,
    }

    public enum MembershipQuery
    {
        None = 0,
        Direct = 1,
        Expanded = 2,
    }

    [Flags]
    public enum ReadIdentityOptions
    {
        None = 0,
        ExtendedProperties = 4,
    }
}

namespace Microsoft.TeamFoundation.Framework.Client
{
    public class CatalogResource
    {
        internal CatalogResource(Guid resourceType, string displayName, IDictionary<string, string> properties)
        {
            ResourceType = resourceType;
            DisplayName = displayName;
            Properties = properties;
        }

        public Guid ResourceType { get; }

        public string DisplayName { get; }

        public IDictionary<string, string> Properties { get; }
    }

    /// <summary>A node of the server's catalog; its children are read from the server when queried.</summary>
    public class CatalogNode
    {
        private readonly Func<IEnumerable<Guid>, IEnumerable<CatalogNode>> queryChildren;

        internal CatalogNode(Guid resourceType, string displayName, IDictionary<string, string> properties, Func<IEnumerable<Guid>, IEnumerable<CatalogNode>> queryChildren)
        {
            Resource = new CatalogResource(resourceType, displayName, properties);
            this.queryChildren = queryChildren;
        }

        public CatalogResource Resource { get; }

        /// <summary>The children of the given resource types (the catalog here is two levels deep, so recursion adds nothing).</summary>
        public ReadOnlyCollection<CatalogNode> QueryChildren(IEnumerable<Guid> resourceTypes, bool recurse, CatalogQueryOptions queryOptions)
        {
            // The recurse flag and queryOptions are not used here. The real CatalogNode, given
            // recurse true, returns every descendant of the given resource types, not only the
            // direct children.
            return new ReadOnlyCollection<CatalogNode>(queryChildren(resourceTypes.ToList()).ToList());
        }
    }

    /// <summary>"Type;Identifier" of an identity, as the server writes it.</summary>
    public class IdentityDescriptor
    {
        public IdentityDescriptor(string identityType, string identifier)
        {
            IdentityType = identityType;
            Identifier = identifier;
        }

        public string IdentityType { get; }

        public string Identifier { get; }

        internal static IdentityDescriptor Parse(string descriptor)
        {
            if (string.IsNullOrEmpty(descriptor))
            {
                return null;
            }

            var separator = descriptor.IndexOf(';');
            return separator < 0 ? new IdentityDescriptor(string.Empty, descriptor) : new IdentityDescriptor(descriptor.Substring(0, separator), descriptor.Substring(separator + 1));
        }

        public override string ToString() => IdentityType + ";" + Identifier;
    }

    /// <summary>A user or group as the server's identities API returns it.</summary>
    public class TeamFoundationIdentity
    {
        private readonly JObject properties;

        internal TeamFoundationIdentity(JObject identity)
        {
            Descriptor = IdentityDescriptor.Parse((string)identity["descriptor"]);
            DisplayName = (string)identity["customDisplayName"] ?? (string)identity["providerDisplayName"] ?? (string)identity["displayName"];
            IsContainer = (bool?)identity["isContainer"] ?? false;
            Members = (identity["members"] as JArray ?? new JArray()).Select(member => IdentityDescriptor.Parse((string)member)).ToArray();
            properties = identity["properties"] as JObject ?? new JObject();

            var account = GetAttribute("Account", null);
            var domain = GetAttribute("Domain", null);
            UniqueName = account == null
                ? (string)identity["uniqueName"] ?? (string)identity["providerDisplayName"]
                : string.IsNullOrEmpty(domain) || account.Contains("\\") || account.Contains("@") ? account : domain + "\\" + account;
        }

        public IdentityDescriptor Descriptor { get; }

        public string DisplayName { get; }

        public string UniqueName { get; }

        public bool IsContainer { get; }

        public IdentityDescriptor[] Members { get; }

        /// <summary>An extended property ("Mail", "Account", ...), or null when the identity has none.</summary>
        public object GetProperty(string name)
        {
            var value = properties[name];
            if (value is JObject wrapped)
            {
                value = wrapped["$value"];
            }

            return value is JValue plain ? plain.Value : value?.ToString();
        }

        public string GetAttribute(string name, string defaultValue)
        {
            return GetProperty(name)?.ToString() ?? defaultValue;
        }
    }

    [Serializable]
    public class MultipleIdentitiesFoundException : TeamFoundationServerException
    {
        public MultipleIdentitiesFoundException(string factorValue, TeamFoundationIdentity[] matchingIdentities)
            : base($"TF14045: Multiple identities found matching '{factorValue}'. Please specify one of the following identities: "
                   + string.Join(", ", matchingIdentities.Select(identity => identity.UniqueName)))
        {
            MatchingIdentities = matchingIdentities;
        }

        public TeamFoundationIdentity[] MatchingIdentities { get; }
    }

    public interface IIdentityManagementService
    {
        TeamFoundationIdentity ReadIdentity(IdentitySearchFactor factor, string factorValue, MembershipQuery queryMembership, ReadIdentityOptions readOptions);

        TeamFoundationIdentity[] ReadIdentities(IdentityDescriptor[] descriptors, MembershipQuery queryMembership, ReadIdentityOptions readOptions);
    }

    /// <summary>Reads identities by search factor or by descriptor from the server's identities API.</summary>
    internal class IdentityManagementService : IIdentityManagementService
    {
        private readonly TfsHttp http;

        public IdentityManagementService(TfsHttp http)
        {
            this.http = http;
        }

        /// <summary>The one identity matching the value, null when none does; several matches throw.</summary>
        public TeamFoundationIdentity ReadIdentity(IdentitySearchFactor factor, string factorValue, MembershipQuery queryMembership, ReadIdentityOptions readOptions)
        {
            var answer = http.Get("_apis/identities",
                TfsHttp.Q("searchFilter", factor.ToString()),
                TfsHttp.Q("filterValue", factorValue),
                TfsHttp.Q("queryMembership", queryMembership.ToString()),
                TfsHttp.Q("propertyNameFilters", readOptions.HasFlag(ReadIdentityOptions.ExtendedProperties) ? "*" : null));
            var matches = (answer?["value"] as JArray ?? new JArray()).OfType<JObject>().Select(identity => new TeamFoundationIdentity(identity)).ToArray();
            if (matches.Length > 1)
            {
                throw new MultipleIdentitiesFoundException(factorValue, matches);
            }

            return matches.FirstOrDefault();
        }

        /// <summary>One entry per descriptor, in the same order, null where the server knows none.</summary>
        public TeamFoundationIdentity[] ReadIdentities(IdentityDescriptor[] descriptors, MembershipQuery queryMembership, ReadIdentityOptions readOptions)
        {
            if (descriptors == null || descriptors.Length == 0)
            {
                return new TeamFoundationIdentity[0];
            }

            var answer = http.Get("_apis/identities",
                TfsHttp.Q("descriptors", string.Join(",", descriptors.Select(descriptor => descriptor.ToString()))),
                TfsHttp.Q("queryMembership", queryMembership.ToString()),
                TfsHttp.Q("propertyNameFilters", readOptions.HasFlag(ReadIdentityOptions.ExtendedProperties) ? "*" : null));
            var found = (answer?["value"] as JArray ?? new JArray()).OfType<JObject>().Select(identity => new TeamFoundationIdentity(identity)).ToList();
            return descriptors.Select(descriptor => found.FirstOrDefault(identity => string.Equals(identity.Descriptor?.ToString(), descriptor.ToString(), StringComparison.OrdinalIgnoreCase))).ToArray();
        }
    }
}
