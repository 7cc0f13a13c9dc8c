/*
 * Maintains one outgoing websocket to a meeting point, proves the agent's identity by signing the
 * server's challenge, then relays per-phone frames until stopped. RunAsync is the long-running
 * loop: connect, AuthenticateAsync, then PumpAsync, which runs a writer (draining the outbox and
 * sending heartbeats) and a reader (handing JSON frames to Dispatch, which raises the Device
 * events). Send and CloseDevice only queue JSON into the shared outbox channel; the writer sends
 * them. DisposeAsync sets _stopping and queues CloseSentinel so the writer can close the socket
 * cleanly before cancellation cuts everything.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using RalteRex.Remote.Crypto;
using NLog;

namespace RalteRex.Remote.Sessions
{
    /// <summary>
    /// Reported through State; Connecting keeps the previous LastError, while Off and Connected
    /// clear it.
    /// </summary>
    public enum MeetingPointState
    {
        Off,
        Connecting,
        Connected,
        Failed,
    }

    /// <summary>
    /// Keeps the agent's authenticated connection to the meeting point, relaying each phone
    /// connection's frames.
    /// </summary>
    internal sealed class MeetingPointClient : IAsyncDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Three missed ping intervals: the writer gives up only when nothing at all has been received
    /// for 90 s.
    /// </summary>
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(90);

    private readonly Uri _roomUri;
    private readonly RemoteIdentity _identity;
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private Task? _loop;
    /// <summary>
    /// Replaced after every connection attempt, so frames queued while disconnected or left unsent
    /// from a dead socket are discarded rather than replayed.
    /// </summary>
    private Channel<string> _outbox = Channel.CreateUnbounded<string>();
    /// <summary>
    /// 262144 bytes; larger incoming messages are read and thrown away by ReceiveAsync.
    /// </summary>
    private const int MaxFrame = 256 * 1024;
    /// <summary>
    /// Built at run time, so it is a distinct instance that no literal or serialized frame can be;
    /// the writer matches it with ReferenceEquals.
    /// </summary>
    private static readonly string CloseSentinel = new string(new[] { 'c', 'l', 'o', 's', 'e' });
    private volatile bool _stopping;

    public MeetingPointClient(Uri origin, RemoteIdentity identity)
    {
        // Plain http is accepted only for loopback origins.
        if (origin.Scheme != Uri.UriSchemeHttps
            && !(origin.Scheme == Uri.UriSchemeHttp && origin.IsLoopback))
            throw new ArgumentException($"The meeting point must be an https address (got {origin.Scheme}://{origin.Host})", nameof(origin));

        _roomUri = new UriBuilder(origin)
        {
            Scheme = origin.Scheme == Uri.UriSchemeHttp ? "ws" : "wss",
            Path = "/ws/pc/" + identity.InstallationId,
        }.Uri;
        _identity = identity;
    }

    public MeetingPointState State { get; private set; }
    public string? LastError { get; private set; }

    public event Action? StateChanged;
    public event Action<string>? DeviceOpened;
    public event Action<string, string>? DeviceMessage;
    public event Action<string>? DeviceGone;

    /// <summary>Starts the connection loop; it reconnects on its own until <see cref="DisposeAsync"/>.</summary>
    public void Start()
    {
        // Calls after the first keep the existing loop task instead of starting a second one.
        _loop ??= Task.Run(RunAsync);
    }

    public void Send(string conn, string data)
    {
        // Queued, not sent: the writer in PumpAsync sends it in queue order once connected.
        _outbox.Writer.TryWrite(new JsonObject { ["t"] = "m", ["c"] = conn, ["d"] = data }
            .ToJsonString());
    }

    public void CloseDevice(string conn)
    {
        _outbox.Writer.TryWrite(new JsonObject { ["t"] = "close", ["c"] = conn }
            .ToJsonString());
    }

    private void SetState(MeetingPointState state, string? error = null)
    {
        // Raises StateChanged only when the state or error actually changes.
        if (State == state && LastError == error)
            return;
        State = state;
        LastError = error;
        StateChanged?.Invoke();
    }

    // ----- the connection loop ------------------------------------------- //

    /// <summary>
    /// Connect, authenticate, pump, and on a drop reconnect with backoff (1s→60s; a link
    /// that held 60s counts as having worked).
    /// </summary>
    private async Task RunAsync()
    {
        var backoff = TimeSpan.FromSeconds(1);
        var attempt = 0;
        while (!_cts.IsCancellationRequested && !_stopping)
        {
            var connectedAt = DateTime.MinValue;
            try
            {
                // Passes LastError through so observers still see why the previous attempt failed
                // while retrying.
                SetState(MeetingPointState.Connecting, LastError);
                attempt++;
                Log.Info("[Remote] Connecting to the meeting point {0} (attempt {1})", _roomUri.Host, attempt);
                var started = DateTime.UtcNow;

                using var ws = new ClientWebSocket();
                await ws.ConnectAsync(_roomUri, _cts.Token);
                Log.Debug("[Remote] Meeting point socket open in {0:F0} ms, authenticating", (DateTime.UtcNow - started).TotalMilliseconds);
                await AuthenticateAsync(ws);
                connectedAt = DateTime.UtcNow;
                // Reset only after authentication succeeds, so the attempt counter in the log
                // counts consecutive failures.
                attempt = 0;
                SetState(MeetingPointState.Connected, null);
                Log.Info("[Remote] Connected to the meeting point in {0:F0} ms", (connectedAt - started).TotalMilliseconds);
                await PumpAsync(ws);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                Log.Info("[Remote] Meeting point connection {0}: {1}{2}",
                    connectedAt == DateTime.MinValue ? "failed" : $"lost after {(DateTime.UtcNow - connectedAt).TotalMinutes:F1} min",
                    e.Message, e.InnerException == null ? "" : " (" + e.InnerException.Message + ")");
                SetState(MeetingPointState.Failed, e.Message);
            }

            if (_stopping) break;

            // A fresh channel for the next connection; PumpAsync holds its own reference to the
            // old one.
            _outbox = Channel.CreateUnbounded<string>();

            // Backoff returns to 1 s only if the last link stayed up over a minute; a link that
            // drops quickly keeps growing the delay.
            if (connectedAt != DateTime.MinValue && DateTime.UtcNow - connectedAt > TimeSpan.FromMinutes(1))
                backoff = TimeSpan.FromSeconds(1);

            Log.Info("[Remote] Reconnecting to the meeting point in {0:F0} s", backoff.TotalSeconds);
            try
            {
                await Task.Delay(backoff, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // Doubles up to a 60 s cap: 1, 2, 4, 8, 16, 32, then 60 instead of 64.
            backoff = TimeSpan.FromSeconds(Math.Min(60, backoff.TotalSeconds * 2));
        }

        SetState(MeetingPointState.Off, null);
        Log.Info("[Remote] Meeting point client stopped");
    }

    private async Task AuthenticateAsync(ClientWebSocket ws)
    {
        // Linked to _cts so disposal also aborts a handshake in progress.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));

        var challenge = await ReceiveAsync(ws, timeout.Token)
                        ?? throw new IOException("closed before the challenge");
        var hello = JsonNode.Parse(challenge);
        // The first frame must be {"t":"challenge","n":...}; n is base64url, decoded before
        // signing.
        if ((string?)hello?["t"] != "challenge" || hello?["n"] is not { } n)
            throw new IOException("unexpected first frame");

        var proof = _identity.SignRoomChallenge(RemoteProtocol.FromBase64Url((string)n!));
        await SendAsync(ws, new JsonObject
        {
            ["t"] = "auth",
            ["k"] = RemoteProtocol.Base64Url(_identity.RoomPublicKey),
            ["s"] = RemoteProtocol.Base64Url(proof),
        }.ToJsonString(), timeout.Token);

        // A close instead of a reply is treated the same as a refusal.
        var ready = await ReceiveAsync(ws, timeout.Token)
                    ?? throw new IOException("the meeting point refused the room key");
        if ((string?)JsonNode.Parse(ready)?["t"] != "ready")
            throw new IOException("the meeting point refused the room key");
    }

    /// <summary>
    /// Sends and receives concurrently until one of them ends. Heartbeat every 30 s with a 90 s
    /// silence limit; a "close" is sent before disconnecting deliberately.
    /// </summary>
    private async Task PumpAsync(ClientWebSocket ws)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var lastHeard = DateTime.UtcNow;
        // Captured so this pump keeps draining the channel it started with even after RunAsync
        // swaps _outbox.
        var outbox = _outbox;

        async Task WriterAsync()
        {
            var nextPing = DateTime.UtcNow + PingInterval;
            while (!linked.IsCancellationRequested)
            {
                var wait = nextPing - DateTime.UtcNow;
                if (wait <= TimeSpan.Zero)
                {
                    // Checked only at each ping deadline, so silence is detected up to one ping
                    // interval after the 90 s limit.
                    if (DateTime.UtcNow - lastHeard > SilenceLimit)
                        throw new IOException("the meeting point went silent");
                    await SendAsync(ws, "ping", linked.Token);
                    nextPing = DateTime.UtcNow + PingInterval;
                    continue;
                }

                // Cancels at the ping deadline, waking the wait below so the loop can send the
                // ping.
                using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
                waitCts.CancelAfter(wait);
                try
                {
                    if (!await outbox.Reader.WaitToReadAsync(waitCts.Token))
                        continue;
                    while (outbox.Reader.TryRead(out var frame))
                    {
                        // On the sentinel the writer half-closes and returns normally, which makes
                        // it the first task to finish in PumpAsync.
                        if (ReferenceEquals(frame, CloseSentinel))
                        {
                            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "remote access off", linked.Token);
                            Log.Info("[Remote] Disconnected from the meeting point");
                            return;
                        }
                        await SendAsync(ws, frame, linked.Token);
                    }
                }
                catch (OperationCanceledException) when (!linked.IsCancellationRequested)
                {
                    // ping deadline; loop to send it
                }
            }
        }

        async Task ReaderAsync()
        {
            while (true)
            {
                var text = await ReceiveAsync(ws, linked.Token)
                           ?? throw new IOException($"closed by the meeting point ({ws.CloseStatusDescription})");
                // Any message, including pong and the empty string for a dropped oversize frame,
                // counts as proof the server is alive.
                lastHeard = DateTime.UtcNow;
                if (text is "pong" or "")
                    continue;
                // Runs on the reader task, so Device event handlers execute there and delay
                // further reads until they return.
                Dispatch(text);
            }
        }

        var writer = Task.Run(WriterAsync);
        var reader = Task.Run(ReaderAsync);
        var first = await Task.WhenAny(reader, writer);
        // When we deliberately stop, give the writer a moment to flush the "close" frame instead of
        // cutting the socket the instant cancellation fires.
        if (_stopping && ReferenceEquals(first, writer))
            await Task.WhenAny(reader, Task.Delay(TimeSpan.FromSeconds(2)));
        // Cancelling and aborting unblocks whichever task is still waiting on the socket.
        linked.Cancel();
        try { ws.Abort(); } catch { }
        // Secondary failures from the other task are swallowed; only the first task's outcome
        // matters.
        try { await Task.WhenAll(reader, writer); } catch { }
        // Rethrows the first task's exception so RunAsync logs it and reconnects; after a
        // deliberate close the writer completed normally and PumpAsync returns.
        await first;
    }

    private void Dispatch(string text)
    {
        JsonNode? frame;
        try
        {
            frame = JsonNode.Parse(text);
        }
        catch
        {
            Log.Debug("[Remote] Unparseable frame from the meeting point ({0} chars) - dropped", text.Length);
            return;
        }

        // Every relayed frame must name its phone connection in "c".
        var conn = (string?)frame?["c"];
        if (conn == null)
        {
            Log.Debug("[Remote] Meeting point frame '{0}' without a connection id - dropped", (string?)frame?["t"]);
            return;
        }

        try
        {
            // Unknown types, and "m" without "d", are ignored without a log entry.
            switch ((string?)frame?["t"])
            {
                case "open":
                    Log.Info("[Remote] A phone opened a connection through the meeting point (conn {0})", RemoteAccessService.Short(conn));
                    DeviceOpened?.Invoke(conn);
                    break;
                case "m" when (frame?["d"] is { } d):
                    DeviceMessage?.Invoke(conn, (string)d!);
                    break;
                case "gone":
                    DeviceGone?.Invoke(conn);
                    break;
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "[Remote] Handling a meeting point frame failed");
        }
    }

    // ----- websocket helpers --------------------------------------------- //

    private static async Task SendAsync(ClientWebSocket ws, string text, CancellationToken ct)
    {
        await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, ct);
    }

    /// <summary>One text message, or null when the socket closed. Frames over 256 KB are skipped in full.</summary>
    private static async Task<string?> ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Receives in 16 KB pieces and accumulates them until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        long skipped = 0;
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            // Once over the limit, every later piece is counted but not kept: with 16 KB pieces
            // the 17th brings the total to 272 KB, over 262144, so the buffer is cleared and
            // skipping starts.
            if (skipped > 0 || ms.Length + result.Count > MaxFrame)
            {
                skipped += ms.Length + result.Count;
                ms.SetLength(0);
                continue;
            }
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        if (skipped > 0)
        {
            Log.Warn("[Remote] Dropped a {0} KB frame from the meeting point (over {1} KB)", skipped / 1024, MaxFrame / 1024);
            // The empty string tells the reader the server is alive without passing anything to
            // Dispatch.
            return "";
        }
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    // ----- teardown ------------------------------------------------------ //

    public async ValueTask DisposeAsync()
    {
        // Set first so RunAsync and PumpAsync see a deliberate stop and skip reconnecting.
        _stopping = true;
        if (State == MeetingPointState.Connected && _loop != null)
        {
            // The graceful close is tried only while connected; otherwise cancellation alone ends
            // the loop.
            _outbox.Writer.TryWrite(CloseSentinel);
            await Task.WhenAny(_loop, Task.Delay(TimeSpan.FromSeconds(2)));
        }
        _cts.Cancel();
        if (_loop != null)
        {
            // The loop's failures are ignored during teardown; it ends by setting State to Off.
            try { await _loop; } catch { }
        }
        _cts.Dispose();
    }
    }
}
