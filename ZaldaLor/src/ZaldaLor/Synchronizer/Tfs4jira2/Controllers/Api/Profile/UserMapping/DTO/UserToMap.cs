/*
 * Immutable description of one user offered for mapping on either side.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO
{
    public readonly struct UserToMap
    {
        /// <summary>
        /// Email is optional and defaults to null.
        /// </summary>
        public UserToMap(string key, string displayName, string email = null)
        {
            this.Key = key;
            this.DisplayName = displayName;
            this.Email = email;
        }

        public string Key { get; }

        public string DisplayName { get; }

        public string Email { get; }
    }
}
