using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Only the user name is required; every other value defaults to null and is passed through
        /// unchanged to the account record.
        /// </summary>
        public IUserSource CreateUserSource(
            string username,
            string displayName = null,
            string password = null,
            string token = null,
            string cookieSecret = null,
            string lockSecret = null,
            string passwordResetSecret = null)
        {
            // Argument order must match the CyveTorUser constructor's parameters exactly, since
            // all of them are strings.
            return new CyveTorUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }
    }
}
