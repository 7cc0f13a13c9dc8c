/*
 * Drives the switch action against an ElmerioStandInServer started and disposed around each test
 * through IAsyncLifetime. Activating the action must set the configured node on, and deactivating
 * it must set it off. The connection service must report Connected and list the single action
 * node. Each switch is awaited through the server's ValueReceived event, with a 30-second limit,
 * rather than by polling.
 */
using Elmerio.Api.NodeUpdates;
using Elmerio.Value;
using Elmerio.Value.SimpleTypes;
using ElmerioServer;
using RalteRex.CommonPlugins.Actions.Elmerio;

namespace RalteRex.Tests.CommonPlugins;

public class ElmerioSwitchActionTests : IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private readonly ElmerioStandInServer _server = new("user@example.com", "secret");

    public ValueTask InitializeAsync() => new(_server.StartAsync());

    public ValueTask DisposeAsync() => _server.DisposeAsync();

    /// <summary>
    /// The handler ignores values that don't match and unsubscribes itself on the first match.
    /// RunContinuationsAsynchronously keeps the awaiting test from running inline inside the
    /// server's event handler.
    /// </summary>
    private Task NextValue(bool value)
    {
        var received = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<ValueUpdateItem> handler = null!;
        handler = (_, item) =>
        {
            if (item.Value.Equals(ElmerioBool.Create(value)))
            {
                _server.ValueReceived -= handler;
                received.TrySetResult();
            }
        };
        _server.ValueReceived += handler;
        return received.Task.WaitAsync(Wait, TestContext.Current.CancellationToken);
    }

    [Fact]
    public async Task Trigger_enter_and_exit_switch_the_node_on_the_server()
    {
        var settings = new ElmerioSettingsStore();
        settings.Save(new ElmerioAccount { Server = _server.ConnectionString, Email = "user@example.com", Password = "secret" });
        await using var connection = new ElmerioConnectionService(settings);
        var action = new ElmerioSwitchActionModel(new ElmerioSwitchActionConfig
        {
            ThingName = ElmerioStandInServer.ThingName, NodeName = ElmerioStandInServer.SwitchNodeName,
        }, new FakeCamera(), connection);

        // The wait is set up before UpdateIsActivated, so a value that arrives quickly is not
        // missed.
        var on = NextValue(true);
        action.UpdateIsActivated(true, null);
        await on;
        Assert.Equal<IElmerioValue>(ElmerioBool.True, _server.SwitchValue);
        Assert.Equal(ElmerioConnectionStatus.Connected, connection.Status);
        // The one node is expected to be listed under the path "Garage/light".
        Assert.Equal("Garage/light", Assert.Single(connection.GetActionNodes()).Path);

        var off = NextValue(false);
        action.UpdateIsActivated(false, null);
        await off;
        Assert.Equal<IElmerioValue>(ElmerioBool.False, _server.SwitchValue);
    }
}
