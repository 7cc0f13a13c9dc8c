using System.Threading;
using System.Threading.Tasks;

namespace Elmerio.Client.Services
{
    public interface IElmerioClient
    {
        /// <summary>
        /// Connects to a server and logs in.  
        /// Can be aborted using CancellationToken.
        /// </summary>
        /// <param name="userConfiguration">The user creation command. Contains information for user creation.</param>
        /// <param name="failOnNetworkError">True if fail on network error; else retry until an answer is received.</param>
        /// <param name="cancellationToken">The cancellation token used to abort method execution.</param>
        /// <returns></returns>
        Task<UserCreationResult> CreateUser(UserConfiguration userConfiguration, bool failOnNetworkError = false, CancellationToken cancellationToken = default);
    }
}
