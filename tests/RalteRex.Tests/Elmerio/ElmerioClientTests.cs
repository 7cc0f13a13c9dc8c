/*
 * Exercises the Elmerio client against an ElmerioStandInServer that is started and disposed around
 * each test. Login creates a user through ElmerioClient.CreateUser with the server's connection
 * string and a username/password credential. The tests cover a good login with its single switch
 * node, a refused password, a value set on the node that reaches the server and comes back as a
 * node-list update, and a broker stop and restart that the user sees as Disconnected and then
 * Connected. Next turns events into awaitable tasks, and each is subscribed before the step that
 * raises the event.
 */
using Elmerio.Api.Login.Credentials;
using Elmerio.Api.NodeUpdates;
using Elmerio.Client;
using Elmerio.Client.Services;
using Elmerio.Connection.DomainObjects;
using Elmerio.Node;
using Elmerio.Value;
using Elmerio.Value.SimpleTypes;
using ElmerioServer;

namespace RalteRex.Tests.Elmerio;

/// <summary>
/// The client against the stand-in server, called the way 009's ElmerioConnectionService calls it.
/// </summary>
public class ElmerioClientTests : IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private readonly ElmerioStandInServer _server = new("user@example.com", "secret");

    public ValueTask InitializeAsync() => new(_server.StartAsync());

    public ValueTask DisposeAsync() => _server.DisposeAsync();

    /// <summary>
    /// Each call uses a new ElmerioClient, and only the password differs between the accepted and
    /// refused logins.
    /// </summary>
    private Task<UserCreationResult> Login(string password) =>
        new ElmerioClient().CreateUser(new UserConfiguration
        {
            ConnectionString = _server.ConnectionString,
            Credential = new UsernamePasswordCredential("user@example.com", password),
            HardwareId = "ralterex-test",
            TimeoutForSessionCreation = TimeSpan.FromSeconds(10),
        }, true, TestContext.Current.CancellationToken);

    [Fact]
    public async Task LoginGivesTheThingsSwitchNode()
    {
        var result = await Login("secret");

        Assert.Equal(ElmerioConnectionResultType.Success, result.ResultType);
        Assert.False(string.IsNullOrEmpty(result.SessionToken));
        Assert.Equal(ClientConnectionState.Connected, result.User.State);
        var node = Assert.Single(result.User.Nodes.All);
        Assert.Equal(ElmerioStandInServer.ThingName, node.Thing.Name);
        Assert.Equal(ElmerioStandInServer.SwitchNodeName, node.Name);
        // The switch is expected to be a writable input node that starts at false.
        Assert.True(node.Type == NodeType.Input && !node.IsReadOnly);
        Assert.Equal<IElmerioValue>(ElmerioBool.False, node.Value);
        // A non-zero count shows that the login traffic was recorded in the user's statistics.
        Assert.True(result.User.Statistics.MessagesSent > 0);
        await result.User.Shutdown();
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        var result = await Login("wrong");

        Assert.Equal(ElmerioConnectionResultType.InvalidCredentials, result.ResultType);
        Assert.Null(result.User);
    }

    [Fact]
    public async Task SwitchingTheNodeReachesTheThingAndItsEchoComesBack()
    {
        var user = (await Login("secret")).User;
        var node = user.Nodes.GetByName(ElmerioStandInServer.SwitchNodeName);
        // Both waits are set up before SetValue, so neither event can fire unobserved.
        var received = Next<ValueUpdateItem>(h => _server.ValueReceived += h);
        // Node-list changes without value updates are ignored, so only the echo of the new value
        // completes this task.
        var echoed = Next<NodeListChangedArgs>(h => user.Nodes.NodeListChanged += h, e => e.ValueUpdates.Count > 0);

        node.SetValue(ElmerioBool.Create(true));

        Assert.Equal(node.NodeId, (await received.WaitAsync(Wait, TestContext.Current.CancellationToken)).NodeId);
        Assert.Equal<IElmerioValue>(ElmerioBool.True, _server.SwitchValue);
        Assert.Equal(node.NodeId, Assert.Single((await echoed.WaitAsync(Wait, TestContext.Current.CancellationToken)).ValueUpdates).NodeId);
        Assert.Equal<IElmerioValue>(ElmerioBool.True, node.Value);
        await user.Shutdown();
    }

    [Fact]
    public async Task BrokerStopGivesAStateChangeAndAReconnect()
    {
        var user = (await Login("secret")).User;
        // Two separate handlers, each filtering for its own state. A state that arrives before its
        // await is still caught, because that task is already complete.
        var lost = Next<ClientConnectionState>(h => user.StateChanged += h, s => s == ClientConnectionState.Disconnected);
        var back = Next<ClientConnectionState>(h => user.StateChanged += h, s => s == ClientConnectionState.Connected);

        await _server.StopAsync();
        await lost.WaitAsync(Wait, TestContext.Current.CancellationToken);
        await _server.StartAsync();
        await back.WaitAsync(Wait, TestContext.Current.CancellationToken);

        // The second login is made with the session token the first one gave.
        Assert.Equal(2, _server.Logins);
        // After the reconnect the user still holds exactly one node.
        Assert.Single(user.Nodes.All);
        await user.Shutdown();
    }

    /// <summary>
    /// The handler is never removed. After the first match, TrySetResult makes any later calls
    /// no-ops. A null match accepts the first event. RunContinuationsAsynchronously keeps the
    /// awaiting test from running inline inside whoever raised the event.
    /// </summary>
    private static Task<T> Next<T>(Action<EventHandler<T>> subscribe, Func<T, bool>? match = null)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, e) =>
        {
            if (match?.Invoke(e) ?? true) tcs.TrySetResult(e);
        });
        return tcs.Task;
    }
}
