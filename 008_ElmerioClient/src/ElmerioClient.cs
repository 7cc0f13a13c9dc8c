using CommonLib.Logging;
using Elmerio.Client.Node;
using Elmerio.Client.Services;
using Elmerio.Api.Login;
using Elmerio.Api.Login.Credentials;
using Elmerio.Client.Settings;
using Elmerio.Client.Thing;
using Elmerio.Connection;
using Elmerio.Connection.DomainObjects;
using System.Threading;
using System.Threading.Tasks;
using Elmerio.Client.Functions;

namespace Elmerio.Client;

/// <summary>
/// Entry point for signing users in to the platform server.
/// </summary>
public class ElmerioClient : IElmerioClient
{
    private readonly ILogger _logger = Logger.Get<ElmerioClient>();

    public ElmerioClient()
    {
        _logger.MethodName();
    }

    /// <summary>
    /// Creates a user.
    /// </summary>
    /// <param name="userConfiguration">The configuration to create the user.</param>
    /// <param name="failOnNetworkError">Not used yet: a network error is always returned as a failure.</param>
    public async Task<UserCreationResult> CreateUser(
        UserConfiguration userConfiguration,
        bool failOnNetworkError = true,
        CancellationToken cancellationToken = default)
    {
        // The user connects and logs in; the session token comes with the login ack, which is
        // handled before Start returns.
        var user = new ElmerioUser(userConfiguration);
        string? sessionToken = null;
        void OnAuthenticated(object? sender, UserAuthenticatedArgs args) => sessionToken = args.SessionToken;
        user.Authenticated += OnAuthenticated;
        var resultType = await user.Start(cancellationToken);
        user.Authenticated -= OnAuthenticated;

        if (resultType == ElmerioConnectionResultType.Success)
        {
            return UserCreationResult.Success(user, sessionToken);
        }

        // A failed user is shut down so that it stops any reconnect it has scheduled.
        await user.Shutdown();
        return UserCreationResult.Failure(resultType);
    }

    /// <summary>
    /// Completes at once without contacting the server; the credential is not used.
    /// </summary>
    public Task RegisterNewUser(IElmerioCredential credential)
    {
        return Task.FromResult(0);
    }
}
