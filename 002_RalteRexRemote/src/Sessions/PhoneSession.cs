/*
 * Runs the remote-viewing session for one paired phone, from the encrypted signalling handshake to
 * the streams and requests it serves. Start builds the WebRTC peer and its two data channels and
 * sends the offer. OnTransport decrypts the answer and ICE candidates, and VerifyAsync settles
 * _verified, which RpcLoopAsync waits on before it parses, rate-limits and dispatches any request
 * to the IPhoneRpc members. Every change to the set of camera tracks holds the _negotiation
 * semaphore, because each one needs a new offer whose answer comes back over the data channel.
 * CloseAsync runs its teardown once, guarded by _closed, then raises Closed.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using RalteRex.Remote.Crypto;
using RalteRex.Remote.Media;
using RalteRex.Remote.WebRtc;

namespace RalteRex.Remote.Sessions;

/// <summary>
/// One paired phone.
///
/// Signalling arrives over the mailbox, end-to-end encrypted. The WebRTC peer carries the
/// phone's camera streams, and a data channel carries its requests. The DTLS fingerprint in the
/// phone's answer is compared with the one the handshake actually negotiated, and no request is
/// served before that check has passed.
/// </summary>
internal sealed partial class PhoneSession : IAsyncDisposable, IPhoneRpc
{
    /// <summary>
    /// Largest request accepted, counted in UTF-8 bytes. A longer one is treated as malformed, and
    /// the session ends.
    /// </summary>
    private const int MaxRpcMessage = 65536;
    /// <summary>
    /// Live streams open at once. OpenStreamAsync refuses the next camera once this many are open.
    /// </summary>
    private const int MaxTracks = 4;
    /// <summary>
    /// Grid cameras kept from one watch request. WatchAsync drops the distinct ids after the first
    /// sixteen.
    /// </summary>
    private const int MaxWatched = 16;
    /// <summary>
    /// Payload bytes per binary message. The same value is also the file read buffer size in
    /// SendFileAsync.
    /// </summary>
    private const int ChunkSize = 32768;
    /// <summary>
    /// Each binary message starts with two big-endian 32-bit values: the request id, then the
    /// offset of this chunk within the transfer.
    /// </summary>
    private const int ChunkHeader = 8;
    /// <summary>
    /// SendBinaryAsync pauses while more than this many bytes (512 KiB) are still queued on the
    /// binary channel.
    /// </summary>
    private const ulong MaxBuffered = 524288;
    /// <summary>
    /// Event clips larger than 512 MiB are refused with "file too large".
    /// </summary>
    private const long MaxClipBytes = 536870912;
    /// <summary>
    /// Detection sidecar files are limited to 16 MiB.
    /// </summary>
    private const long MaxSidecarBytes = 16777216;

    private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Measured from the moment the first answer is applied. The DTLS check must succeed within
    /// this time, or the session ends.
    /// </summary>
    private static readonly TimeSpan VerifyTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// How long RenegotiateAsync waits for the phone's "sdp" answer before it fails the request.
    /// </summary>
    private static readonly TimeSpan NegotiationTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Wait for a new track's caps. Transcoded tracks get this plus five seconds, so 30 s in total.
    /// </summary>
    private static readonly TimeSpan CameraStartTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Counter names that LogStatsAsync looks for in the peer's flattened stats text.
    /// </summary>
    private static readonly string[] StatKeys =
        ["packets-sent", "bytes-sent", "nack-count", "pli-count", "packets-lost", "fraction-lost", "round-trip-time", "jitter"];

    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// The first eight hex digits of Id. They prefix every log line and name the WebRTC peer.
    /// </summary>
    public string Tag => Id.ToString("N")[..8];
    public PairedDevice Device { get; }
    public string Conn { get; }
    public string? Path { get; private set; }
    public DateTime StartedAt { get; } = DateTime.Now;
    /// <summary>
    /// True only once _verified has completed with true. It is false while the check is pending and
    /// after a mismatch, a timeout or a close.
    /// </summary>
    public bool IsVerified => _verified.Task is { IsCompletedSuccessfully: true, Result: true };
    /// <summary>
    /// Both id lists are copied under the dictionary's lock, so callers get a snapshot rather than
    /// a live view.
    /// </summary>
    public IReadOnlyList<Guid> LiveCameraIds { get { lock (_tracks) return [.. _tracks.Keys]; } }
    public IReadOnlyList<Guid> GridCameraIds { get { lock (_watched) return [.. _watched.Keys]; } }
    /// <summary>
    /// Raised once, at the end of CloseAsync, with the reason the session ended.
    /// </summary>
    public event Action<PhoneSession, string>? Closed;
    public event Action<PhoneSession>? Changed;

    /// <summary>
    /// Sent to the phone, base64url-encoded, in the hello result.
    /// </summary>
    private readonly byte[] _pushPublicKey;
    /// <summary>
    /// Receives a new push subscription, or null when the phone turns notifications off.
    /// </summary>
    private readonly Action<Push.PushSubscription?> _setPush;

    private readonly IRemoteCameraHost _host;
    /// <summary>
    /// Receives the JSON transport frame holding each encrypted signalling message.
    /// </summary>
    private readonly Action<string> _sendToMeetingPoint;
    private readonly IReadOnlyList<string> _stunServers;
    /// <summary>
    /// Outgoing signalling is encrypted with _tx and incoming with _rx. SendSecure takes _sendLock,
    /// so encryptions and sends happen one at a time and in the same order.
    /// </summary>
    private readonly CipherState _tx;
    private readonly CipherState _rx;

    private readonly Lock _sendLock = new();
    /// <summary>
    /// Cancelled by CloseAsync. This stops the monitor and RPC loops, the verification poll, the
    /// lock waits and any running transfer.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Held by OpenStreamAsync, SetQualityAsync, MoveTrackAsync, CloseStreamAsync and the track
    /// lookup in FailTrackAsync. CloseAsync waits for it for at most five seconds.
    /// </summary>
    private readonly SemaphoreSlim _negotiation = new(1, 1);
    /// <summary>
    /// Holds at most 64 raw request texts; a message that arrives while it is full is silently
    /// dropped. Requests that arrive before verification wait here until RpcLoopAsync starts
    /// reading.
    /// </summary>
    private readonly Channel<string> _rpcInbox = Channel.CreateBounded<string>(
        new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.DropWrite });
    /// <summary>
    /// Open live streams by camera id. Reads from other threads lock the dictionary itself.
    /// </summary>
    private readonly Dictionary<Guid, OpenStream> _tracks = [];
    // Every m-line the phone has ever been offered, whether or not a track uses it.
    private readonly HashSet<string> _knownMids = [];
    /// <summary>
    /// Grid cameras by id, each mapped to the task acquiring its lease. The task yields null when
    /// the camera is missing or failed to start.
    /// </summary>
    private readonly Dictionary<Guid, Task<RemoteCameraLease>> _watched = [];
    /// <summary>
    /// Settled by the first TrySetResult: true when the fingerprints match, false on a mismatch, a
    /// timeout or a close.
    /// </summary>
    private readonly TaskCompletionSource<bool> _verified =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    // Up to 60 requests at once, then 20 a second.
    private readonly TokenBucket _rpcRate = new(60, 20);
    // At most three binary transfers at a time.
    private readonly SemaphoreSlim _transfers = new(3, 3);
    // What the phone can decode; set by hello. H.264 is always assumed.
    private IReadOnlyCollection<string> _phoneCodecs = ["H264"];
    // Handshake diagnostics: when each candidate kind first arrived and how many came
    // of each kind.
    private readonly Stopwatch _age = Stopwatch.StartNew();
    /// <summary>
    /// Counts by the kind string from CandidateKind, such as "srflx/udp". They are used only in the
    /// timeout diagnostics.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _localCandidates = new();
    private readonly ConcurrentDictionary<string, int> _remoteCandidates = new();
    /// <summary>
    /// The video byte total from the previous monitor tick, or -1 before the first tick.
    /// </summary>
    private long _lastVideoBytes = -1;
    /// <summary>
    /// Assigned in Start.
    /// </summary>
    private WebRtcPeer _peer = null!;
    /// <summary>
    /// Carries JSON requests, replies and events. It is null before Start, so the send helpers use
    /// ?. and do nothing then.
    /// </summary>
    private DataChannel? _rpc;
    // A second channel for binary response data.
    private DataChannel? _bin;
    /// <summary>
    /// The SDP of the first answer, set once in OnTransport. Its fingerprints are the reference for
    /// VerifyAsync and for every renegotiated answer.
    /// </summary>
    private string? _answer;
    /// <summary>
    /// Non-null only while RenegotiateAsync waits. SdpAnswerAsync completes it.
    /// </summary>
    private TaskCompletionSource<string>? _pendingAnswer;
    /// <summary>
    /// 0 while open, 1 once CloseAsync has claimed the teardown with Interlocked.Exchange.
    /// </summary>
    private int _closed;

    public PhoneSession(PairedDevice device, string conn, CipherState tx, CipherState rx,
                        IRemoteCameraHost host, IReadOnlyList<string> stunServers,
                        Action<string> sendToMeetingPoint, byte[] pushPublicKey,
                        Action<Push.PushSubscription?> setPush)
    {
        _pushPublicKey = pushPublicKey;
        _setPush = setPush;
        Device = device;
        Conn = conn;
        _tx = tx;
        _rx = rx;
        _host = host;
        _stunServers = stunServers;
        _sendToMeetingPoint = sendToMeetingPoint;
    }

    /// <summary>
    /// Builds the peer and attaches its handlers before Play, so candidates and errors raised once
    /// it plays reach them. Both data channels are created before the offer is made, and both loops
    /// are started. RpcLoopAsync only waits for verification at first.
    /// </summary>
    public void Start()
    {
        _logger.Info("[Remote] Session {0} ('{1}'): starting WebRTC", Tag, Device.Name);

        _peer = new WebRtcPeer(Tag, _stunServers);
        // Each local candidate is counted by kind, logged the first time its kind appears, and
        // sent to the phone encrypted as an "ice" message.
        _peer.IceCandidate += (mline, candidate) =>
        {
            var kind = CandidateKind(candidate);
            // AddOrUpdate returns 1 only for the first candidate of a kind. Later ones return 2, 3
            // and so on.
            var first = _localCandidates.AddOrUpdate(kind, 1, (_, n) => n + 1) == 1;
            if (first) _logger.Debug("[Remote] Session {0}: first local {1} candidate after {2} ms",
                                     Tag, kind, _age.ElapsedMilliseconds);
            SendSecure(new("ice", null, candidate, mline));
        };
        // A nonzero branch is one camera's pipeline, and only that stream is torn down. An error
        // on branch 0 ends the whole session.
        _peer.Error += (e, branch) =>
        {
            // A dead branch is reported from a streaming thread; rebuilding takes the negotiation
            // lock, so it cannot run there.
            if (branch != 0) _ = Task.Run(() => FailTrackAsync(branch, e));
            else _ = CloseAsync($"pipeline error ({e})");
        };
        _peer.Play();

        var channel = _peer.CreateDataChannel("rpc");
        // TryWrite fails when the inbox is full, so that message is lost without notice.
        channel.Message += m => _rpcInbox.Writer.TryWrite(m);
        // The phone closing the request channel ends the session.
        channel.Closed += () => _ = CloseAsync("the phone closed the connection");
        _rpc = channel;
        _bin = _peer.CreateDataChannel("bin");

        _ = Task.Run(RpcLoopAsync);
        _ = Task.Run(MonitorAsync);

        // Runs on the default scheduler. A failed offer closes the session with the innermost
        // exception's message.
        _ = _peer.CreateOfferAsync().ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully)
            {
                _logger.Debug("[Remote] Session {0}: offer sent ({1} bytes)", Tag, t.Result.Length);
                SendSecure(new("offer", t.Result, null, null));
            }
            else
            {
                _ = CloseAsync("could not create the offer: " + t.Exception?.GetBaseException().Message);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>Encrypted signalling arriving over the mailbox.</summary>
    public void OnTransport(byte[] ciphertext)
    {
        // Signalling that arrives after the close is ignored.
        if (Volatile.Read(ref _closed) != 0) return;

        byte[] plain;
        // Empty associated data. Any message that fails authentication ends the session rather
        // than being skipped.
        try { plain = _rx.DecryptWithAd([], ciphertext); }
        catch (System.Security.Cryptography.CryptographicException)
        {
            _logger.Warn("[Remote] Session {0}: a signalling message failed decryption", Tag);
            _ = CloseAsync("a signalling message failed authentication");
            return;
        }

        SignalMessage? message;
        try { message = JsonSerializer.Deserialize<SignalMessage>(plain, RemoteJson.Default.SignalMessage); }
        catch (JsonException) { _ = CloseAsync("malformed signalling message"); return; }

        // Only the first answer with an SDP is accepted. A second answer, an answer without SDP,
        // an ICE message missing its fields, a JSON null and any other type all fall to the
        // default and close the session.
        switch (message?.Type)
        {
            case "answer" when _answer is null && message.Sdp is { } sdp:
                _logger.Info("[Remote] Session {0}: answer received after {1} ms", Tag, _age.ElapsedMilliseconds);
                _answer = sdp;
                _ = ApplyFirstAnswerAsync(sdp);
                break;
            // An ICE message needs both a candidate string and an m-line index; an empty candidate
            // string is accepted but only logged.
            case "ice" when message.Candidate is { } candidate && message.SdpMLineIndex is { } mline:
                if (candidate.Length > 0)
                {
                    var kind = CandidateKind(candidate);
                    var first = _remoteCandidates.AddOrUpdate(kind, 1, (_, n) => n + 1) == 1;
                    if (first) _logger.Debug("[Remote] Session {0}: first remote {1} candidate after {2} ms",
                                             Tag, kind, _age.ElapsedMilliseconds);
                    // Counted and logged like the local candidates, then handed to the peer.
                    _peer?.AddIce(mline, candidate);
                }
                else
                {
                    // An empty candidate: the phone has finished gathering.
                    _logger.Debug("[Remote] Session {0}: the phone finished gathering candidates", Tag);
                }
                break;
            default:
                _ = CloseAsync($"unexpected signalling message '{message?.Type}'");
                break;
        }
    }

    /// <summary>
    /// Verification starts only after the answer is applied, because the fingerprint check needs
    /// the handshake that the answer sets going. A refused answer closes the session.
    /// </summary>
    private async Task ApplyFirstAnswerAsync(string sdp)
    {
        try
        {
            await _peer.SetRemoteAnswerAsync(sdp);
            _logger.Debug("[Remote] Session {0}: answer applied, waiting for ICE and DTLS", Tag);
            _ = Task.Run(VerifyAsync);
        }
        catch (Exception ex) { await CloseAsync("answer refused: " + ex.Message); }
    }

    /// <summary>
    /// Waits for the DTLS handshake and compares the fingerprint it negotiated with the one in
    /// the phone's answer; a mismatch, or no handshake in time, ends the session.
    /// </summary>
    private async Task VerifyAsync()
    {
        // Polls every 50 ms until the deadline, so about 400 polls in 20 s.
        // VerifyRemoteFingerprint returns null until DTLS has completed, then a tuple whose first
        // item tells whether the fingerprints match.
        var deadline = DateTime.UtcNow + VerifyTimeout;
        while (DateTime.UtcNow < deadline && !_cts.IsCancellationRequested)
        {
            if (_peer.VerifyRemoteFingerprint(_answer!) is { } check)
            {
                if (!check.Item1)
                {
                    _logger.Warn("[Remote] Session {0} ({1}): DTLS FINGERPRINT MISMATCH - tearing down", Tag, Device.Name);
                    // The result is set to false before CloseAsync runs, so RpcLoopAsync returns
                    // without reading a single request.
                    _verified.TrySetResult(false);
                    await CloseAsync("DTLS fingerprint mismatch");
                    return;
                }
                _verified.TrySetResult(true);
                _logger.Info("[Remote] Session {0} ({1}): connected, DTLS verified, {2} ms after the handshake",
                             Tag, Device.Name, _age.ElapsedMilliseconds);
                Changed?.Invoke(this);
                return;
            }
            try { await Task.Delay(50, _cts.Token); }
            catch (OperationCanceledException) { return; }
        }
        // Timeout or cancellation. In both cases RpcLoopAsync is released with false.
        _verified.TrySetResult(false);
        if (!_cts.IsCancellationRequested)
        {
            // All() is true for an empty set, so the hint about UDP or STUN also appears when the
            // phone sent no candidates at all; any host-mdns entry counts as a host one too.
            _logger.Warn("[Remote] Session {0}: no direct connection after {1:F0} s - ICE {2}, gathering {3}, connection {4}; local candidates [{5}], remote [{6}]{7}",
                Tag, VerifyTimeout.TotalSeconds, _peer.IceConnectionState, _peer.IceGatheringState, _peer.ConnectionState,
                Candidates(_localCandidates), Candidates(_remoteCandidates),
                _remoteCandidates.Keys.All(k => k.StartsWith("host")) ? " (the phone offered no public address: its network may block UDP or STUN)" : "");
        }
        await CloseAsync("no direct connection could be established");
    }

    /// <summary>A connection can drop without a close frame; watch for it.</summary>
    private async Task MonitorAsync()
    {
        // Ticks once a second. The first stats come 5 s in and later ones every 10 s. Feedback
        // silence and the retransmission budget are checked on every tick.
        DateTime? badSince = null;
        string? lastState = null, lastIce = null;
        var nextStats = DateTime.UtcNow + TimeSpan.FromSeconds(5);
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(1000, _cts.Token); }
            catch (OperationCanceledException) { return; }

            // Stats every ten seconds, and only while something is streaming.
            if (DateTime.UtcNow >= nextStats && _tracks.Count > 0)
            {
                nextStats = DateTime.UtcNow + TimeSpan.FromSeconds(10);
                _ = LogStatsAsync();
            }

            CheckFeedbackSilence();
            UpdateRetransmissionBudget();

            // The connection and ICE states are logged only when either one changes from the
            // previous tick.
            var state = _peer.ConnectionState;
            var ice = _peer.IceConnectionState;
            if (state != lastState || ice != lastIce)
            {
                _logger.Info("[Remote] Session {0}: connection {1}, ICE {2} ({3:F1} s)",
                             Tag, state, ice, _age.Elapsed.TotalSeconds);
                (lastState, lastIce) = (state, ice);
            }

            // Set once, on the first tick after verification, and Changed is raised then.
            if (IsVerified && Path is null)
            {
                Path = "direct";
                Changed?.Invoke(this);
            }
            if (state is "failed" or "closed")
            {
                await CloseAsync("connection " + state);
                return;
            }
            // A disconnect has to last more than 10 s to count. It is checked once a second, so
            // the close comes about 11 s after the first disconnected tick; any other state clears
            // the timer.
            if (state == "disconnected")
            {
                badSince ??= DateTime.UtcNow;
                if (DateTime.UtcNow - badSince > TimeSpan.FromSeconds(10))
                {
                    await CloseAsync("connection lost");
                    return;
                }
            }
            else badSince = null;
        }
    }

    // --- RPC ---

    private async Task RpcLoopAsync()
    {
        // Nothing from the phone is acted on until the media session has been verified.
        if (!await _verified.Task) return;
        // Runs until the inbox completes or _cts is cancelled. Each message is handled in the
        // order it was received.
        await foreach (var text in _rpcInbox.Reader.ReadAllAsync(_cts.Token).WithCancellation(_cts.Token).ConfigureAwait(false))
        {
            // Checked before the message is parsed, so malformed and oversized messages use up
            // tokens as well. Going over the rate ends the session instead of skipping the
            // request.
            if (!_rpcRate.TryTake())
            {
                _logger.Warn("[Remote] Session {0}: the phone exceeded the request rate", Tag);
                await CloseAsync("too many requests");
                return;
            }

            RpcRequest? request = null;
            string? bad = null;
            // The size is measured before parsing. A request that is too large is treated as
            // malformed, and the session ends.
            if (Encoding.UTF8.GetByteCount(text) > MaxRpcMessage)
            {
                bad = "too large";
            }
            else
            {
                // Deserialization picks the concrete request type. JSON and unsupported-type
                // errors become the reason logged; a literal null gives a null request.
                try { request = JsonSerializer.Deserialize<RpcRequest>(text, RemoteJson.Default.RpcRequest); }
                catch (Exception e) when (e is JsonException or NotSupportedException) { bad = e.Message; }
            }
            if (request is null)
            {
                _logger.Warn("[Remote] Session {0}: malformed request ({1} chars): {2}", Tag, text.Length, bad ?? "null");
                await CloseAsync("malformed request");
                return;
            }
            // The answer to a renegotiation is handled in line. Everything else is dispatched,
            // so a slow request cannot hold up another one.
            if (request is SdpAnswerRequest) await DispatchAsync(request, text);
            else _ = Task.Run(() => DispatchAsync(request, text));
        }
    }

    /// <summary>
    /// Runs the request's own handler and sends its result in one of three shapes. A result that
    /// matches none of them, such as null, sends no reply. An RpcError is passed on to the phone as
    /// its message, while any other exception is reported only as "internal error". The timing line
    /// is logged only on success.
    /// </summary>
    private async Task DispatchAsync(RpcRequest request, string text)
    {
        var started = Stopwatch.GetTimestamp();
        var level = request.IsChatty ? NLog.LogLevel.Trace : NLog.LogLevel.Debug;
        var method = request.MethodName;
        if (_logger.IsEnabled(level))
            _logger.Log(level, "[Remote] Session {0}: -> {1} #{2} {3}", Tag, method, request.Id, Summarize(text));
        try
        {
            // JSON results go straight to the request channel. Bytes and files go through the
            // binary channel after a JSON header.
            switch (await request.HandleAsync(this))
            {
                case JsonReply json:
                    _rpc?.Send(json.Json);
                    break;
                case BytesReply bytes:
                    await SendBytesAsync(request.Id, bytes.Data, bytes.Type);
                    break;
                case FileReply file:
                    await SendFileAsync(request.Id, file.Path, file.Offset, file.MaxBytes, file.Type);
                    break;
            }
        }
        catch (RpcError e)
        {
            // A refusal of a chatty request is logged at Debug, and one of any other request at
            // Info.
            _logger.Log(request.IsChatty ? NLog.LogLevel.Debug : NLog.LogLevel.Info,
                        "[Remote] Session {0}: {1} {2} refused: {3}", Tag, method, Summarize(text), e.Message);
            ReplyError(request.Id, e.Message);
            return;
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { return; }
        catch (Exception e)
        {
            _logger.Warn(e, "[Remote] Session {0}: {1} failed", Tag, method);
            ReplyError(request.Id, "internal error");
            return;
        }
        _logger.Log(level, "[Remote] Session {0}: <- {1} #{2} in {3:F0} ms",
                    Tag, method, request.Id, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    /// <summary>
    /// A short summary of a request's parameters for the log: keys and SDP are left out,
    /// long values shortened.
    /// </summary>
    private static string Summarize(string request)
    {
        // The text has already deserialized, so this second parse is expected to succeed. Only the
        // "params" object is shown; without one the summary is empty.
        using var doc = JsonDocument.Parse(request);
        if (!doc.RootElement.TryGetProperty("params", out var p) || p.ValueKind != JsonValueKind.Object)
            return "";
        var shown = new List<string>();
        foreach (var kv in p.EnumerateObject())
        {
            // Push keys, the push endpoint and SDP are shown as name=… without their values.
            if (kv.Name is "endpoint" or "p256dh" or "auth" or "sdp")
            {
                shown.Add(kv.Name + "=…");
                continue;
            }
            var value = kv.Value;
            // A 32-character string shows its first 8 characters, and any string longer than 40
            // shows its first 40 followed by "…". An array shows only its length, such as "[3]",
            // and other values show their raw JSON, cut at 40 characters. The result looks like
            // "(camera=1a2b3c4d, limit=20)".
            var text = value.ValueKind switch
            {
                JsonValueKind.Array => $"[{value.GetArrayLength()}]",
                JsonValueKind.String => value.GetString() is { } s
                    ? (s.Length == 32 ? s[..8] : s.Length > 40 ? s[..40] + "…" : s)
                    : "",
                _ => value.GetRawText() is { Length: > 40 } raw ? raw[..40] + "…" : value.GetRawText(),
            };
            shown.Add(kv.Name + "=" + text);
        }
        return shown.Count == 0 ? "" : "(" + string.Join(", ", shown) + ")";
    }

    /// <summary>
    /// Example: "candidate:1 1 UDP 2122 abc.local 54321 typ host" gives protocol "udp" from the
    /// third word, kind "host" after "typ", and then "host-mdns/udp" because the fifth word ends in
    /// ".local". A missing "typ" or a short string gives "?".
    /// </summary>
    private static string CandidateKind(string candidate)
    {
        var parts = candidate.Split(' ');
        var typ = Array.IndexOf(parts, "typ");
        var protocol = parts.Length > 2 ? parts[2].ToLowerInvariant() : "?";
        var kind = typ >= 0 && typ + 1 < parts.Length ? parts[typ + 1] : "?";
        if (kind == "host" && parts.Length > 4 && parts[4].EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            kind = "host-mdns";
        return kind + "/" + protocol;
    }

    /// <summary>
    /// Gives "none", or kinds sorted by name with their counts, such as "host/udp x2, srflx/udp
    /// x1".
    /// </summary>
    private static string Candidates(ConcurrentDictionary<string, int> candidates) =>
        candidates.IsEmpty
            ? "none"
            : string.Join(", ", candidates.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} x{kv.Value}"));

    /// <summary>Sends a single buffer over the binary channel.</summary>
    private Task SendBytesAsync(long id, byte[] data, string type) =>
        SendBinaryAsync(id, data.Length, type, data.Length, (buffer, offset) =>
        {
            // Copies the next piece from the given offset. A 70000-byte buffer goes out in chunks
            // of 32768, 32768 and 4464 bytes.
            var n = (int)Math.Min(buffer.Length, data.Length - offset);
            data.AsSpan((int)offset, n).CopyTo(buffer);
            return Task.FromResult(n);
        });

    /// <summary>
    /// Sends a file over the binary channel. The file is streamed rather than read whole.
    /// </summary>
    private async Task SendFileAsync(long id, string path, long offset, long maxBytes, string type)
    {
        // Opened with sharing that lets other writers keep writing to the file, or delete it,
        // while it is streamed.
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                                              FileShare.Read | FileShare.Write | FileShare.Delete,
                                              ChunkSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The limit applies to the whole file, not to the part after the offset.
        if (file.Length > maxBytes) throw new RpcError("file too large");
        // An offset past the end is clamped to the length. The phone then gets a header with size
        // 0 and no chunks.
        offset = Math.Min(offset, file.Length);
        file.Position = offset;
        // The size sent is what remains after the offset, and the total is the whole file. The
        // read ignores its offset argument because the stream position moves forward on every
        // read.
        await SendBinaryAsync(id, file.Length - offset, type, file.Length,
            (buffer, _) => file.ReadAsync(buffer.AsMemory(), _cts.Token).AsTask());
    }

    /// <summary>
    /// Sends binary response data over the binary channel, 32 KiB messages behind the usual
    /// back-pressure wait. <paramref name="read"/> fills the buffer from the given offset and
    /// returns the number of bytes produced (0 = end).
    /// </summary>
    private async Task SendBinaryAsync(long id, long size, string type, long total,
                                       Func<byte[], long, Task<int>> read)
    {
        // The id has to fit the unsigned 32-bit header field, so anything outside 0 to 4294967295
        // is refused before a transfer slot is taken.
        var bin = _bin ?? throw new RpcError("no binary channel");
        if (id is < 0 or > uint.MaxValue) throw new RpcError("id out of range");
        await _transfers.WaitAsync(_cts.Token);
        try
        {
            // The JSON header reply goes first, on the request channel, and tells the phone the
            // size, the total and the content type. The chunks follow on the binary channel.
            Reply(id, new ByteReply(size, total, type), RemoteJson.Default.ByteReply);

            var transferStart = Stopwatch.GetTimestamp();
            // Both buffers are reused for every chunk. The id is written once, while bytes 4 to 7
            // are rewritten for each chunk.
            var message = new byte[ChunkHeader + ChunkSize];
            var payload = new byte[ChunkSize];
            BinaryPrimitives.WriteUInt32BigEndian(message, (uint)id);
            var sent = 0L;
            while (sent < size)
            {
                // Waits while more than the ceiling is still queued on the channel.
                while (bin.BufferedAmount > MaxBuffered)
                {
                    // A disposed channel ends the wait and the transfer without any error.
                    if (bin.IsDisposed) return;
                    await Task.Delay(5, _cts.Token);
                }

                // A read of zero bytes ends the loop early, even if fewer than size bytes have
                // been sent.
                var read2 = await read(payload, sent);
                if (read2 <= 0) break;
                var n = (int)Math.Min(read2, size - sent);
                // The offset counts from the first byte of this transfer. A clip resumed at file
                // offset 1000 therefore labels its first chunk 0.
                BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), (uint)sent);
                payload.AsSpan(0, n).CopyTo(message.AsSpan(ChunkHeader));
                // SendData returning false means the channel is closed. The transfer stops there,
                // and no error is sent.
                if (!bin.SendData(message.AsSpan(0, ChunkHeader + n)))
                {
                    _logger.Info("[Remote] Session {0}: {1} transfer #{2} stopped at {3} of {4} bytes (channel closed)",
                                 Tag, type, id, sent, size);
                    return;
                }
                sent += n;
            }
            var lvl = type == "image/jpeg" ? NLog.LogLevel.Trace : NLog.LogLevel.Debug;
            _logger.Log(lvl, "[Remote] Session {0}: sent {1} #{2}, {3} KB in {4} ms",
                        Tag, type, id, size / 1024, Stopwatch.GetElapsedTime(transferStart).TotalMilliseconds);
        }
        finally { _transfers.Release(); }
    }

    // Streams --------------------------------------------------------------

    private async Task<StreamOpenResult> OpenStreamAsync(Guid cameraId, StreamQuality quality, bool phoneTakesMoves)
    {
        // Under the negotiation lock, a camera that is already open is answered with its existing
        // stream. Otherwise the camera's codec, the phone's codecs and the requested quality pick
        // the track mode, a lease is acquired, and a track is started. The track is rebuilt once
        // if the camera sends another format, then the peer is renegotiated so the phone gets the
        // new m-line. The track and lease belong to the new OpenStream only once every step has
        // succeeded; each failing step disposes what it created.
        var opening = Stopwatch.StartNew();

        // One at a time: a second renegotiation cannot start while the first is waiting for its
        // answer.
        await _negotiation.WaitAsync(_cts.Token);
        try
        {
            if (_tracks.TryGetValue(cameraId, out var existing))
            {
                _logger.Debug("[Remote] Session {0}: camera {1} is already open", Tag, existing.Name);
                return StreamReply(existing);
            }
            // The limit is checked only after the already-open case, so reopening an open camera
            // still works when all four are in use.
            if (_tracks.Count >= MaxTracks) throw new RpcError("too many cameras open");

            var found = await _host.ListCamerasAsync();
            var info = found.FirstOrDefault(c => c.Id == cameraId) ?? throw new RpcError("no such camera");
            // A null mode means no track format fits both the camera and this phone.
            var mode = TrackFormat.Choose(info.Codec, _phoneCodecs, quality)
                ?? throw new RpcError($"{info.Codec} cannot be shown on the phone");

            _logger.Info("[Remote] Session {0}: opening camera {1} ({2}, {3}, quality {4}, {5}){6}",
                         Tag, info.Name, info.Codec ?? "codec unknown", info.Online ? "running" : "not running",
                         quality, mode, phoneTakesMoves ? "" : ", phone without moves");

            var lease = await _host.AcquireAsync(cameraId) ?? throw new RpcError("no such camera");
            BitrateController? controller = null;
            // The initial tier is computed from the camera's real source height, which the track
            // only knows once it has started.
            var startQuality = quality == StreamQuality.Original ? StreamQuality.Auto : quality;
            (int kbps, QualityTier tier) InitialQuality(int sourceHeight)
            {
                var c = new BitrateController(startQuality, sourceHeight);
                return (c.TargetKbps, c.Tier);
            }
            CameraTrack track;
            try
            {
                track = await StartTrackAsync(cameraId, lease, mode, InitialQuality);
                // UnsupportedFormat reports what the camera actually sends. The track is rebuilt
                // only if some other mode fits that format.
                if (track.UnsupportedFormat is { } wanted
                    && TrackFormat.Choose(wanted, _phoneCodecs, quality) is { } instead && instead != mode)
                {
                    // The camera sends something other than what it reported: rebuild the track
                    // once in a mode that fits what actually arrives.
                    _logger.Info("[Remote] Session {0}: camera {1} sends {2}, rebuilding the track as {3}",
                                 Tag, info.Name, wanted, instead);
                    track.Dispose();
                    track = await StartTrackAsync(cameraId, lease, mode = instead, InitialQuality);
                }
                // Still an unsupported format, or no caps at all after the wait, means there is no
                // video to show.
                if (track.UnsupportedFormat is not null || !track.HasCaps)
                {
                    _logger.Warn("[Remote] Session {0}: camera {1} gave no video: cached GOP {2} frames, pushed {3}, format {4}",
                                 Tag, info.Name, track.ReplayedFrames, track.BuffersPushed, track.UnsupportedFormat);
                    var unsupported = track.UnsupportedFormat;
                    track.Dispose();
                    throw new RpcError(unsupported is null ? "the camera is not sending video"
                                                           : $"{unsupported} cannot be shown on the phone");
                }
                try
                {
                    // Only transcoded tracks get a bitrate controller. Passthrough streams keep
                    // Controller null, so feedback and quality changes skip them.
                    if (track.IsTranscoded)
                    {
                        controller = new BitrateController(startQuality, track.SourceHeight);
                        track.ApplyQuality(controller.TargetKbps, controller.Tier);
                    }
                    // The mid comes from the m-line the phone was newly offered, or from the
                    // transceiver when the offer has no new video m-line.
                    track.Mid = await RenegotiateAsync() ?? track.TransceiverMid;
                    track.BeginPlayback();
                }
                catch
                {
                    track.Dispose();
                    throw;
                }
            }
            catch
            {
                await lease.DisposeAsync();
                throw;
            }

            var stream = new OpenStream(track, lease, controller, info.Name) { TakesMoves = phoneTakesMoves };
            // Added only after playback has begun, so feedback and failure lookups never see a
            // half-built stream.
            lock (_tracks) _tracks[cameraId] = stream;
            var mode0 = mode switch
            {
                TrackMode.H265 => "H.265 passthrough",
                TrackMode.H265ToH264 => $"H.265 re-encoded to H.264 on the {(track.Hardware ? "GPU" : "CPU")}, {controller!.Quality}",
                TrackMode.H264ToH264 => $"H.264 re-encoded on the {(track.Hardware ? "GPU" : "CPU")}, {controller!.Quality}",
                _ => "H.264 passthrough",
            };
            _logger.Info("[Remote] Session {0} ({1}): streaming camera {2} ({3}), {4}x{5}, mid {6}, cached GOP {7} frames, ready in {8} ms",
                Tag, Device.Name, info.Name, mode0, track.SourceWidth, track.SourceHeight,
                track.Mid, track.ReplayedFrames, opening.ElapsedMilliseconds);
            Changed?.Invoke(this);
            return StreamReply(stream);
        }
        finally { _negotiation.Release(); }
    }

    /// <summary>
    /// Picks the RTP payload type for a new track: the first even one from 96 to 126 that no
    /// open track uses.
    /// </summary>
    private int FreePayloadType()
    {
        // Even values from 96 to 126 give sixteen payload types. With 96 and 98 in use, the result
        // is 100. During a track move the old track is still in _tracks, so the new one gets a
        // different type.
        HashSet<int> used;
        lock (_tracks) used = [.. _tracks.Values.Select(t => t.Track.PayloadType)];
        for (var pt = 96; pt <= 126; pt += 2)
            if (!used.Contains(pt)) return pt;
        throw new RpcError("too many cameras open");
    }

    /// <summary>Builds a track and waits until its caps are known.</summary>
    private async Task<CameraTrack> StartTrackAsync(Guid cameraId, RemoteCameraLease lease,
                                                    TrackMode mode,
                                                    Func<int, (int Kbps, QualityTier Tier)>? initialQuality = null)
    {
        // The caller owns the lease. A failure here disposes only the track.
        var track = new CameraTrack(_peer, cameraId, FreePayloadType(), mode)
            { InitialQuality = initialQuality };
        try
        {
            track.Start(lease.Tap);
            // Transcoded tracks get five seconds more: the encoder has to start as well.
            await track.WaitForCapsAsync(
                TrackFormat.IsTranscoded(mode) ? CameraStartTimeout + TimeSpan.FromSeconds(5) : CameraStartTimeout,
                _cts.Token);
            return track;
        }
        catch { track.Dispose(); throw; }
    }

    /// <summary>
    /// Logs the peer's counters for the open streams, the candidate pair in use and how many
    /// retransmission requests were served.
    /// </summary>
    private async Task LogStatsAsync()
    {
        // Stats give up silently after 3 s or on cancellation. Backslashes are removed from the
        // text before the patterns run.
        try
        {
            var flat = (await _peer.GetStatsAsync().WaitAsync(TimeSpan.FromSeconds(3), _cts.Token))?
                       .Replace(@"\", "");
            if (flat is not null)
            {
                // Matches every "key=(type)number" that does not sit inside a longer hyphenated
                // name, and joins the values with "/", one value per stream. Example:
                // "packets-lost 0/3". A key that never appears is left out.
                string? Count(string k) =>
                    Regex.Matches(flat, @"(?<![\w-])" + k + @"=\(\w+\)(-?[\d.e+-]+)")
                         .Select(m => m.Groups[1].Value).ToList() is { Count: > 0 } vs
                        ? $"{k} {string.Join("/", vs)}" : null;
                var counts = StatKeys.Select(Count).Where(p => p is not null);
                // The first local and remote candidate types found within 400 characters of each
                // other show the path in use.
                var types = Regex.Match(flat, @"local-candidate-type=\(string\)(\w+).{0,400}?remote-candidate-type=\(string\)(\w+)");
                // The first item of the tuple is the number of requests and the second the number
                // resent. A null result means there is no retransmission buffer.
                var rtx = _peer.RetransmitStats();
                _logger.Info("[Remote] Session {0}: stats {1}{2}, {3}",
                             Tag, string.Join(", ", counts),
                             types.Success ? $", path {types.Groups[1].Value}↔{types.Groups[2].Value}" : "",
                             rtx is { } r ? $"resent {r.Item2} for {r.Item1} requests ({_peer.RtxRequestsDropped} over budget)" : "no retransmission buffer");
            }
        }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException) { }
        catch (Exception e) { _logger.Debug(e, "[Remote] Session {0}: stats failed", Tag); }
    }

    // Called from a streaming thread, not from the RPC loop: a dead branch must not take the
    // negotiation lock on the thread that reported it.
    private async Task FailTrackAsync(nint branch, string error)
    {
        // An NVENC session failure turns hardware transcoding off for the tracks opened after it.
        if (error.Contains("nv", StringComparison.OrdinalIgnoreCase)
            && (error.Contains("session", StringComparison.OrdinalIgnoreCase)
                || error.Contains("init", StringComparison.OrdinalIgnoreCase)))
        {
            _logger.Warn("[Remote] NVENC failed in a phone pipeline; re-encoding on the CPU from now on");
            TrackFormat.HardwareTranscodeFailed = true;
        }

        var cameraId = Guid.Empty;
        await _negotiation.WaitAsync(_cts.Token);
        try
        {
            // If several tracks matched the branch, the last one would win. A branch that matches
            // no track leaves Guid.Empty.
            foreach (var (id, track) in _tracks)
                if (track.Track.BranchBin == branch) cameraId = id;
        }
        finally { _negotiation.Release(); }

        if (cameraId == Guid.Empty)
        {
            // A branch whose stream is still opening has no track yet.
            _logger.Warn("[Remote] Session {0}: a stream that is still opening failed: {1}", Tag, error);
            return;
        }
        _logger.Warn("[Remote] Session {0}: stream of camera {1} failed: {2}", Tag, cameraId, error);
        // Before the close, so the phone can tell its renderer the stream really is gone.
        SendEvent("stream.ended", new CameraEvent(cameraId), RemoteJson.Default.CameraEvent);
        await CloseStreamAsync(cameraId);
    }

    // The grid ------------------------------------------------------------

    /// <summary>
    /// Replaces the grid's watched set. Cameras already watched stay running, newly listed ones
    /// start, unlisted ones are released. A closed session watches nothing.
    /// </summary>
    private void Watch(IReadOnlyCollection<Guid> ids)
    {
        // Works out the difference between the old and new sets under the lock. Ids that are no
        // longer listed are released after the lock is let go; new ids start acquiring at once.
        // Example: watched {A, B} and new ids {B, C} release A, start C and log "+1, -1". After a
        // close, the empty set releases everything.
        if (Volatile.Read(ref _closed) != 0) ids = [];
        List<Task<RemoteCameraLease>> releasing = [];
        int started = 0;
        lock (_watched)
        {
            foreach (var id in _watched.Keys.Where(k => !ids.Contains(k)).ToList())
            {
                releasing.Add(_watched[id]);
                _watched.Remove(id);
            }
            foreach (var id in ids.Where(i => !_watched.ContainsKey(i)))
            {
                // The acquisition task is stored immediately, so a second watch request for the
                // same camera does not start it again. The ! covers the null that a missing camera
                // yields.
                _watched[id] = StartWatchingAsync(id)!;
                started++;
            }
        }
        if (started > 0 || releasing.Count > 0)
        {
            _logger.Info("[Remote] Session {0}: grid holds {1} camera(s) (+{2}, -{3})",
                         Tag, ids.Count, started, releasing.Count);
            Changed?.Invoke(this);
        }
        foreach (var t in releasing) _ = ReleaseAsync(t);
    }

    /// <summary>
    /// Never throws. A camera that is missing or fails to start gives null, and stays in the
    /// watched set as null.
    /// </summary>
    private async Task<RemoteCameraLease?> StartWatchingAsync(Guid cameraId)
    {
        try
        {
            var lease = await _host.AcquireAsync(cameraId);
            if (lease is null)
                _logger.Info("[Remote] Session {0}: grid camera {1} does not exist (any more)",
                             Tag, cameraId.ToString("N")[..8]);
            return lease;
        }
        catch (Exception e)
        {
            _logger.Warn("[Remote] Session {0}: could not start camera {1} for the grid: {2}", Tag, cameraId, e.Message);
            return null;
        }
    }

    /// <summary>
    /// Waits for the acquisition even if it is still running, so a camera that is dropped while
    /// still starting is released once it has started.
    /// </summary>
    private static async Task ReleaseAsync(Task<RemoteCameraLease> watching)
    {
        try
        {
            var lease = await watching;
            if (lease is not null) await lease.DisposeAsync();
        }
        catch (Exception e)
        {
            _logger.Warn(e, "[Remote] Releasing a grid camera failed");
        }
    }

    // Detection subscriptions ------------------------------------------

    private DetectionsSubscribeResult SetDetections(Guid cameraId, bool enabled)
    {
        // Only open live streams can carry detections. The stream's own lock keeps the subscribe
        // and unsubscribe steps from interleaving.
        OpenStream? s;
        lock (_tracks) _tracks.TryGetValue(cameraId, out s);
        if (s is null) throw new RpcError("not open");
        lock (s)
        {
            _logger.Debug("[Remote] Session {0}: detections for camera {1} {2}", Tag, s.Name, enabled ? "on" : "off");
            // Repeated calls change nothing: turning off when already off, or on when already on,
            // just reports the current state.
            if (!enabled)
            {
                s.Detections?.Dispose();
                s.Detections = null;
            }
            else if (s.Detections is null)
            {
                // The callback captures this OpenStream, so detections keep referring to it for as
                // long as the subscription lives.
                s.Detections = s.Lease.SubscribeDetections(r => OnDetections(cameraId, s, r));
            }
            return new(s.Detections is not null);
        }
    }

    private void OnDetections(Guid cameraId, OpenStream s, RemoteDetections r)
    {
        try
        {
            if (Volatile.Read(ref _closed) != 0) return;
            // The RTP timestamp is null when the result has no frame timestamp, or when the track
            // cannot map that timestamp to a sent frame.
            var rtp = r.FramePts is { } pts ? s.Track.RtpTimestampFor(pts) : null;
            // Of detections 51 to 100, counts how many could be matched to a sent frame.
            var n = Interlocked.Increment(ref s.DetectionsSent);
            // Reports 1 to 50 are not counted as matched, so the rate is measured once the stream
            // has settled.
            if (n is > 50 and <= 100 && rtp is not null) Interlocked.Increment(ref s.DetectionsMatched);
            // Example: 20 matched out of 50 is below 25, so the log adds that the phone draws the
            // latest result instead.
            if (n == 100)
            {
                var matched = Volatile.Read(ref s.DetectionsMatched);
                _logger.Info("[Remote] Session {0}: camera {1} detections matched to sent video frames: {2} of 50{3}",
                             Tag, s.Name, matched, matched < 25 ? " - the phone falls back to drawing the latest result" : "");
            }
            SendEvent("detections", new DetectionsEvent(cameraId, r.Layer, rtp,
                [.. r.Boxes.Select(b => new LiveBoxDto(Round(b.X), Round(b.Y), Round(b.Width), Round(b.Height),
                                                       b.Label, Round(b.Confidence), b.TrackId, b.Active))]),
                RemoteJson.Default.DetectionsEvent);
        }
        catch (Exception ex) { _logger.Debug(ex, "[Remote] Session {0}: could not send detections", Tag); }
    }

    /// <summary>
    /// Four decimal places. Example: 0.123456f becomes 0.1235.
    /// </summary>
    private static double Round(float value) => Math.Round((double)value, 4);

    // Quality control ------------------------------------------------------

    private static StreamOpenResult StreamReply(OpenStream s) =>
        new(s.Track.Mid, s.Controller is { } c ? QualityJson(s, c) : null);

    private static QualityDto QualityJson(OpenStream s, BitrateController c)
    {
        var (w, h) = s.Track.OutputSize;
        // The quality name is lowercased, for example "auto", and goes with the output size, the
        // target rate and the measured rate.
        return new QualityDto(c.Quality.ToString().ToLowerInvariant(), w, h, c.TargetKbps, c.SentKbps);
    }

    /// <summary>
    /// A missing quality means Original. Any name not listed is refused.
    /// </summary>
    private static StreamQuality ParseQuality(string? quality) => quality switch
    {
        "auto" => StreamQuality.Auto,
        "high" => StreamQuality.High,
        "medium" => StreamQuality.Medium,
        "low" => StreamQuality.Low,
        "original" or null => StreamQuality.Original,
        _ => throw new RpcError("bad quality"),
    };

    /// <summary>
    /// Under the negotiation lock, the quality is changed in one of three ways. The phone is asked
    /// to reopen the stream (first field true) when it has no controller, or when Original is asked
    /// of a track that is not re-encoding H.265 to H.264. The track is moved when the new tier
    /// outgrows the phone's decoder and the phone accepts moves, in which case the reply carries
    /// the new mid. Otherwise the track is retuned in place.
    /// </summary>
    private async Task<StreamQualityResult> SetQualityAsync(Guid cameraId, StreamQuality quality)
    {
        await _negotiation.WaitAsync(_cts.Token);
        try
        {
            if (!_tracks.TryGetValue(cameraId, out var s)) throw new RpcError("not open");
            // Original means the camera's own stream, untouched: if that is not what the pipeline
            // is showing, the track has to be rebuilt rather than retuned.
            var original = quality == StreamQuality.Original;
            var c = s.Controller;
            if (c is null || (original && s.Track.Mode != TrackMode.H265ToH264))
            {
                // A stream that cannot be reshaped here is reopened by the phone.
                _logger.Info("[Remote] Session {0}: camera {1} quality {2} needs a new stream - the phone reopens it",
                             Tag, s.Name, quality);
                return new(true, null, null);
            }
            // Original on an H.265-to-H.264 track sets the controller to Auto.
            c.SetQuality(original ? StreamQuality.Auto : quality);
            _logger.Info("[Remote] Session {0}: camera {1} quality {2}", Tag, s.Name, c.Quality);
            if (s.TakesMoves && s.Track.OutgrowsDecoder(c.Tier))
            {
                await MoveTrackLockedAsync(cameraId, s, c);
                return new(null, QualityJson(s, c), s.Track.Mid);
            }
            s.Track.ApplyQuality(c.TargetKbps, c.Tier);
            return new(null, QualityJson(s, c), null);
        }
        finally { _negotiation.Release(); }
    }

    /// <summary>
    /// The phone's report of the cumulative bytes, lost and received packets for a stream.
    /// </summary>
    private void OnFeedback(Guid cameraId, long bytes, long lost, long received)
    {
        // Only streams with a controller use feedback. Feedback for an unknown or passthrough
        // camera is ignored.
        OpenStream? s;
        lock (_tracks) _tracks.TryGetValue(cameraId, out s);
        var c = s?.Controller;
        if (c is null) return;

        // The host's counter is read before the stream's lock is taken.
        var sent = s!.Track.BytesSent;
        lock (s)
        {
            // The first report, or a counter that went backwards (the phone rebuilt its
            // pipeline): take a new base rather than computing a nonsense rate.
            if (s.LastSent < 0 || bytes < s.LastBytes || lost < s.LastLost || received < s.LastReceived)
            {
                s.LastFeedbackMs = Environment.TickCount64;
                (s.LastSent, s.LastBytes, s.LastLost, s.LastReceived) = (sent, bytes, lost, received);
                return;
            }
            s.LastFeedbackMs = Environment.TickCount64;
            // The controller gets the time in seconds and the deltas since the previous report.
            // Example: phone bytes going from 500000 to 800000 pass 300000. Apply runs only when
            // the controller reports a change.
            var changed = c.Update(Environment.TickCount64 / 1000.0,
                                   sent - s.LastSent, bytes - s.LastBytes, lost - s.LastLost, received - s.LastReceived);
            (s.LastSent, s.LastBytes, s.LastLost, s.LastReceived) = (sent, bytes, lost, received);

            if (!changed) return;
            Apply(cameraId, s, c);
        }
    }

    /// <summary>
    /// Once a second: the retransmission allowance is a quarter of the video sent in the last
    /// second.
    /// </summary>
    private void UpdateRetransmissionBudget()
    {
        // The sum covers every open track. A drop in the total, such as after a stream closes,
        // skips this tick and only sets a new baseline.
        long bytes;
        lock (_tracks) bytes = _tracks.Values.Sum(t => t.Track.BytesSent);
        if (_lastVideoBytes >= 0 && bytes >= _lastVideoBytes)
            _peer.RtxBudgetPerSecond = 0.25 * (bytes - _lastVideoBytes) / 1100.0;
        _lastVideoBytes = bytes;
    }

    /// <summary>
    /// A phone that stopped sending feedback would otherwise hold a stale ceiling forever.
    /// After three seconds without a report the controller is told it is starved.
    /// </summary>
    private void CheckFeedbackSilence()
    {
        // The streams are copied under the dictionary's lock and then handled one at a time under
        // each stream's own lock.
        List<(Guid Id, OpenStream Stream)> open;
        lock (_tracks) open = _tracks.Select(kv => (kv.Key, kv.Value)).ToList();
        foreach (var (id, s) in open)
        {
            var c = s.Controller;
            if (c is null) continue;
            lock (s)
            {
                // Skipped until the first report has set a baseline, and for 3000 ms after the
                // latest report.
                if (s.LastSent < 0 || Environment.TickCount64 - s.LastFeedbackMs < 3000) continue;
                s.LastFeedbackMs = Environment.TickCount64;
                // Resetting the baseline means the next report only starts a new base. It also
                // stops the silence from being reported again on every tick until the phone
                // speaks.
                s.LastSent = -1;
                if (c.Starved(Environment.TickCount64 / 1000.0))
                {
                    _logger.Info("[Remote] Session {0}: camera {1}: no feedback from the phone for 3 s - treated as congested",
                                 Tag, s.Name);
                    Apply(id, s, c);
                }
            }
        }
    }

    /// <summary>Caller holds <c>s</c>'s lock.</summary>
    private void Apply(Guid cameraId, OpenStream s, BitrateController c)
    {
        // While a move is pending, or when the new tier would outgrow the phone's decoder, only
        // the old track's bitrate changes. Moving makes sure only one move task starts.
        if (s.Moving || (s.TakesMoves && s.Track.OutgrowsDecoder(c.Tier)))
        {
            // Only the rate changes on the old track; the new track takes the new size.
            s.Track.ApplyBitrate(c.TargetKbps);
            if (!s.Moving)
            {
                s.Moving = true;
                _ = MoveTrackAsync(cameraId, s);
            }
            return;
        }
        // The size is compared before and after, so Changes counts only real resolution changes.
        // The quality event is sent either way.
        var before = s.Track.OutputSize;
        s.Track.ApplyQuality(c.TargetKbps, c.Tier);
        if (s.Track.OutputSize != before)
        {
            s.Changes++;
            _logger.Info("[Remote] Session {0}: camera {1} now {2}x{3} at {4} kbit/s",
                         Tag, s.Name, s.Track.OutputSize.Item1, s.Track.OutputSize.Item2, c.TargetKbps);
        }
        SendEvent("stream.quality", new StreamQualityEvent(cameraId, QualityJson(s, c)),
                  RemoteJson.Default.StreamQualityEvent);
    }

    /// <summary>
    /// Moves a track to a new one because its quality outgrew what this phone's decoder will
    /// take (see <see cref="CameraTrack.OutgrowsDecoder"/>). If the quality recovered while
    /// waiting for the negotiation lock, the old track is retuned instead.
    /// </summary>
    private async Task MoveTrackAsync(Guid cameraId, OpenStream s)
    {
        // A cancelled wait returns at once; the lock was never acquired, so the finally below is
        // not reached and nothing is released.
        try { await _negotiation.WaitAsync(_cts.Token); }
        catch (OperationCanceledException) { return; }
        try
        {
            // The stream may have been closed, or replaced by a reopen, while this task waited.
            // The move is then dropped.
            lock (_tracks)
                if (!_tracks.TryGetValue(cameraId, out var now) || !ReferenceEquals(now, s)) return;
            if (s.Controller is not { } c) return;
            bool outgrows;
            // The check runs again under the lock, because the quality may have dropped back below
            // what the decoder takes.
            lock (s) outgrows = s.Track.OutgrowsDecoder(c.Tier);
            if (outgrows) { await MoveTrackLockedAsync(cameraId, s, c); return; }
            lock (s) s.Track.ApplyQuality(c.TargetKbps, c.Tier);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.Warn(ex, "[Remote] Session {0}: could not move camera {1} to a new track", Tag, s.Name); }
        finally
        {
            // Cleared whatever the outcome, so a later rise in quality can start another move.
            lock (s) s.Moving = false;
            _negotiation.Release();
        }
    }

    /// <summary>Caller holds the negotiation lock.</summary>
    private async Task MoveTrackLockedAsync(Guid cameraId, OpenStream s, BitrateController c)
    {
        // The new track is started and negotiated before the old one is removed, so the phone
        // always has a track to play. If the move fails, the old track is resized in place
        // instead.
        var old = s.Track;
        CameraTrack? track = null;
        try
        {
            // Same mode and lease as the old track; its starting quality comes straight from the
            // controller.
            track = await StartTrackAsync(cameraId, s.Lease, old.Mode, _ => (c.TargetKbps, c.Tier));
            lock (s) track.ApplyQuality(c.TargetKbps, c.Tier);
            track.Mid = await RenegotiateAsync() ?? track.TransceiverMid;
            track.BeginPlayback();
        }
        catch (Exception e)
        {
            track?.Dispose();
            // Cancellation is passed on to the caller after the new track has been disposed.
            if (e is OperationCanceledException) throw;
            _logger.Warn("[Remote] Session {0}: camera {1} could not move to a new track ({2}) - resizing in place",
                         Tag, s.Name, e.Message);
            lock (s) old.ApplyQuality(c.TargetKbps, c.Tier);
            SendEvent("stream.quality", new StreamQualityEvent(cameraId, QualityJson(s, c)),
                      RemoteJson.Default.StreamQualityEvent);
            return;
        }
        // The swap happens under the stream's lock, so feedback handling never sees a
        // half-replaced track.
        lock (s)
        {
            s.Track = track;
            s.LastSent = -1; // new encoder, new byte counter
            s.Changes++;
        }
        _logger.Info("[Remote] Session {0}: camera {1} now {2}x{3} at {4} kbit/s (new track {5})",
                     Tag, s.Name, track.OutputSize.Item1, track.OutputSize.Item2, c.TargetKbps, track.Mid);
        // The phone learns the new mid before the old track is removed.
        SendEvent("stream.moved",
            new StreamMovedEvent(cameraId, track.Mid, QualityJson(s, c)), RemoteJson.Default.StreamMovedEvent);

        // The old track is gone; a second renegotiation tells the phone.
        old.Dispose();
        // A failure here is only logged; the stream itself has already moved.
        try { await RenegotiateAsync(); }
        catch (RpcError e) { _logger.Warn("[Remote] Session {0}: camera {1}: old track not removed from the phone ({2})", Tag, s.Name, e.Message); }
    }

    /// <summary>
    /// An unknown camera id does nothing. Otherwise detections, track and lease are released and
    /// the peer renegotiated. If that renegotiation fails, the error reaches the phone but the
    /// stream is already gone.
    /// </summary>
    private async Task CloseStreamAsync(Guid cameraId)
    {
        await _negotiation.WaitAsync(_cts.Token);
        try
        {
            OpenStream? s;
            lock (_tracks)
            {
                if (!_tracks.Remove(cameraId, out s)) return;
            }
            var c = s.Controller;
            _logger.Info("[Remote] Session {0}: closed camera {1}{2}", Tag, s.Name,
                         c is not null ? $" (last {c.Tier.Height}p at {c.TargetKbps} kbit/s, {s.Changes} quality changes)" : "");
            lock (s) s.Detections?.Dispose();
            s.Track.Dispose();
            await s.Lease.DisposeAsync();
            await RenegotiateAsync();
            Changed?.Invoke(this);
        }
        finally { _negotiation.Release(); }
    }

    // Renegotiation ---------------------------------------------------------

    /// <summary>
    /// Sends a new offer over the data channel and applies the phone's answer. Returns the mid of
    /// a video m-line the phone has not been offered before, if there is one. An answer whose
    /// DTLS fingerprint differs from the first one ends the session.
    /// </summary>
    private async Task<string?> RenegotiateAsync()
    {
        // Mids are compared with every mid offered before, so only the first video m-line new to
        // the phone is reported. Every mid in the offer then counts as known.
        var started = Stopwatch.StartNew();
        var offer = await _peer.CreateOfferAsync();
        var mids = MidRegex().Matches(offer).Select(m => m.Groups[1].Value).ToList();
        var newMid = mids.FirstOrDefault(m => !_knownMids.Contains(m) && IsVideoMid(offer, m));
        _knownMids.UnionWith(mids);
        // Created before the offer is sent, so an answer that comes back at once finds it waiting.
        _pendingAnswer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        SendEvent("sdp", new SdpEvent(offer), RemoteJson.Default.SdpEvent);

        string answer;
        try
        {
            // A timeout becomes an RpcError. Cancellation by a close passes through as it is.
            answer = await _pendingAnswer.Task.WaitAsync(NegotiationTimeout, _cts.Token);
        }
        catch (TimeoutException)
        {
            _logger.Warn("[Remote] Session {0}: the phone did not answer the renegotiation within {1:F0} s",
                         Tag, NegotiationTimeout.TotalSeconds);
            throw new RpcError("the phone did not answer the renegotiation");
        }
        finally { _pendingAnswer = null; }

        // The answer's fingerprints have to equal the first answer's, in the same order.
        if (!WebRtcPeer.FingerprintsIn(answer).SequenceEqual(WebRtcPeer.FingerprintsIn(_answer!)))
        {
            _logger.Warn("[Remote] Session {0}: renegotiated answer changed the DTLS fingerprint - tearing down", Tag);
            // Not awaited. Callers hold the negotiation lock, and CloseAsync waits up to five
            // seconds for that same lock.
            _ = CloseAsync("renegotiated answer changed the fingerprint");
            throw new RpcError("refused");
        }
        await _peer.SetRemoteAnswerAsync(answer);
        // Called again after every applied answer.
        _peer.LimitRetransmissions();
        _logger.Debug("[Remote] Session {0}: renegotiated in {1} ms ({2} m-lines{3})",
                      Tag, started.ElapsedMilliseconds, mids.Count, newMid is not null ? ", new video mid " + newMid : "");
        return newMid;
    }

    /// <summary>
    /// The offer is split into m-sections. The "\r" after the mid stops mid "1" from matching
    /// "a=mid:10", so this relies on CRLF line endings.
    /// </summary>
    private static bool IsVideoMid(string sdp, string mid)
    {
        foreach (var section in sdp.Split("\nm=").Skip(1))
            if (section.StartsWith("video") && section.Contains("a=mid:" + mid + "\r")) return true;
        return false;
    }

    /// <summary>
    /// One capture per "a=mid:" line, taken in the order they appear in the offer.
    /// </summary>
    [GeneratedRegex(@"^a=mid:(\S+)\s*$", RegexOptions.Multiline)]
    private static partial Regex MidRegex();

    // Sending ---------------------------------------------------------------

    private void Reply<T>(long id, T result, JsonTypeInfo<T> type) =>
        _rpc?.Send(RemoteJson.Reply(id, result, type));

    /// <summary>
    /// Replies with an empty result, for requests that return nothing.
    /// </summary>
    private void Reply(long id) => Reply(id, EmptyResult.Instance, RemoteJson.Default.EmptyResult);

    private void ReplyError(long id, string error) => _rpc?.Send(RemoteJson.Error(id, error));

    private void SendEvent<T>(string name, T data, JsonTypeInfo<T> type) =>
        _rpc?.Send(RemoteJson.Event(name, data, type));

    /// <summary>Encrypts a signalling message and sends it through the mailbox.</summary>
    private void SendSecure(SignalMessage message)
    {
        // Checked under the lock, so nothing is encrypted or sent once the close has set the flag.
        // The frame type is "t" and the body is the ciphertext in base64.
        lock (_sendLock)
        {
            if (Volatile.Read(ref _closed) != 0) return;
            var ciphertext = _tx.EncryptWithAd([], JsonSerializer.SerializeToUtf8Bytes(message, RemoteJson.Default.SignalMessage));
            _sendToMeetingPoint(JsonSerializer.Serialize(new TransportFrame("t", Convert.ToBase64String(ciphertext)),
                                                         RemoteJson.Default.TransportFrame));
        }
    }

    // Teardown --------------------------------------------------------------

    /// <summary>
    /// Ends the session. With <paramref name="notifyPhone"/>, a verified phone is first sent an
    /// event of that name while the connection is still up.
    /// </summary>
    public async Task CloseAsync(string reason, string? notifyPhone = null)
    {
        // The farewell event is sent before the once-only guard, while the request channel may
        // still be open.
        if (notifyPhone is not null && IsVerified)
            SendEvent(notifyPhone, EmptyResult.Instance, RemoteJson.Default.EmptyResult);

        // Only the first call runs the teardown. Later calls return at once, possibly before the
        // first one has finished.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;

        _logger.Info("[Remote] Session {0} ({1}) ended after {2:F0} s: {3}",
                     Tag, Device.Name, _age.Elapsed.TotalSeconds, reason);
        // Cancelling first stops the loops and any waits. Setting _verified to false releases an
        // RpcLoopAsync still waiting for the check.
        _cts.Cancel();
        _verified.TrySetResult(false);

        // Bounded, so a stream that is still opening cannot hold up the teardown.
        var locked = await _negotiation.WaitAsync(TimeSpan.FromSeconds(5));
        List<OpenStream> open;
        // The dictionary is emptied under its lock; each stream is then released outside it.
        lock (_tracks) { open = [.. _tracks.Values]; _tracks.Clear(); }
        foreach (var s in open)
        {
            lock (s) s.Detections?.Dispose();
            s.Track.Dispose();
            await s.Lease.DisposeAsync();
        }
        if (locked) _negotiation.Release();

        // Runs after _closed is set, so Watch treats the set as empty and releases every grid
        // camera.
        Watch([]);
        _rpc?.Dispose();
        _bin?.Dispose();
        _peer?.Dispose();
        Closed?.Invoke(this, reason);
    }

    /// <summary>
    /// Disposal is the same as a close, with "shutting down" as the reason.
    /// </summary>
    public ValueTask DisposeAsync() => new(CloseAsync("shutting down"));

    // Requests --------------------------------------------------------------

    Task<HelloResult> IPhoneRpc.HelloAsync(HelloParams p)
    {
        // Only H264 and H265 are kept, and H264 is always added. Example: ["H265", "VP9"] becomes
        // ["H265", "H264"]. A hello without codecs keeps the previous list.
        if (p.Codecs is { } codecs)
            _phoneCodecs = [.. codecs.Where(c => c is "H264" or "H265").Append("H264").Distinct()];
        _logger.Info("[Remote] Session {0} ({1}): phone decodes {2}",
                     Tag, Device.Name, string.Join(", ", _phoneCodecs));
        return Task.FromResult(new HelloResult(
            _host.InstallationName, _host.AppVersion,
            ["live", "snapshots", "events", "sets", "quality", "detections", "watch", "push"],
            RemoteProtocol.Base64Url(_pushPublicKey)));
    }

    Task IPhoneRpc.PushSubscribeAsync(PushSubscribeParams p)
    {
        // The endpoint is checked before the keys are decoded.
        if (!Push.WebPush.IsAllowedEndpoint(p.Endpoint))
            throw new RpcError("not a known push service");
        byte[] p256dh, auth;
        try
        {
            p256dh = RemoteProtocol.FromBase64Url(p.P256dh);
            auth = RemoteProtocol.FromBase64Url(p.Auth);
        }
        catch (FormatException)
        {
            throw new RpcError("bad keys");
        }
        // An uncompressed P-256 point and a 16-byte authentication secret.
        if (p256dh == null || p256dh.Length < 1 || p256dh[0] != 4 || p256dh.Length != 65 || auth.Length != 16)
            throw new RpcError("bad keys");
        // Replaces any earlier subscription through the callback.
        _setPush(new Push.PushSubscription(p.Endpoint, p256dh, auth));
        _logger.Info("[Remote] Session {0} ({1}): notifications on", Tag, Device.Name);
        return Task.CompletedTask;
    }

    Task IPhoneRpc.PushUnsubscribeAsync()
    {
        _setPush(null);
        _logger.Info("[Remote] Session {0} ({1}): notifications off", Tag, Device.Name);
        return Task.CompletedTask;
    }

    async Task<IReadOnlyList<CameraDto>> IPhoneRpc.ListCamerasAsync()
    {
        // Supported tells whether any track mode fits at Original quality for this phone's codecs.
        IReadOnlyList<CameraDto> listed = [.. (await _host.ListCamerasAsync()).Select(c => new CameraDto(
            c.Id, c.Name, c.Online, c.Codec, c.Width, c.Height,
            TrackFormat.Choose(c.Codec, _phoneCodecs, StreamQuality.Original) is not null))];
        _logger.Debug("[Remote] Session {0}: {1} camera(s) listed, {2} not playable on this phone",
                      Tag, listed.Count, listed.Count(c => !c.Supported));
        return listed;
    }

    async Task<CameraSetsResult> IPhoneRpc.ListCameraSetsAsync()
    {
        var sets = await _host.ListCameraSetsAsync();
        return new CameraSetsResult(
            [.. sets.Sets.Select(s => new CameraSetDto(
                s.Id, s.Name, s.Rows, s.Cols,
                [.. s.Tiles.Select(t => new SetTileDto(t.Row, t.Column, t.RowSpan, t.ColumnSpan, t.CameraId))]))],
            sets.ActiveId);
    }

    /// <summary>
    /// A missing list clears the grid. Unparseable ids and Guid.Empty are dropped, duplicates
    /// removed, and only the first sixteen kept.
    /// </summary>
    Task IPhoneRpc.WatchAsync(WatchParams p)
    {
        Watch([.. (p.CameraIds ?? Array.Empty<string>())
            .Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty).Distinct().Take(MaxWatched)]);
        return Task.CompletedTask;
    }

    async Task<RpcResponse> IPhoneRpc.SnapshotAsync(SnapshotParams p)
    {
        // The requested width is clamped: 2000 becomes 1280 and 50 becomes 120. A null image means
        // the camera is not running.
        var jpeg = await _host.SnapshotAsync(p.CameraId, Math.Clamp(p.MaxWidth, 120, 1280))
                   ?? throw new RpcError("not running");
        return new BytesReply(jpeg, "image/jpeg");
    }

    Task<StreamOpenResult> IPhoneRpc.OpenStreamAsync(StreamOpenParams p) =>
        OpenStreamAsync(p.CameraId, ParseQuality(p.Quality), p.Moves);

    Task<StreamQualityResult> IPhoneRpc.SetQualityAsync(StreamQualityParams p) =>
        SetQualityAsync(p.CameraId, ParseQuality(p.Quality));

    Task IPhoneRpc.FeedbackAsync(StreamFeedbackParams p)
    {
        OnFeedback(p.CameraId, p.Bytes, p.Lost, p.Received);
        return Task.CompletedTask;
    }

    Task IPhoneRpc.CloseStreamAsync(CameraParams p) => CloseStreamAsync(p.CameraId);

    Task<DetectionsSubscribeResult> IPhoneRpc.SubscribeDetectionsAsync(DetectionsSubscribeParams p) =>
        Task.FromResult(SetDetections(p.CameraId, p.Enabled));

    async Task<EventPageResult> IPhoneRpc.ListEventsAsync(EventsListParams p)
    {
        // Labels over 64 characters are refused. The limit is clamped to 1 to 100, and a negative
        // cursor means no upper bound.
        if (p.Label is { Length: > 64 }) throw new RpcError("label malformed");
        var limit = Math.Clamp(p.Limit, 1, 100);
        DateTime? before = p.Before is { } ms && ms >= 0 ? DateTime.UnixEpoch.AddMilliseconds(ms) : null;
        var page = await _host.ListEventsAsync(new RemoteEventQuery(before, limit, p.CameraId, p.Label));
        IReadOnlyList<EventDto> events = [.. page.Events.Select(e => new EventDto(
            e.Id, ToUnixMs(e.TimestampUtc), e.CameraId, e.CameraName, e.EventTypes, e.Labels,
            [.. e.Detections.Select(d => new EventDetectionDto(d.Label, d.Region, d.Direction))],
            e.HasClip, e.HasDetections))];
        // A full page may have more behind it: the next one starts before its last event.
        long? next = page.Events.Count == limit ? ToUnixMs(page.Events[^1].TimestampUtc) : null;
        return new EventPageResult(events, next, page.AllLabels);
    }

    async Task<RpcResponse> IPhoneRpc.EventThumbnailAsync(EventParams p)
    {
        // The clip has to exist on disk before a thumbnail is made from it.
        var clip = ExistingFile((await EventFiles(p.Id)).VideoPath) ?? throw new RpcError("no clip");
        var jpeg = await ClipThumbnailer.GetAsync(clip, _cts.Token) ?? throw new RpcError("no thumbnail");
        return new BytesReply(jpeg, "image/jpeg");
    }

    async Task<RpcResponse> IPhoneRpc.EventClipAsync(EventParams p)
    {
        var path = ExistingFile((await EventFiles(p.Id)).VideoPath) ?? throw new RpcError("no clip");
        // A negative offset starts at 0; clips over 512 MiB are refused.
        return new FileReply(path, Math.Max(0, p.Offset), MaxClipBytes, "video/mp4");
    }

    async Task<RpcResponse> IPhoneRpc.EventDetectionsAsync(EventParams p)
    {
        var path = ExistingFile((await EventFiles(p.Id)).DetectionsPath) ?? throw new RpcError("no detections");
        // The sidecar is always sent from the start.
        return new FileReply(path, 0, MaxSidecarBytes, "application/json");
    }

    Task IPhoneRpc.SdpAnswerAsync(SdpAnswerParams p)
    {
        // Read once into a local, so the answer goes to the negotiation that was pending at this
        // moment. A second answer for it is ignored by TrySetResult.
        var pending = _pendingAnswer;
        if (pending is null) throw new RpcError("no negotiation in progress");
        pending.TrySetResult(p.Sdp);
        return Task.CompletedTask;
    }

    private async Task<RemoteEventFiles> EventFiles(Guid eventId) =>
        await _host.GetEventFilesAsync(eventId) ?? throw new RpcError("no such event");

    /// <summary>
    /// A path is returned only when the file exists right now.
    /// </summary>
    private static string? ExistingFile(string? path) =>
        path is null || !File.Exists(path) ? null : path;

    private static long ToUnixMs(DateTime utc) => (long)(utc - DateTime.UnixEpoch).TotalMilliseconds;

    /// <summary>
    /// Holds one live stream's track, lease, controller and feedback state. Track is replaced when
    /// a move succeeds. The counters are fields so that they can be locked on and updated with
    /// Interlocked.
    /// </summary>
    private sealed class OpenStream(CameraTrack track, RemoteCameraLease lease,
                                    BitrateController? controller, string name)
    {
        public CameraTrack Track { get; set; } = track;
        public bool TakesMoves { get; init; }
        public RemoteCameraLease Lease { get; } = lease;
        public BitrateController? Controller { get; } = controller;
        public string Name { get; } = name;
        // Totals as of the last feedback report; LastSent is -1 until the first one, which only
        // sets the baseline.
        public long LastSent = -1, LastBytes, LastLost, LastReceived;
        /// <summary>
        /// Starts at creation, so the silence check measures from when the stream opened.
        /// </summary>
        public long LastFeedbackMs = Environment.TickCount64;
        /// <summary>
        /// True while a move task is pending. Apply sets it, and MoveTrackAsync clears it.
        /// </summary>
        public bool Moving;
        /// <summary>
        /// The number of resolution changes and moves, reported when the stream closes.
        /// </summary>
        public int Changes;
        // Detection subscription.
        public IDisposable? Detections;
        /// <summary>
        /// DetectionsSent counts every result; DetectionsMatched counts results 51 to 100 that had
        /// an RTP timestamp.
        /// </summary>
        public int DetectionsSent, DetectionsMatched;
    }

    /// <summary>
    /// Starts full at the capacity and refills continuously at perSecond, up to the capacity.
    /// </summary>
    private sealed class TokenBucket(double capacity, double perSecond)
    {
        private readonly double _capacity = capacity;
        private double _tokens = capacity;
        private long _last = Environment.TickCount64;

        /// <summary>Whether a request may go ahead; refuses when the bucket is empty.</summary>
        public bool TryTake()
        {
            var now = Environment.TickCount64;
            // Example with capacity 60 and 20 a second: after a burst of 60, a call 100 ms later
            // finds 2 tokens, so two more requests pass.
            _tokens = Math.Min(_capacity, _tokens + (now - _last) / 1000.0 * perSecond);
            _last = now;
            if (_tokens < 1) return false;
            _tokens--;
            return true;
        }
    }
}
