using CommonLib.Logging;
using Elmerio.Client.Node;
using Elmerio.Client.Services;
using Elmerio.Api.Login;
using Elmerio.Api.Login.Credentials;
using Elmerio.Client.Settings;
using Elmerio.Client.Thing;
using Elmerio.Connection;
using Elmerio.Connection.DomainObjects;
using Elmerio.Connection.DomainObjects.MQTT;
using Elmerio.DomainObjects;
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
    /// <param name="failOnNetworkError"> When true it will throw if the user creation could not be sent to the server. When false it will return a user that is marked as NotCreated</param>
    public async Task<UserCreationResult> CreateUser(
        UserConfiguration userConfiguration,
        bool failOnNetworkError = true,
        CancellationToken cancellationToken = default)
    {
        // No request is sent here; the result always reports NotCreated, whatever
        // failOnNetworkError is.
        var session = new ElmerioUser(userConfiguration, ElmerioUserCreationResult.Good);
        return new UserCreationResult(session, ElmerioUserCreationResult.NotCreated);
    }

    /// <summary>
    /// Completes at once without contacting the server; the credential is not used.
    /// </summary>
    public Task RegisterNewUser(IElmerioCredential credential)
    {
        return Task.FromResult(0);
    }
}
