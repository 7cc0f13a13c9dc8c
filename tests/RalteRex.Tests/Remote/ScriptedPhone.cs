/*
 * Acts as a phone against the remote-access service. ConnectAsync opens a WebSocket to the meeting
 * point and starts two loops: one reads JSON frames into _frames, the other sends the text queued
 * in _outbox. Pairing and KK connecting read their replies from _frames through NextFrameAsync.
 * After ConnectKkAsync, SignallingLoopAsync drains the same channel, decrypting offers and ICE
 * candidates. RPC calls go over the "rpc" data channel, and replies are matched to callers by id
 * in _calls. SendPair1 must come before ReadPair2Async and ReadSecureAsync, and any RPC must wait
 * until the PC has opened the channel, since _rpc is null before that.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using RalteRex.Remote.Crypto;
using RalteRex.Remote.Native;
using RalteRex.Remote.Sessions;
using RalteRex.Remote.WebRtc;

namespace RalteRex.Tests.Remote;

/// <summary>
/// Test helper: a phone as the remote-access code expects one. It reaches the PC through the
/// meeting point, pairs (Noise IKpsk1) or connects (Noise KK) with 002's own handshake code,
/// answers the PC's WebRTC offers with a second webrtcbin and calls the RPC methods over the
/// "rpc" data channel.
/// </summary>
internal sealed class ScriptedPhone : WebRtcNative.ISignalTarget, IAsyncDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    private readonly ClientWebSocket _ws = new();
    /// <summary>
    /// Unbounded, so the read loop never waits on a slow consumer, and frames keep their arrival
    /// order.
    /// </summary>
    private readonly Channel<JsonObject> _frames = Channel.CreateUnbounded<JsonObject>();
    /// <summary>
    /// Only WriteLoopAsync sends, so WebSocket sends never overlap; ClientWebSocket allows one send
    /// at a time.
    /// </summary>
    private readonly Channel<string> _outbox = Channel.CreateUnbounded<string>();
    /// <summary>
    /// Pending calls keyed by request id, each removed when its reply arrives.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonNode>> _calls = new();
    private readonly Lock _sendLock = new();
    private HandshakeState? _pairing;
    private CipherState? _tx, _rx;
    private WebRtcPeer? _peer;
    /// <summary>
    /// The handle WebRtcNative.Register returns for this object, used when connecting and
    /// disconnecting signals. It stays 0 until ConnectKkAsync runs, which DisposeAsync checks.
    /// </summary>
    private nint _token;
    private DataChannel? _rpc;
    private long _nextId;

    public KeyPair Static { get; } = KeyPair.Generate();
    public TaskCompletionSource RpcOpen { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource RtpArrived { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static async Task<ScriptedPhone> ConnectAsync(Uri meetingPoint, string installationId)
    {
        var phone = new ScriptedPhone();
        // Only the meeting point's authority is used; the path names the phone role and the PC's
        // installation id.
        await phone._ws.ConnectAsync(new Uri($"ws://{meetingPoint.Authority}/ws/phone/{installationId}"), default);
        // Both loops run unawaited. The read loop ends when the socket closes or fails; the write
        // loop ends when DisposeAsync completes _outbox.
        _ = Task.Run(phone.ReadLoopAsync);
        _ = Task.Run(phone.WriteLoopAsync);
        return phone;
    }

    // --- pairing --------------------------------------------------------------------------------

    /// <summary>Reads the pairing link of the PC's QR code: its static key and the secret.</summary>
    public static (byte[] Public, byte[] Secret) ReadPairingLink(string link)
    {
        // The part after "#p=" is base64url JSON whose pub and secret fields are themselves
        // base64url.
        var payload = JsonNode.Parse(RemoteProtocol.FromBase64Url(link[(link.IndexOf("#p=") + 3)..]))!;
        return (RemoteProtocol.FromBase64Url((string)payload["pub"]!), RemoteProtocol.FromBase64Url((string)payload["secret"]!));
    }

    public void SendPair1(byte[] pcPublic, byte[] secret, string name)
    {
        // Starts as initiator (true) with the PC's static key known in advance and the secret as
        // the single pre-shared key. The phone's name travels in the first message's payload.
        _pairing = new HandshakeState(RemoteProtocol.PairProtocol, true, RemoteProtocol.Prologue, Static, pcPublic, [secret]);
        Send("pair1", _pairing.WriteMessage(JsonSerializer.SerializeToUtf8Bytes(new { name })));
    }

    /// <summary>Reads the PC's pair2 and returns the confirmation code this phone shows.</summary>
    public async Task<string> ReadPair2Async()
    {
        var frame = await NextFrameAsync("pair2");
        _pairing!.ReadMessage(Convert.FromBase64String((string)frame["data"]!));
        // Only the receive cipher is kept; after pairing the phone only reads the "paired"
        // message.
        _rx = _pairing.Split().Receive;
        return RemoteProtocol.ConfirmationCode(_pairing.HandshakeHash);
    }

    /// <summary>The next encrypted message from the PC, decrypted.</summary>
    public async Task<JsonNode> ReadSecureAsync()
    {
        var frame = await NextFrameAsync("t");
        // Uses empty associated data. Each decryption advances the receive cipher, so messages
        // must be read in the order they were sent.
        return JsonNode.Parse(_rx!.DecryptWithAd([], Convert.FromBase64String((string)frame["data"]!)))!;
    }

    // --- connecting -----------------------------------------------------------------------------

    /// <summary>The KK handshake; from then on the PC's offers are answered and its candidates applied.</summary>
    public async Task ConnectKkAsync(byte[] pcPublic)
    {
        var hs = new HandshakeState(RemoteProtocol.ConnectProtocol, true, RemoteProtocol.Prologue, Static, pcPublic);
        // The first KK message carries the current Unix time in milliseconds.
        Send("kk1", hs.WriteMessage(JsonSerializer.SerializeToUtf8Bytes(new { ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() })));
        hs.ReadMessage(Convert.FromBase64String((string)(await NextFrameAsync("kk2"))["data"]!));
        (_tx, _rx) = hs.Split();

        // The signal handlers are connected before Play, so a data channel or pad the PC opens
        // right away is seen.
        _peer = new WebRtcPeer("phone", []);
        _peer.IceCandidate += (mline, candidate) => SendSecure(new SignalMessage("ice", null, candidate, mline));
        _token = WebRtcNative.Register(this);
        WebRtcNative.ConnectPtr(_peer.Bin, "on-data-channel", _token);
        WebRtcNative.ConnectPtr(_peer.Bin, "pad-added", _token);
        _peer.Play();
        // From here the signalling loop consumes _frames, and a NextFrameAsync call would compete
        // with it for frames.
        _ = Task.Run(SignallingLoopAsync);
    }

    private async Task SignallingLoopAsync()
    {
        await foreach (var frame in _frames.Reader.ReadAllAsync())
        {
            // Every frame is treated as encrypted; its type field is not checked.
            var message = JsonSerializer.Deserialize(_rx!.DecryptWithAd([], Convert.FromBase64String((string)frame["data"]!)),
                RemoteJson.Default.SignalMessage)!;
            if (message.Type == "offer")
                Answer(message.Sdp!, answer => SendSecure(new SignalMessage("answer", answer)));
            else if (message.Type == "ice" && !string.IsNullOrEmpty(message.Candidate))
                _peer!.AddIce(message.SdpMLineIndex!.Value, message.Candidate);
        }
    }

    /// <summary>Applies an offer and hands the answer's SDP to <paramref name="send"/>.</summary>
    private void Answer(string offer, Action<string> send)
    {
        // The steps chain through promises: set-remote-description with the offer, then
        // create-answer in its callback, then set-local-description and sending the answer's text.
        // Each outer object is released right after its emit.
        WebRtcNative.gst_sdp_message_new_from_text(offer, out var sdp);
        var description = WebRtcNative.gst_webrtc_session_description_new(1 /* offer */, sdp);
        var applied = WebRtcNative.NewPromise(_ =>
        {
            var created = WebRtcNative.NewPromise(reply =>
            {
                var answer = WebRtcNative.g_value_get_boxed(WebRtcNative.gst_structure_get_value(reply, "answer"));
                WebRtcNative.Emit(_peer!.Bin, "set-local-description", answer, null);
                send(WebRtcNative.TakeString(WebRtcNative.gst_sdp_message_as_text(Marshal.ReadIntPtr(answer, 8)))!);
            });
            WebRtcNative.Emit(_peer!.Bin, "create-answer", null, created);
            WebRtcNative.gst_mini_object_unref(created);
        });
        WebRtcNative.Emit(_peer!.Bin, "set-remote-description", description, applied);
        WebRtcNative.gst_webrtc_session_description_free(description);
        WebRtcNative.gst_mini_object_unref(applied);
    }

    /// <summary>
    /// Local candidates are forwarded by the IceCandidate handler set in ConnectKkAsync, so this
    /// callback does nothing.
    /// </summary>
    void WebRtcNative.ISignalTarget.OnIceCandidate(uint mline, string candidate) { }

    void WebRtcNative.ISignalTarget.OnSignal(string signal, nint arg)
    {
        // Only the channel labelled "rpc" is wrapped; any other data channel is ignored.
        if (signal == "on-data-channel" && WebRtcNative.GetStringProperty(arg, "label") == "rpc")
        {
            _rpc = new DataChannel("phone", arg, true, "rpc");
            _rpc.Message += OnRpcMessage;
            RpcOpen.TrySetResult();
        }
        else if (signal == "pad-added" && WebRtcNative.Name(arg).StartsWith("src"))
        {
            // Media reaches the phone's webrtcbin: a source pad appears for it, given a sink here.
            var sink = WebRtcNative.gst_parse_bin_from_description("fakesink sync=false", 1, out _);
            WebRtcNative.gst_bin_add(_peer!.Pipeline, sink);
            var pad = WebRtcNative.gst_element_get_static_pad(sink, "sink");
            WebRtcNative.gst_pad_link(arg, pad);
            WebRtcNative.gst_object_unref(pad);
            // A sink added to a pipeline that is already running must be brought up to the
            // pipeline's state before it can take data.
            WebRtcNative.gst_element_sync_state_with_parent(sink);
            RtpArrived.TrySetResult();
        }
    }

    // --- RPC ------------------------------------------------------------------------------------

    /// <summary>Calls a method and returns the PC's reply envelope.</summary>
    public async Task<JsonNode> CallAsync(string method, JsonObject? parameters = null)
    {
        // The ids share their counter with sdp.answer requests, so each is unique. The reply
        // source is stored before sending so that even a fast reply finds it.
        var id = Interlocked.Increment(ref _nextId);
        var reply = _calls[id] = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var request = new JsonObject { ["method"] = method, ["id"] = id };
        if (parameters is not null) request["params"] = parameters;
        SendRpc(request.ToJsonString());
        return await reply.Task.WaitAsync(Timeout);
    }

    /// <summary>
    /// Sends text as given, which lets a test send a malformed request.
    /// </summary>
    public void SendRpc(string text) => _rpc!.Send(text);

    private void OnRpcMessage(string text)
    {
        var message = JsonNode.Parse(text)!;
        // A message whose id matches a pending call completes that call. Otherwise an "sdp" event
        // is answered with an sdp.answer request, and replies to those match no pending call and
        // are dropped.
        if (message["id"] is { } id && _calls.TryRemove((long)id, out var call))
            call.TrySetResult(message);
        else if ((string?)message["event"] == "sdp")
            Answer((string)message["data"]!["sdp"]!, answer =>
                SendRpc(new JsonObject { ["method"] = "sdp.answer", ["id"] = Interlocked.Increment(ref _nextId), ["params"] = new JsonObject { ["sdp"] = answer } }.ToJsonString()));
    }

    // --- meeting point --------------------------------------------------------------------------

    private void Send(string type, byte[] data) =>
        _outbox.Writer.TryWrite(new JsonObject { ["type"] = type, ["data"] = Convert.ToBase64String(data) }.ToJsonString());

    /// <summary>
    /// Encrypts a signalling message with the send cipher and queues it as a "t" frame.
    /// </summary>
    private void SendSecure(SignalMessage message)
    {
        // The cipher's nonces must reach the PC in the order they were used.
        lock (_sendLock)
            Send("t", _tx!.EncryptWithAd([], JsonSerializer.SerializeToUtf8Bytes(message, RemoteJson.Default.SignalMessage)));
    }

    private async Task<JsonObject> NextFrameAsync(string type)
    {
        // The type check fails the test at once on any unexpected frame.
        var frame = await _frames.Reader.ReadAsync().AsTask().WaitAsync(Timeout);
        Assert.Equal(type, (string?)frame["type"]);
        return frame;
    }

    private async Task ReadLoopAsync()
    {
        var buffer = new byte[256 * 1024];
        try
        {
            while (true)
            {
                var count = 0;
                ValueWebSocketReceiveResult result;
                // Fragments of one message are gathered into the 256 KiB buffer until
                // EndOfMessage, then parsed as a single JSON object.
                do count += (result = await _ws.ReceiveAsync(buffer.AsMemory(count), default)).Count;
                while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                if (result.MessageType == WebSocketMessageType.Close) break;
                _frames.Writer.TryWrite(JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, count))!.AsObject());
            }
        }
        catch (WebSocketException) { }
        // Whether the socket closed or failed, the channel is completed so that its readers stop.
        _frames.Writer.TryComplete();
    }

    private async Task WriteLoopAsync()
    {
        await foreach (var text in _outbox.Reader.ReadAllAsync())
            await _ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
    }

    public ValueTask DisposeAsync()
    {
        // Completing the outbox ends the write loop. Signals are disconnected and the token
        // unregistered before the peer is disposed, then Abort closes the socket without a close
        // handshake.
        _outbox.Writer.TryComplete();
        _rpc?.Dispose();
        if (_token != 0) { WebRtcNative.DisconnectAll(_peer!.Bin, _token); WebRtcNative.Unregister(_token); }
        _peer?.Dispose();
        _ws.Abort();
        _ws.Dispose();
        return ValueTask.CompletedTask;
    }
}
