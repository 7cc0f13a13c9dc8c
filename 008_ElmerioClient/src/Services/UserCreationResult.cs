/*
 * Outcome of creating a user. Success requires a non-null user and carries a session token.
 * Failure carries a non-success result type, with user and token left null. The constructor is
 * private, so every instance comes from these two factories. Each factory throws
 * InvalidOperationException when given a combination it does not allow.
 */
using Elmerio.Connection.DomainObjects;

namespace Elmerio.Client.Services
{
    public class UserCreationResult
    {
        private UserCreationResult(ElmerioConnectionResultType resultType, ElmerioUser user, string sessionToken)
        {
            ResultType = resultType;
            User = user;
            SessionToken = sessionToken;
        }

        public static UserCreationResult Success(ElmerioUser user, string sessionToken)
        {
            if (user == null)
            {
                throw new InvalidOperationException();
            }

            return new UserCreationResult(ElmerioConnectionResultType.Success, user, sessionToken);
        }

        public static UserCreationResult Failure(ElmerioConnectionResultType errorType)
        {
            // A failure cannot be reported with the Success type, so ResultType alone tells the
            // two cases apart.
            if (errorType == ElmerioConnectionResultType.Success)
            {
                throw new InvalidOperationException();
            }

            return new UserCreationResult(errorType, null, null);
        }


        public ElmerioUser User { get; }
        public string SessionToken { get; }

        public ElmerioConnectionResultType ResultType { get; }
    }
}
