using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RalteRex.Remote.Native;
using NLog;

namespace RalteRex.Remote.WebRtc;

/// <summary>One WebRTC peer connection: a <c>webrtcbin</c> inside its own pipeline, with a
/// thread pumping its message bus.</summary>
internal sealed partial class WebRtcPeer : WebRtcNative.ISignalTarget, IDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private readonly nint _target;
    private readonly string _tag;
    private int _disposed;
    private bool _lossInstalled;

    public nint Pipeline { get; }
    public nint Bin { get; }
    public event Action<uint, string>? IceCandidate;
    public event Action<string, nint>? Error;

    /// <summary>Identity of this connection for the shared retransmission limiter — the
    /// pad probe context is a bare pointer with no room for a reference.</summary>
    private readonly nint _rtxId = (nint)Interlocked.Increment(ref _nextRtxId);
    private long _rtxDropped;
    private readonly HashSet<nint> _rtxLimited = [];
    private readonly Lock _rtxLock = new();
    private double _rtxTokens = InitialRtxBudget;
    private double _rtxPerSecond = InitialRtxBudget;
    private long _rtxLastTicks = System.Diagnostics.Stopwatch.GetTimestamp();
    /// <summary>Shared by every connection in the process, so the registry is behind a
    /// lock — the probe thread resolves the instance through it.</summary>
    private static readonly Dictionary<nint, WebRtcPeer> RtxPeers = [];
    private static long _nextRtxId;
    /// <summary>Caps the rate of upstream retransmission requests per connection with a
    /// token bucket refilled at <see cref="RtxBudgetPerSecond"/>; requests over the budget
    /// are dropped and counted in <see cref="RtxRequestsDropped"/>.</summary>
    private static readonly ProbeCallback RtxProbe = (_, info, ud) =>
    {
        WebRtcPeer? peer;
        // The probe runs on a streaming thread, so lookups share the lock used by registration and
        // Dispose.
        lock (RtxPeers)
            RtxPeers.TryGetValue(ud, out peer);
        // The peer is unknown once disposed or before LimitRetransmissions registers it; the event
        // passes unchanged.
        if (peer is null)
            return 1;
        var events = WebRtcNative.gst_pad_probe_info_get_event(info);
        var structure = events == 0 ? 0 : WebRtcNative.gst_event_get_structure(events);
        // Only retransmission requests spend the budget; every other upstream event passes
        // through.
        if (structure == 0 || WebRtcNative.gst_structure_has_name(structure, "GstRTPRetransmissionRequest") == 0)
            return 1;
        using (peer._rtxLock.EnterScope())
        {
            // Refill by elapsed time, capped at one second's budget: at 50/s, 0.1 s idle adds 5
            // tokens, and a long idle never banks more than 50.
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            var elapsed = (now - peer._rtxLastTicks) / (double)System.Diagnostics.Stopwatch.Frequency;
            peer._rtxLastTicks = now;
            peer._rtxTokens = Math.Min(peer._rtxPerSecond, peer._rtxTokens + elapsed * peer._rtxPerSecond);
            // A whole token is needed per request; fractional refills accumulate across calls
            // until one is available.
            if (peer._rtxTokens >= 1)
            {
                peer._rtxTokens--;
                return 1;
            }
        }
        // Counted outside the lock; only the drop path touches this counter, read atomically by
        // RtxRequestsDropped.
        Interlocked.Increment(ref peer._rtxDropped);
        // Returning 0 drops the upstream event, so the request never reaches rtprtxsend.
        return 0;
    };
    /// <summary>Starting retransmission-request budget per second for a new connection;
    /// per-peer, floored at 10/s, settable at runtime.</summary>
    private const double InitialRtxBudget = 50;
    /// <summary><c>GstWebRTCRTPTransceiverDirection</c> values.</summary>
    private const int DirectionInactive = 1, DirectionSendRecv = 4;

    public WebRtcPeer(string tag, IEnumerable<string> stunServers)
    {
        _tag = tag;
        // Only the first STUN server is passed; the rest are ignored.
        var firstStun = stunServers.FirstOrDefault();
        Log.Debug("[Remote] Session {0}: creating webrtcbin (STUN {1})", tag, firstStun ?? "none");
        var bin = WebRtcNative.gst_parse_launch(
            "webrtcbin name=w bundle-policy=max-bundle" + (firstStun is null ? "" : $" stun-server={firstStun}"),
            out var error);
        if (error != 0)
            throw new InvalidOperationException($"webrtcbin: {WebRtcNative.TakeGError(error)}");
        Pipeline = WebRtcNative.gst_pipeline_new($"remote-{tag}");
        WebRtcNative.gst_bin_add(Pipeline, bin);
        // The element is fetched by name from the pipeline, which returns a new reference released
        // in Dispose.
        Bin = WebRtcNative.gst_bin_get_by_name(Pipeline, "w");
        _target = WebRtcNative.Register(this);
        WebRtcNative.ConnectIce(Bin, _target);
        // The bus thread is a background thread, so it never keeps the process alive; Dispose ends
        // it.
        new Thread(BusLoop) { IsBackground = true, Name = $"remote-{tag}-bus" }.Start();
    }

    /// <summary>
    /// PLAYING starts ICE gathering and media flow.
    /// </summary>
    public void Play() => WebRtcNative.gst_element_set_state(Pipeline, 4); // GST_STATE_PLAYING

    /// <summary>
    /// The enum value indexes the array directly; the names follow the enum's order.
    /// </summary>
    public string ConnectionState =>
        new[] { "new", "connecting", "connected", "disconnected", "failed", "closed" }[
            WebRtcNative.GetEnumProperty(Bin, "connection-state", WebRtcNative.gst_webrtc_peer_connection_state_get_type())];

    public string IceConnectionState =>
        new[] { "new", "checking", "connected", "completed", "failed", "disconnected", "closed" }[
            WebRtcNative.GetEnumProperty(Bin, "ice-connection-state", WebRtcNative.gst_webrtc_ice_connection_state_get_type())];

    public string IceGatheringState =>
        new[] { "new", "gathering", "complete" }[
            WebRtcNative.GetEnumProperty(Bin, "ice-gathering-state", WebRtcNative.gst_webrtc_ice_gathering_state_get_type())];

    /// <summary>Opens a data channel with <c>webrtcbin</c>'s default options.</summary>
    public DataChannel CreateDataChannel(string label)
    {
        nint channel = WebRtcNative.Emit(Bin, "create-data-channel", label, null);
        return new DataChannel(_tag, channel, false, label);
    }

    public void AddIce(uint mline, string candidate)
        => WebRtcNative.Emit(Bin, "add-ice-candidate", mline, candidate);

    public Task<string> CreateOfferAsync()
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var promise = WebRtcNative.NewPromise(reply =>
        {
            try
            {
                var description = ReadDescription(reply, "offer");
                WebRtcNative.Emit(Bin, "set-local-description", description, null);
                // The SDP is read from the description struct at the offset of its sdp field.
                tcs.TrySetResult(WebRtcNative.TakeString(WebRtcNative.gst_sdp_message_as_text(
                    Marshal.ReadIntPtr(description, 8 /* GstWebRTCSessionDescription::sdp */))));
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
        });
        WebRtcNative.Emit(Bin, "create-offer", null, promise);
        // The signal holds its own reference to the promise, so ours is dropped right after
        // emitting.
        WebRtcNative.gst_mini_object_unref(promise);
        return tcs.Task;
    }

    /// <summary>Transport and codec counters for diagnostics, as the text form of the
    /// stats structure, or null when the reply is empty.</summary>
    public Task<string?> GetStatsAsync()
    {
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var promise = WebRtcNative.NewPromise(reply =>
            tcs.TrySetResult(reply == 0 ? null : WebRtcNative.TakeString(WebRtcNative.gst_structure_to_string(reply))));
        WebRtcNative.Emit(Bin, "get-stats", null, promise);
        WebRtcNative.gst_mini_object_unref(promise);
        return tcs.Task;
    }

    public Task SetRemoteAnswerAsync(string sdp)
    {
        // A nonzero result means the text did not parse as SDP, before any description is built.
        if (WebRtcNative.gst_sdp_message_new_from_text(sdp, out var message) != 0)
            throw new InvalidOperationException("bad SDP");
        const int Answer = 3; // GST_WEBRTC_SDP_TYPE_ANSWER
        var description = WebRtcNative.gst_webrtc_session_description_new(Answer, message);
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var promise = WebRtcNative.NewPromise(reply =>
        {
            // A reply without an error field, or an empty reply, counts as success.
            if (reply != 0 && WebRtcNative.gst_structure_get_value(reply, "error") is var error && error != 0)
                tcs.TrySetException(new InvalidOperationException(
                    $"set-remote-description: {WebRtcNative.GErrorMessage(WebRtcNative.g_value_get_boxed(error))}"));
            else
                tcs.TrySetResult();
        });
        WebRtcNative.Emit(Bin, "set-remote-description", description, promise);
        // The description is freed after emit; set-remote-description is given it for the duration
        // of the call.
        WebRtcNative.gst_webrtc_session_description_free(description);
        WebRtcNative.gst_mini_object_unref(promise);
        return tcs.Task;
    }

    private nint ReadDescription(nint reply, string field)
    {
        if (reply == 0)
            throw new InvalidOperationException($"{field}: empty promise reply");
        var value = WebRtcNative.gst_structure_get_value(reply, field);
        if (value != 0)
            return WebRtcNative.g_value_get_boxed(value);
        if (WebRtcNative.gst_structure_get_value(reply, "error") is var error && error != 0)
            throw new InvalidOperationException($"{field} failed: {WebRtcNative.GErrorMessage(WebRtcNative.g_value_get_boxed(error))}");
        throw new InvalidOperationException($"{field} failed: {WebRtcNative.TakeString(WebRtcNative.gst_structure_to_string(reply))}");
    }

    /// <summary>Checks the certificate the peer presented in DTLS against the
    /// <c>a=fingerprint</c> lines of its SDP. Returns whether it matched, or null when
    /// GStreamer did not expose the certificate.</summary>
    public (bool ok, string detail)? VerifyRemoteFingerprint(string remoteSdp)
    {
        var sctp = WebRtcNative.GetObjectProperty(Bin, "sctp-transport");
        if (sctp == 0)
            return null;
        var transport = WebRtcNative.GetObjectProperty(sctp, "transport");
        // Each object property is unreffed once its own child is fetched.
        WebRtcNative.g_object_unref(sctp);
        if (transport == 0)
            return null;
        var der = WebRtcNative.GetStringProperty(transport, "remote-certificate");
        WebRtcNative.g_object_unref(transport);
        if (string.IsNullOrEmpty(der))
            return null;
        var expected = FingerprintsIn(remoteSdp);
        using var cert = X509Certificate2.CreateFromPem(der);
        // Upper-case colon-separated hex, the same form FingerprintsIn produces after
        // ToUpperInvariant.
        var actual = string.Join(":", SHA256.HashData(cert.RawData).Select(b => b.ToString("X2")));
        // No fingerprint is a failure, never a pass, so an SDP without fingerprints cannot match.
        if (expected.Count == 0)
            return (false, "no sha-256 fingerprint in the remote SDP");
        // Every fingerprint in the SDP must equal the presented certificate's hash; one mismatch
        // fails.
        var matched = expected.All(e => e == actual);
        return (matched, matched ? "match" : "presented certificate does not match the SDP fingerprint");
    }

    /// <summary>Every <c>a=fingerprint:sha-256</c> the SDP offers — a multiplexed bundle
    /// may carry more than one. Compared as DER SHA-256.</summary>
    public static List<string> FingerprintsIn(string sdp)
        => FingerprintRegex().Matches(sdp)
            .Select(m => m.Groups[1].Value.ToUpperInvariant())
            .Distinct().ToList();

    /// <summary>
    /// Multiline anchors each attribute to its own line; trailing whitespace such as a carriage
    /// return is allowed.
    /// </summary>
    [GeneratedRegex("^a=fingerprint:sha-256 ([0-9A-Fa-f:]+)\\s*$", RegexOptions.Multiline)]
    private static partial Regex FingerprintRegex();

    public SendBranch AddSendBranch(string description)
    {
        var bin = WebRtcNative.gst_parse_bin_from_description(description, 1, out var error);
        if (error != 0)
            throw new InvalidOperationException(WebRtcNative.TakeGError(error));
        WebRtcNative.gst_bin_add(Pipeline, bin);
        var sink = WebRtcNative.gst_element_request_pad_simple(Bin, "sink_%u");
        var src = WebRtcNative.gst_element_get_static_pad(bin, "src");
        var pad = WebRtcNative.gst_pad_link(src, sink);
        if (pad != 0)
            throw new InvalidOperationException($"link to webrtcbin failed: {pad}");
        // After the link: the transceiver exists only then.
        var transceiver = WebRtcNative.GetObjectProperty(sink, "transceiver");
        if (transceiver != 0)
        {
            // RFC 4588: a lost packet is resent from a dedicated RTX stream, not by
            // retransmitting the media stream itself.
            WebRtcNative.g_object_set_int(transceiver, "do-nack", 1, 0);
            // Send-recv direction is set on every new branch; RemoveSendBranch sets it inactive
            // rather than dropping the m-line.
            WebRtcNative.g_object_set_int(transceiver, "direction", DirectionSendRecv, 0);
            WebRtcNative.gst_object_unref(transceiver);
        }
        // The branch bin is added after the pipeline may already be playing, so it must catch up
        // to the parent's state.
        WebRtcNative.gst_element_sync_state_with_parent(bin);
        if (RemoteTestHooks.PacketLoss > 0 || RemoteTestHooks.EmulateLink)
            _lossInstalled = _lossInstalled || InstallTestPacketLoss();
        return new SendBranch(bin, src, sink);
    }

    /// <summary>Cumulative retransmission counters summed over every <c>rtprtxsend</c>
    /// element, or null when there is none.</summary>
    public (uint requests, uint packets)? RetransmitStats()
    {
        var send = WebRtcNative.FindByFactory(Bin, "rtprtxsend");
        // No rtprtxsend exists until a send branch has been negotiated with retransmission.
        if (send.Count == 0)
            return null;
        try
        {
            uint requests = 0, packets = 0;
            foreach (var element in send)
            {
                // Sums are unsigned 32-bit and wrap on overflow.
                requests += WebRtcNative.GetUIntProperty(element, "num-rtx-requests");
                packets += WebRtcNative.GetUIntProperty(element, "num-rtx-packets");
            }
            return (requests, packets);
        }
        finally
        {
            send.ForEach(WebRtcNative.gst_object_unref);
        }
    }

    /// <summary>Retransmission requests refused because the per-second budget was spent.</summary>
    public long RtxRequestsDropped => Interlocked.Read(ref _rtxDropped);

    /// <summary>The retransmission-request budget, per second — adjustable while a session
    /// runs, never below 10.</summary>
    public double RtxBudgetPerSecond
    {
        get { using (_rtxLock.EnterScope()) return _rtxPerSecond; }
        set { using (_rtxLock.EnterScope()) _rtxPerSecond = Math.Max(10, value); }
    }

    /// <summary>Caps retransmission requests from the receiver at an acceptance budget —
    /// see <see cref="RtxProbe"/>. Must run after <see cref="AddSendBranch"/>, which is what
    /// creates <c>rtprtxsend</c>.</summary>
    public void LimitRetransmissions()
    {
        // Registered before probes are added so the first request already finds this instance;
        // re-registering is harmless.
        lock (RtxPeers)
            RtxPeers[_rtxId] = this;
        var send = WebRtcNative.FindByFactory(Bin, "rtprtxsend");
        try
        {
            foreach (var element in send)
            {
                // An element already probed is skipped, so calling this again after adding another
                // send branch adds probes only to new rtprtxsend elements.
                lock (_rtxLimited)
                    if (!_rtxLimited.Add(element))
                        continue;
                var pad = WebRtcNative.gst_element_get_static_pad(element, "src");
                if (pad != 0)
                {
                    WebRtcNative.gst_pad_add_probe(pad, 128, // GST_PAD_PROBE_TYPE_EVENT_UPSTREAM
                        Marshal.GetFunctionPointerForDelegate(RtxProbe), _rtxId, 0);
                    WebRtcNative.gst_object_unref(pad);
                }
            }
        }
        finally
        {
            send.ForEach(WebRtcNative.gst_object_unref);
        }
    }

    /// <summary>Test-only: puts the drop probe on every ICE send pad of this peer, so
    /// everything it transmits to the remote is subject to the emulated loss and link.</summary>
    private bool InstallTestPacketLoss()
    {
        var sinks = WebRtcNative.FindByFactory(Bin, "nicesink");
        try
        {
            foreach (var sink in sinks)
            {
                var pad = WebRtcNative.gst_element_get_static_pad(sink, "sink");
                // BUFFER | BUFFER_LIST: the ICE sink receives buffer lists as well as
                // single buffers.
                WebRtcNative.gst_pad_add_probe(pad, 48,
                    Marshal.GetFunctionPointerForDelegate(DropProbe), 0, 0);
                WebRtcNative.gst_object_unref(pad);
            }
            Log.Warn("[Remote] Session {0}: TEST network emulation (loss {1:P0}, link {2} kbit/s) on {3} sink(s)",
                _tag, RemoteTestHooks.PacketLoss, RemoteTestHooks.LinkKbps, sinks.Count);
            return sinks.Count > 0;
        }
        finally
        {
            sinks.ForEach(WebRtcNative.gst_object_unref);
        }
    }

    /// <summary>Which negotiated media (mid) a send branch carries.</summary>
    public string? MidOf(SendBranch branch)
    {
        var transceiver = WebRtcNative.GetObjectProperty(branch.Sink, "transceiver");
        if (transceiver == 0)
            return null;
        try
        {
            return WebRtcNative.GetStringProperty(transceiver, "mid");
        }
        finally
        {
            WebRtcNative.gst_object_unref(transceiver);
        }
    }

    public void RemoveSendBranch(SendBranch branch)
    {
        var transceiver = WebRtcNative.GetObjectProperty(branch.Sink, "transceiver");
        if (transceiver != 0)
        {
            // Set inactive before teardown so the negotiated m-line is kept but carries no media.
            WebRtcNative.g_object_set_int(transceiver, "direction", DirectionInactive, 0);
            WebRtcNative.gst_object_unref(transceiver);
        }
        // The branch stops before unlinking, so no buffer is pushed into a pad being released.
        WebRtcNative.gst_element_set_state(branch.Bin, 1); // GST_STATE_NULL
        WebRtcNative.gst_pad_unlink(branch.Src, branch.Sink);
        // The request pad is released back to webrtcbin; the reference taken at request time is
        // dropped after.
        WebRtcNative.gst_element_release_request_pad(Bin, branch.Sink);
        WebRtcNative.gst_object_unref(branch.Sink);
        WebRtcNative.gst_object_unref(branch.Src);
        WebRtcNative.gst_bin_remove(Pipeline, branch.Bin);
    }

    void WebRtcNative.ISignalTarget.OnIceCandidate(uint mline, string candidate)
        => IceCandidate?.Invoke(mline, candidate);

    void WebRtcNative.ISignalTarget.OnSignal(string signal, nint arg) { }

    private void BusLoop()
    {
        var bus = WebRtcNative.gst_element_get_bus(Pipeline);
        try
        {
            while (Volatile.Read(ref _disposed) == 0)
            {
                // Times out every 200 ms so the loop rechecks the dispose flag; a null message is
                // only that timeout.
                var message = WebRtcNative.gst_bus_timed_pop_filtered(bus, 200_000_000, 6 /* error | warning */);
                if (message == 0)
                    continue;
                var type = Marshal.ReadInt32(message, 64);   // GstMessage::type
                var source = Marshal.ReadIntPtr(message, 80); // GstMessage::src
                nint error, debug;
                if (type == 2)
                    WebRtcNative.gst_message_parse_error(message, out error, out debug);
                else
                    WebRtcNative.gst_message_parse_warning(message, out error, out debug);
                var detail = (source == 0 ? "?" : WebRtcNative.Name(source)) + ": " + WebRtcNative.TakeGError(error);
                var debugText = WebRtcNative.TakeString(debug);
                // The error and debug strings are taken before the message is released.
                WebRtcNative.gst_mini_object_unref(message);
                if (type == 2)
                {
                    if (!string.IsNullOrEmpty(debugText))
                        Log.Debug("[Remote] Session {0}: error detail: {1}", _tag, debugText);
                    Log.Warn("[Remote] Session {0}: pipeline error from {1}", _tag, detail);
                    // The source pointer is still compared as an address after release, to find
                    // which branch failed.
                    Error?.Invoke(detail, BranchOf(source));
                }
                else
                {
                    Log.Debug("[Remote] Session {0}: warning from {1} ({2})", _tag, detail, debugText);
                }
            }
        }
        finally
        {
            WebRtcNative.gst_object_unref(bus);
        }
    }

    /// <summary>The send branch a pipeline element belongs to, or 0 for the <c>webrtcbin</c>
    /// itself — errors name the deepest failing element, and only a branch can be re-attached
    /// in place.</summary>
    private nint BranchOf(nint element)
    {
        if (element == 0)
            return 0;
        var current = WebRtcNative.gst_object_ref(element);
        while (true)
        {
            var parent = WebRtcNative.gst_object_get_parent(current);
            // An element detached from the pipeline belongs to no branch.
            if (parent == 0)
            {
                WebRtcNative.gst_object_unref(current);
                return 0;
            }
            // The child directly under the pipeline is either the webrtcbin or a send branch bin.
            if (parent == Pipeline)
            {
                WebRtcNative.gst_object_unref(parent);
                WebRtcNative.gst_object_unref(current);
                // current was unreffed above but is only compared as an address; the pipeline
                // still holds it as a child.
                return current != Bin ? current : 0;
            }
            WebRtcNative.gst_object_unref(current);
            current = parent;
        }
    }

    public void Dispose()
    {
        // Only the first call tears down; this flag also stops the bus loop within one 200 ms pop
        // timeout.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // The pipeline goes to NULL before signals are disconnected so no streaming thread
        // delivers callbacks afterwards.
        WebRtcNative.gst_element_set_state(Pipeline, 1); // GST_STATE_NULL
        // Removed from the registry so a probe that fires late passes events rather than touching
        // a disposed instance.
        lock (RtxPeers)
            RtxPeers.Remove(_rtxId);
        WebRtcNative.DisconnectAll(Bin, _target);
        WebRtcNative.Unregister(_target);
        WebRtcNative.gst_object_unref(Bin);
        WebRtcNative.gst_object_unref(Pipeline);
    }

    // --- TEST-ONLY network emulation (see RemoteTestHooks). ------------------------

    /// <summary>Loss and link emulation are process-global knobs, so every connection shares
    /// one queue model — they are drop probes on each peer's own send path.</summary>
    private static double _linkFreeAt;
    private static readonly Lock LinkLock = new();

    private static readonly ProbeCallback DropProbe = (_, info, _) =>
    {
        // Random loss is applied before the link model, so dropped packets use no link time.
        if (Random.Shared.NextDouble() < RemoteTestHooks.PacketLoss)
            return 0; // GST_PAD_PROBE_DROP
        var kbps = RemoteTestHooks.LinkKbps;
        if (kbps <= 0)
            return 1; // OK
        // The first field of the probe info is its type; bit 16 marks a single buffer, otherwise a
        // buffer list.
        var type = Marshal.ReadInt32(info);
        var size = (type & 16) != 0
            ? (long)WebRtcNative.gst_buffer_get_size(WebRtcNative.gst_pad_probe_info_get_buffer(info))
            : (long)WebRtcNative.gst_buffer_list_calculate_size(WebRtcNative.gst_pad_probe_info_get_buffer_list(info));
        if ((type & 16) != 0)
        {
            var name = "?";
            ushort first;
            // Only single buffers are classified; lists are counted under one key.
            if ((nint)WebRtcNative.gst_buffer_extract(WebRtcNative.gst_pad_probe_info_get_buffer(info), 0, out first, 2) == 2)
            {
                var b0 = (byte)(first & 0xFF);
                var b1 = (byte)(first >> 8);
                // RFC 7983 demultiplexing by the first byte; for RTP/RTCP the second byte
                // tells RTCP from the RTP payload type.
                name = b0 < 4 ? "stun"
                    : b0 is >= 20 and <= 63 ? "dtls/sctp"
                    : b0 is >= 128 and <= 191 ? (b1 is >= 192 and <= 223 ? "rtcp" : $"rtp pt {b1 & 127}")
                    : $"other {b0}";
            }
            RemoteTestHooks.LinkTraffic.AddOrUpdate(name, (1L, size), (_, v) => (v.Packets + 1, v.Bytes + size));
        }
        else
        {
            RemoteTestHooks.LinkTraffic.AddOrUpdate("list", (1L, size), (_, v) => (v.Packets + 1, v.Bytes + size));
        }
        lock (LinkLock)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;
            // The packet starts sending when the link is free, or now if idle.
            var start = Math.Max(now, _linkFreeAt);
            // Tail drop once the backlog exceeds the queue limit, e.g. 50 ms queue with the link
            // busy 60 ms ahead.
            if (start - now > RemoteTestHooks.LinkQueueMs / 1000.0)
            {
                // Incremented under LinkLock, which every connection's probe shares.
                RemoteTestHooks.LinkDropped++;
                return 0; // queue overflow: tail drop
            }
            // Serialization time: 1250 bytes at 1000 kbit/s adds 10 ms of link occupancy.
            _linkFreeAt = start + size * 8.0 / (kbps * 1000.0);
            return 1; // OK
        }
    };

    /// <summary>A <c>GstPadProbeCallback</c>; returns a <c>GstPadProbeReturn</c>.</summary>
    private delegate int ProbeCallback(nint pad, nint info, nint ud);
}

internal sealed record SendBranch(nint Bin, nint Src, nint Sink)
{
    public nint GetElement(string name) => WebRtcNative.gst_bin_get_by_name(Bin, name);
}
