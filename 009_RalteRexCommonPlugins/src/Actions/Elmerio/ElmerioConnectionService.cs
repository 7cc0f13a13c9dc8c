/*
 * Maintains one background Elmerio session and lets callers switch On/Off nodes and run function
 * nodes through it. The first use or a settings change calls RestartAsync, which, under a lock,
 * stops the previous session and starts a retrying connect loop. When a user is created, its state
 * and node-list events feed SetStatus, which updates Status and StatusMessage and raises Changed.
 * SetAsync and CallAsync find their node through FindNodeAsync. That method can wait on the
 * _connected signal, which completes on connect and is replaced after a disconnect or stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Elmerio.Api.Login.Credentials;
using Elmerio.Client;
using Elmerio.Client.Node;
using Elmerio.Client.Services;
using Elmerio.Connection.DomainObjects;
using Elmerio.Node;
using Elmerio.Value.SimpleTypes;

namespace RalteRex.CommonPlugins.Actions.Elmerio;

/// <summary>
/// Keeps the Elmerio session alive in the background and exposes the connected user's On/Off switch nodes
/// and function nodes to the plugin. A single session is shared by every action, event and condition.
/// </summary>
public sealed class ElmerioConnectionService : IAsyncDisposable
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Picked by attempt number, capped at the last entry: attempts 0, 1, 2 and 3 wait 5, 15, 30
    /// and 60 seconds, and every later attempt waits 60 seconds.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    ];

    /// <summary>
    /// Passed to the function node's Execute in CallAsync.
    /// </summary>
    private static readonly TimeSpan FunctionTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// How long FindNodeAsync waits for a pending connection before giving up on an action.
    /// </summary>
    private static readonly TimeSpan SetConnectWait = TimeSpan.FromSeconds(10);

    private readonly ElmerioSettingsStore _settings;
    /// <summary>
    /// Serializes RestartAsync and DisposeAsync, so stopping the old session and starting a new
    /// loop never interleave.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);

    private ElmerioAccount _account;
    private ElmerioUser _user;
    private CancellationTokenSource _connectCts;
    /// <summary>
    /// Completed once a session reaches the connected state, and replaced with a new, pending one
    /// after a disconnect or stop. Asynchronous continuations keep waiting actions from resuming
    /// inline inside the connect loop or a state event handler.
    /// </summary>
    private TaskCompletionSource _connected = NewConnectedSignal();
    /// <summary>
    /// Set once and never reset, so settings changes restart the connection only after the first
    /// use.
    /// </summary>
    private bool _started;

    public ElmerioConnectionService(ElmerioSettingsStore settings)
    {
        _settings = settings;
        // Initial account snapshot, compared against incoming accounts in OnSettingsChanged.
        _account = settings.Value;
        _settings.Changed += OnSettingsChanged;
    }

    public ElmerioConnectionStatus Status { get; private set; }
    public string StatusMessage { get; private set; } = "Not configured";

    /// <summary>Raised whenever the status or the set of action nodes changes.</summary>
    public event EventHandler Changed;

    /// <summary>Starts the connection the first time Elmerio is actually used.</summary>
    public void EnsureStarted()
    {
        if (_started)
            return;
        _started = true;
        // Fire-and-forget; the result shows up through Status and Changed.
        _ = RestartAsync();
    }

    /// <summary>
    /// Writable On/Off input nodes and function nodes of the connected user, sorted by thing and node name.
    /// </summary>
    public IReadOnlyList<ElmerioSwitchNode> GetActionNodes()
    {
        // Reads _user into a local once, so a concurrent StopCoreAsync nulling the field cannot
        // break the query partway through.
        var user = _user;
        if (user == null || Status != ElmerioConnectionStatus.Connected)
            return Array.Empty<ElmerioSwitchNode>();
        // Function nodes usually hold no bool value, so ReadOnOff gives them null, as it does for
        // switches whose value is unset.
        return user.Nodes.All
            .Where(n => IsSwitchNode(n) || IsFunctionNode(n))
            .Select(n => new ElmerioSwitchNode(n.Thing.Name, n.Name, ReadOnOff(n), IsFunctionNode(n)))
            .OrderBy(n => n.ThingName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(n => n.NodeName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Writes the On/Off node, first waiting (briefly) for the connection if it is mid-handshake. Returns false
    /// when the node could not be written.
    /// </summary>
    public async Task<bool> SetAsync(string thingName, string nodeName, bool value)
    {
        ClientNode node = await FindNodeAsync(thingName, nodeName, $"set to {value}");
        if (node == null)
        {
            return false;
        }

        // A node that exists may still be read-only, non-input or non-bool; such nodes are refused
        // here rather than written.
        if (!IsSwitchNode(node))
        {
            _logger.Warn("Elmerio: node {0}/{1} is not a writable on/off value ({2}, {3})", thingName, nodeName,
                node.Type, node.Value.Type);
            return false;
        }

        // Returns true once the write is issued, not after any confirmation from the server.
        node.SetValue(ElmerioBool.Create(value));
        _logger.Info("Elmerio: set {0}/{1} to {2}", thingName, nodeName, value);
        return true;
    }

    /// <summary>
    /// Executes a Elmerio Function node (no input). Waits briefly for the connection if it is mid-handshake,
    /// like <see cref="SetAsync"/>. The call is bounded by a fixed timeout. Returns false when the node could
    /// not be executed.
    /// </summary>
    public async Task<bool> CallAsync(string thingName, string nodeName)
    {
        ClientNode node = await FindNodeAsync(thingName, nodeName, "call");
        if (node == null)
        {
            return false;
        }

        if (!IsFunctionNode(node))
        {
            _logger.Warn("Elmerio: node {0}/{1} is not a function ({2})", thingName, nodeName, node.Type);
            return false;
        }

        _logger.Info("Elmerio: calling {0}/{1}", thingName, nodeName);
        try
        {
            // No inputs, no cancellation, a fixed timeout, no progress reporting.
            var result = await node.Execute(Array.Empty<global::Elmerio.Value.IElmerioValue>(), CancellationToken.None,
                FunctionTimeout, null);
            _logger.Info("Elmerio: {0}/{1} returned {2}", thingName, nodeName, result);
            return true;
        }
        catch (Exception exception)
        {
            _logger.Warn(exception, "Elmerio: calling {0}/{1} failed", thingName, nodeName);
            return false;
        }
    }

    private async Task<ClientNode> FindNodeAsync(string thingName, string nodeName, string what)
    {
        // Lets an action be the first thing that starts the connection.
        EnsureStarted();
        if (Status != ElmerioConnectionStatus.Connected)
        {
            // The connect attempt may still be in its handshake. Wait a bounded time for it rather than
            // dropping the action.
            Task connected = _connected.Task;
            // When no connect loop is running, the signal stays pending, so the call waits the
            // full 10 seconds and returns null. This happens when the account is incomplete or the
            // credentials were rejected.
            if (await Task.WhenAny(connected, Task.Delay(SetConnectWait)) != connected)
            {
                _logger.Warn("Elmerio: not connected ({0}), cannot {1} {2}/{3}", StatusMessage, what, thingName,
                    nodeName);
                return null;
            }
        }

        // _user can be null again if a restart ran during the wait, and then this yields null.
        // Names must match exactly and are case-sensitive, unlike the case-insensitive sort in
        // GetActionNodes.
        ClientNode node = _user?.Nodes.All.FirstOrDefault(n =>
            n.Thing.Name == thingName && n.Name == nodeName);
        if (node == null)
        {
            _logger.Warn("Elmerio: node {0}/{1} not found", thingName, nodeName);
        }

        return node;
    }

    private static bool IsFunctionNode(ClientNode node) => node.Type == NodeType.Function;

    private static bool? ReadOnOff(ClientNode node) => node.Value is ElmerioBool b && b.HasValue ? b.Value : null;

    private static bool IsSwitchNode(ClientNode node) =>
        node.Type == NodeType.Input && !node.IsReadOnly && node.Value?.Type == global::Elmerio.Value.ElmerioType.Bool;

    private void OnSettingsChanged(object sender, ElmerioAccount account)
    {
        // An unchanged account does not restart a working session.
        if (account == _account)
            return;

        _account = account;
        // Before first use, only the new account is recorded, and EnsureStarted picks it up later.
        if (_started)
            _ = RestartAsync();
    }

    private async Task RestartAsync()
    {
        await _lifecycleLock.WaitAsync();
        try
        {
            await StopCoreAsync();
            // The account is read inside the lock, so the most recent settings win when restarts
            // queue up.
            var account = _account;
            if (!account.IsComplete)
            {
                SetStatus(ElmerioConnectionStatus.NotConfigured, "Not configured - set the Elmerio account in Settings");
                return;
            }

            // Each loop gets its own token, which the next StopCoreAsync cancels.
            _connectCts = new CancellationTokenSource();
            // Not awaited, so the lock is released while the loop keeps connecting and retrying.
            _ = ConnectLoopAsync(account, _connectCts.Token);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    private async Task ConnectLoopAsync(ElmerioAccount account, CancellationToken token)
    {
        var attempt = 0;
        while (!token.IsCancellationRequested)
        {
            SetStatus(ElmerioConnectionStatus.Connecting, $"Connecting to {account.Server}...");
            try
            {
                var client = new ElmerioClient();
                UserCreationResult result = await client.CreateUser(new UserConfiguration
                {
                    ConnectionString = account.Server,
                    Credential = new UsernamePasswordCredential(account.Email, account.Password),
                    HardwareId = $"ralterex-{Environment.MachineName}",
                    TimeoutForSessionCreation = TimeSpan.FromSeconds(10),
                }, true, token);

                if (result.ResultType == ElmerioConnectionResultType.Success)
                {
                    // A restart may have cancelled this loop while CreateUser was finishing. The
                    // fresh user is shut down and not stored, so it cannot replace a newer
                    // session.
                    if (token.IsCancellationRequested)
                    {
                        await result.User.Shutdown();
                        break;
                    }

                    _user = result.User;
                    _user.StateChanged += OnUserStateChanged;
                    _user.Nodes.NodeListChanged += OnNodeListChanged;
                    // Counts switches and functions with the same filters that GetActionNodes
                    // uses.
                    SetStatus(ElmerioConnectionStatus.Connected,
                        $"Connected ({_user.Nodes.All.Count(IsSwitchNode)} switches, {_user.Nodes.All.Count(IsFunctionNode)} functions)");
                    _connected.TrySetResult();
                    break;
                }

                // Wrong credentials would fail again, so the loop stops instead of retrying.
                if (result.ResultType == ElmerioConnectionResultType.InvalidCredentials)
                {
                    SetStatus(ElmerioConnectionStatus.InvalidCredentials, "Invalid email or password");
                    break;
                }

                // Stops retrying without setting a new status.
                if (result.ResultType == ElmerioConnectionResultType.IncompatibleVersion)
                {
                    break;
                }

                // Any other result is treated as a failure and falls through to the retry delay.
                SetStatus(ElmerioConnectionStatus.Failed, $"Connection failed: {result.ResultType}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation from CreateUser means a restart or dispose took over.
                break;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Elmerio: connection attempt failed");
                SetStatus(ElmerioConnectionStatus.Failed, $"Connection failed: {exception.Message}");
            }

            try
            {
                // Cancelling the token during the delay ends the loop at once instead of sleeping
                // up to 60 seconds.
                await Task.Delay(RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)], token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            attempt++;
        }
    }

    private void OnUserStateChanged(object sender, ClientConnectionState state)
    {
        // The client reporting a reconnect restores Connected, with a shorter message than the one
        // set on the first connect.
        if (state == ClientConnectionState.Connected)
        {
            SetStatus(ElmerioConnectionStatus.Connected, "Connected");
            _connected.TrySetResult(); // wake any SetAsync waiting on the initial handshake
            return;
        }

        if (state is ClientConnectionState.DisconnectingWithReason or ClientConnectionState.DisconnectedWithReason
            or ClientConnectionState.ServerLostSession or ClientConnectionState.Disconnected)
        {
            // Re-arm the signal so a SetAsync during the reconnect waits for the new connection.
            if (_connected.Task.IsCompleted)
                _connected = NewConnectedSignal();
            SetStatus(ElmerioConnectionStatus.Reconnecting, $"Reconnecting ({state})...");
        }
    }

    private void OnNodeListChanged(object sender, NodeListChangedArgs e)
    {
        // Only nodes being added or removed raise Changed; value changes on existing nodes do not.
        if (e.NewNodes.Count > 0 || e.RemovedNodes.Count > 0)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task StopCoreAsync()
    {
        // Cancelling stops the old loop's CreateUser call or retry delay before the token source
        // is disposed.
        _connectCts?.Cancel();
        _connectCts?.Dispose();
        _connectCts = null;

        var user = _user;
        _user = null;
        // Makes actions that arrive after the stop wait for the next connection instead of seeing
        // a stale completed signal.
        if (_connected.Task.IsCompleted)
            _connected = NewConnectedSignal();

        if (user != null)
        {
            // Handlers are detached before shutdown, so the old session's closing states cannot
            // set Reconnecting or raise events for the new one.
            user.StateChanged -= OnUserStateChanged;
            user.Nodes.NodeListChanged -= OnNodeListChanged;
            try
            {
                await user.Shutdown();
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, "Elmerio: error while closing the previous session");
            }
        }
    }

    private void SetStatus(ElmerioConnectionStatus status, string message)
    {
        // Repeated identical status updates produce no log line and no Changed event.
        if (Status == status && StatusMessage == message)
            return;

        Status = status;
        StatusMessage = message;
        _logger.Info("Elmerio: {0} - {1}", status, message);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static TaskCompletionSource NewConnectedSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first keeps a later settings change from starting a new connection after
        // disposal.
        _settings.Changed -= OnSettingsChanged;
        await _lifecycleLock.WaitAsync();
        try
        {
            await StopCoreAsync();
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }
}
