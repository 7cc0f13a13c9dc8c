/*
 * Carries the session token of an authenticated user. A null token is rejected with
 * ArgumentNullException.
 */
namespace Elmerio.Client.Services
{
    public class UserAuthenticatedArgs
    {
        public UserAuthenticatedArgs(string sessionToken)
        {
            SessionToken = sessionToken ?? throw new ArgumentNullException(nameof(sessionToken));
        }


        public string SessionToken { get; }
    }
}
