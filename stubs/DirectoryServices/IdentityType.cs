// Stand-in for System.DirectoryServices.AccountManagement.IdentityType (the assembly is not in Mono).
namespace System.DirectoryServices.AccountManagement
{
    /// <summary>The attribute an identity value is matched against in UserPrincipal.FindByIdentity.</summary>
    public enum IdentityType
    {
        SamAccountName = 0,
        UserPrincipalName = 2
    }
}
