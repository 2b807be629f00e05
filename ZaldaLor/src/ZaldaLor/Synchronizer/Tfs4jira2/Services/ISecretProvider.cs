/*
 * Declares retrieval of a symmetric security key of the Microsoft.IdentityModel.Tokens type.
 */
using Microsoft.IdentityModel.Tokens;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public interface ISecretProvider
    {
        SymmetricSecurityKey GetSecurityKey();
    }
}
