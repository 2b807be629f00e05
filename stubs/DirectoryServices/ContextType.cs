// Stand-in for System.DirectoryServices.AccountManagement.ContextType (the assembly is not in Mono).
namespace System.DirectoryServices.AccountManagement
{
    /// <summary>The kind of store a PrincipalContext opens; only a domain is served (see stubs/DirectoryServer).</summary>
    public enum ContextType
    {
        Domain = 1
    }
}
