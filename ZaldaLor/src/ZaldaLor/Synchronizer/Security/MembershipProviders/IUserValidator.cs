/*
 * Validates a user by name, domain and password, reports admin status through the out parameter,
 * and supplies help text.
 */
namespace ZaldaLor.Synchronizer.Security.MembershipProviders
{
    public interface IUserValidator
    {
        bool ValidateUserAndCheckIfAdmin(string userName, string domain, string password, out bool isAdmin);

        string GetHelpText();
    }
}
