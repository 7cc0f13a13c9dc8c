using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalteRex.Gstreamer.Playbacks;
using RalteRex.Remote.Crypto;
using RalteRex.Remote.Push;
using RalteRex.Remote.Sessions;

namespace RalteRex.Remote;

// The phone-link feature: the 'CONNECT' toggle, the MeetingPointClient, paired devices, pairing
// state, and one PhoneSession per connected device (including two of the SAME paired device).
//
// Threading: MeetingPointClient raises its events on other threads, so the pairing state is
// guarded by _lock and the seen-handshake record by its own lock.
public sealed class RemoteAccessService : IAsyncDisposable
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    // How long the pairing QR code stays usable.
    private static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(5);

    // How long the confirmation code stays on screen waiting for the user's OK.
    private static readonly TimeSpan ConfirmTimeout = TimeSpan.FromSeconds(50);

    // How far a connection handshake's embedded clock may sit from this PC's clock before it is
    // refused, whether the difference comes from a replay or from a wrong clock.
    private static readonly TimeSpan ConnectClockSkew = TimeSpan.FromMinutes(15);

    private readonly RemoteAccessOptions _options;
    private readonly IRemoteCameraHost _host;
    private readonly Lock _lock = new();

    private MeetingPointClient? _meetingPoint;
    private byte[]? _pairingSecret;
    private DateTime _pairingExpires;
    private readonly ConcurrentDictionary<string, PhoneSession> _sessionsByConn = new();   // by meeting point connection
    private readonly ConcurrentDictionary<Guid, PhoneSession> _sessions = new();           // by session id
    private readonly ConcurrentDictionary<string, CipherState> _pairingTx = new();         // conn -> the pairing handshake's send cipher, while waiting for the user's OK
    private readonly Dictionary<string, DateTime> _seenHandshakes = new();                 // connection handshake fingerprint -> when it was accepted

    public RemoteIdentity Identity { get; }
    public RemoteDeviceStore Devices { get; }

    // Fired from several of the service's threads (the meeting point group, a pairing message's
    // thread) whenever the visible state changes.
    public event Action? StateChanged;
    public event Action<PairingRequest>? PairingRequested;      // a phone completed the handshake - the page asks the user to confirm the code
    public event Action<PairedDevice>? Paired;                  // the user confirmed that code
    public event Action? SessionsChanged;                       // a phone connected or dropped

    public RemoteAccessService(RemoteAccessOptions options, IRemoteCameraHost host)
    {
        _options = options;
        _host = host;
        Identity = RemoteIdentity.LoadOrCreate(Path.Combine(options.ConfigDirectory, "remote-identity.json"));
        Devices = new RemoteDeviceStore(Path.Combine(options.ConfigDirectory, "remote-devices.json"));
        Devices.Removed += OnDeviceRemoved;
    }

    public bool Enabled => _meetingPoint is not null;
    public MeetingPointState State => _meetingPoint?.State ?? MeetingPointState.Off;
    public string? LastError => _meetingPoint?.LastError;

    public IReadOnlyList<RemoteSessionInfo> Sessions
    {
        get
        {
            // Every session is listed, including ones not yet verified; Viewers counts only
            // verified ones.
            return [.. _sessions.Values.Select(s => new RemoteSessionInfo(s.Id, s.Device.Id, s.Device.Name, s.StartedAt, s.IsVerified))];
        }
    }

    // Every camera the directly connected sessions watch: one entry per session and camera, live
    // views first, then the grid cells.
    public IReadOnlyList<RemoteCameraViewer> Viewers
    {
        get
        {
            return [.. _sessions.Values
                .Where(s => s.IsVerified)
                .SelectMany(s => s.LiveCameraIds.Select(c => new RemoteCameraViewer(c, s.Device.Name, true))
                    .Concat(s.GridCameraIds.Select(c => new RemoteCameraViewer(c, s.Device.Name, false))))];
        }
    }

    // --- Enabling: the CONNECT toggle ------------------------------------------------------------

    public async Task SetEnabled(bool enabled)
    {
        if (enabled == Enabled)
            return;

        if (enabled)
        {
            var client = new MeetingPointClient(_options.MeetingPoint, Identity);
            client.StateChanged += () => StateChanged?.Invoke();
            client.DeviceMessage += OnDeviceMessage;
            client.DeviceGone += OnDeviceGone;
            _meetingPoint = client;

            // Hold back the most recent group of pictures, so a phone that subscribes to a stream
            // already running can start its decoder from a key frame.
            EncodedVideoTap.KeepRecentGop = true;

            Log.Info("[Remote] Enabled: meeting point {0}, {1} paired phone(s), at most {2} sessions, STUN {3}",
                _options.MeetingPoint.Host, Devices.All.Count, _options.MaxSessions, string.Join(", ", _options.StunServers));
            client.Start();
        }
        else
        {
            // _meetingPoint is cleared before anything is awaited, so Enabled reads false at once
            // and a second call to SetEnabled(false) returns early.
            MeetingPointClient? toClose;
            toClose = _meetingPoint;
            _meetingPoint = null;
            Log.Info("[Remote] Disabling: closing {0} session(s)", _sessions.Count);
            CancelPairing();
            await toClose!.DisposeAsync();
            foreach (var s in _sessions.Values)
                await s.CloseAsync("remote access turned off", "bye");
            // The key-frame hold is released only after every session is closed, so no closing
            // session loses it while it is still subscribed.
            EncodedVideoTap.KeepRecentGop = false;
        }
        StateChanged?.Invoke();
    }

    // --- Pairing ----------------------------------------------------------------------------------

    // Builds the QR code's contents and arms the pairing slot.
    public PairingOffer StartPairing()
    {
        byte[] secret;
        lock (_lock)
        {
            // Arming a new QR zeroes the previous secret, so only the most recent QR code can
            // pair.
            if (_pairingSecret is not null)
                CryptographicOperations.ZeroMemory(_pairingSecret);
            secret = RandomNumberGenerator.GetBytes(32);
            _pairingSecret = secret;
            _pairingExpires = DateTime.Now + PairingLifetime;

            var payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                v = 1,
                id = Identity.InstallationId,
                pub = RemoteProtocol.Base64Url(Identity.NoiseStatic.Public),
                secret = RemoteProtocol.Base64Url(secret),
            });
            var authority = _options.MeetingPoint.GetLeftPart(UriPartial.Authority);
            Log.Info("[Remote] Pairing started, QR valid until {0:HH:mm:ss}", _pairingExpires);
            // The pairing payload follows '#', so a browser that opens the link does not send the
            // secret to the server.
            return new PairingOffer(authority + "/#p=" + RemoteProtocol.Base64Url(payload), _pairingExpires);
        }
    }

    // The QR code expires five minutes after StartPairing; dismissing it, or refreshing the page,
    // should not leave the secret armed until then.
    public void CancelPairing()
    {
        lock (_lock)
        {
            if (_pairingSecret is null)
                return;
            CryptographicOperations.ZeroMemory(_pairingSecret);
            _pairingSecret = null;
            Log.Info("[Remote] Pairing cancelled");
        }
    }

    // --- Frame handling ---------------------------------------------------------------------------

    private void OnPair1(string conn, byte[] message)
    {
        HandshakeState hs;
        byte[] payload;
        lock (_lock)
        {
            if (_pairingSecret is null || DateTime.Now > _pairingExpires)
            {
                // The content of a failed attempt is not logged - only that one arrived and why it
                // was refused.
                Log.Info("[Remote] A pairing attempt arrived with no pairing in progress{0} - ignored",
                    _pairingSecret is null ? "" : " (the QR code expired)");
                return;
            }

            // The handshake runs under _lock so no other thread can zero or replace _pairingSecret
            // while it is in use as the pre-shared key.
            hs = new HandshakeState("Noise_IKpsk1_25519_AESGCM_SHA256", false, RemoteProtocol.Prologue,
                Identity.NoiseStatic, null, [_pairingSecret], null);
            try
            {
                payload = hs.ReadMessage(message);
            }
            catch (Exception e) when (IsHandshakeFailure(e))
            {
                Log.Info("[Remote] A pairing message failed authentication - ignored");
                return;
            }
            // One QR, one pairing: the secret has done its job.
            CryptographicOperations.ZeroMemory(_pairingSecret);
            _pairingSecret = null;
        }

        string? declaredName = null;
        try
        {
            if (JsonNode.Parse(payload)?["name"] is JsonValue v && v.TryGetValue<string>(out var n))
                declaredName = n;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
        }
        var name = CleanDeviceName(declaredName);
        var reply = hs.WriteMessage([]);
        var code = RemoteProtocol.ConfirmationCode(hs.HandshakeHash);
        var devicePublic = hs.RemoteStaticPublic;
        // The send cipher is kept so the accept or reject result can be encrypted once the user
        // answers; no receive cipher is kept, because only one message goes back.
        var txIfConfirmed = hs.Split().Send;                                    // the same cipher the phone already holds

        // The handshake authenticated the phone as "whoever knows the secret"; the confirmation code
        // the user compares ties the pairing to this particular phone.
        _pairingTx[conn] = txIfConfirmed;
        Log.Info("[Remote] Pairing handshake with '{0}' complete (conn {1}) - waiting for the user to confirm the code", name, Short(conn));
        Send(conn, new JsonObject { ["type"] = "pair2", ["data"] = Convert.ToBase64String(reply) });

        var request = new PairingRequest(name, code, DateTime.Now + ConfirmTimeout, accepted =>
        {
            // TryRemove makes the decision one-shot: a user answer, the timeout and OnDeviceGone
            // compete here, and only whichever removes the entry first acts.
            if (!_pairingTx.TryRemove(conn, out var tx))
                return;                                                          // this pairing was already decided
            if (accepted)
            {
                var device = Devices.Add(name, devicePublic);
                SendPairingResult(conn, tx, new JsonObject { ["type"] = "paired", ["name"] = _host.InstallationName });
                Log.Info("[Remote] Paired '{0}'", name);
                Paired?.Invoke(device);
            }
            else
            {
                // The reason is deliberately uniform: a rejection and a timeout look the same.
                SendPairingResult(conn, tx, new JsonObject { ["type"] = "rejected" });
                Log.Info("[Remote] Pairing of '{0}' was not confirmed (rejected or timed out)", name);
            }
        });

        // An unanswered request is rejected once the confirmation time is up.
        _ = Task.Delay(ConfirmTimeout).ContinueWith(_ => request.Reject(), TaskScheduler.Default);
        PairingRequested?.Invoke(request);
    }

    // Sends the pairing's outcome encrypted with the handshake's cipher, then drops the connection.
    private void SendPairingResult(string conn, CipherState cipher, JsonObject result)
    {
        var blob = cipher.EncryptWithAd([], Encoding.UTF8.GetBytes(result.ToJsonString()));
        Send(conn, new JsonObject { ["type"] = "t", ["data"] = Convert.ToBase64String(blob) });
        _meetingPoint?.CloseDevice(conn);
    }

    private void OnKk1(string conn, byte[] message)
    {
        // A second kk1 on a connection that already has a session would otherwise open a second
        // session over the same connection.
        if (_sessionsByConn.ContainsKey(conn))
        {
            Log.Debug("[Remote] Repeated connection handshake on conn {0} - ignored", Short(conn));
            return;
        }
        // A message shorter than one key cannot hold the ephemeral key the fingerprint is built
        // from, so it is dropped without a log line.
        if (message.Length < 32)
            return;
        // Two handshakes from one phone carry different ephemeral keys, so the first 32 bytes tell
        // them apart; a byte-for-byte resend carries the same key and so the same fingerprint.
        var fingerprint = Convert.ToHexString(message, 0, 32);   // the message leads with the sender's ephemeral key
        lock (_seenHandshakes)
        {
            // Entries older than twice the clock-skew window are pruned, which keeps the set bounded;
            // a handshake carrying a time that old is refused by the staleness test below anyway.
            foreach (var old in _seenHandshakes.Where(kv => DateTime.UtcNow - kv.Value > 2 * ConnectClockSkew).Select(kv => kv.Key).ToList())
                _seenHandshakes.Remove(old);
            if (_seenHandshakes.ContainsKey(fingerprint))
            {
                Log.Warn("[Remote] A replayed connection handshake arrived (conn {0}) - ignored", Short(conn));
                return;
            }
        }

        // The message names no sender, so each paired device's key is tried in turn; the first
        // device whose key reads the message is taken as the sender.
        foreach (var device in Devices.All)
        {
            var hs = new HandshakeState("Noise_KK_25519_AESGCM_SHA256", false, RemoteProtocol.Prologue,
                Identity.NoiseStatic, device.PublicKey, null, null);
            byte[] payload;
            try
            {
                payload = hs.ReadMessage(message);
            }
            catch (Exception e) when (IsHandshakeFailure(e))
            {
                continue;                    // not this device's public key; the next paired device may be
            }

            var sentAt = ConnectTime(payload);
            if (sentAt is { } handshakeAt)
            {
                // Refuse a connection whose own clock differs too much from this PC, whether the
                // difference is skew or a replay.
                var skew = DateTime.UtcNow - handshakeAt;
                // Duration() makes the test symmetric: a handshake dated 20 minutes ahead of this
                // PC is refused just like one dated 20 minutes behind.
                if (skew.Duration() > ConnectClockSkew)
                {
                    Log.Warn("[Remote] '{0}' connection handshake refused: dated {1:F0} min {2} this PC's clock (a replay, or the phone's clock is wrong)",
                        device.Name, skew.Duration().TotalMinutes, skew > TimeSpan.Zero ? "before" : "after");
                    return;
                }
            }
            else if (payload.Length != 0)
            {
                // Something sent one, but it is not shaped like what the phone sends - refused, not
                // waved through as if it had claimed nothing.
                Log.Warn("[Remote] '{0}' connection handshake with a malformed payload - ignored", device.Name);
                return;
            }
            else
            {
                // No time claimed (a phone that predates the check): only the 'already seen this
                // handshake' test above catches a replay, for as long as the handshake stays recorded.
                Log.Debug("[Remote] '{0}' connects with a phone app that sends no time (replays caught only since this PC started)",
                    device.Name);
            }
            // The fingerprint is recorded only after a paired device's key has read the message,
            // so forged or unmatched attempts never grow the set.
            lock (_seenHandshakes)
                _seenHandshakes[fingerprint] = DateTime.UtcNow;
            // The session limit is checked after the fingerprint is recorded, so a refused
            // handshake cannot simply be sent again to get in once a slot frees up.
            if (_sessions.Count >= _options.MaxSessions)
            {
                Log.Warn("[Remote] '{0}' connected but {1} sessions are already open - refused", device.Name, _options.MaxSessions);
                return;
            }
            var reply = hs.WriteMessage([]);
            var (send, receive) = hs.Split();
            Send(conn, new JsonObject { ["type"] = "kk2", ["data"] = Convert.ToBase64String(reply) });

            var deviceId = device.Id;
            var session = new PhoneSession(device, conn, send, receive, _host, _options.StunServers,
                frame => _meetingPoint?.Send(conn, frame), Identity.PushPublicKey,
                push => Devices.SetPush(deviceId, push));          // a re-subscribe after an endpoint change updates the device's token
            session.Closed += OnSessionClosed;
            session.Changed += _ => SessionsChanged?.Invoke();
            _sessionsByConn[conn] = session;
            _sessions[session.Id] = session;
            Devices.Touch(device.Id);
            Log.Info("[Remote] '{0}' connected (session {1}, conn {2}, {3} session(s) open)",
                device.Name, session.Tag, Short(conn), _sessions.Count);
            session.Start();
            SessionsChanged?.Invoke();
            return;
        }
        // Every paired device failed: a phone with a key this PC has no record of (unpaired here,
        // reinstalled), or a forgery.
        Log.Info("[Remote] A connection attempt (conn {0}) matched none of the {1} paired phone(s) - ignored", Short(conn), Devices.All.Count);
    }

    // One phone's session ended (it disconnected, or this PC kicked it out).
    private void OnSessionClosed(PhoneSession session, string reason)
    {
        _sessions.TryRemove(session.Id, out _);
        _sessionsByConn.TryRemove(session.Conn, out _);
        // Closing the relay connection here also covers sessions that end on their own, not only
        // ones closed from this PC.
        _meetingPoint?.CloseDevice(session.Conn);
        Log.Info("[Remote] Session {0} ('{1}') closed: {2}; {3} session(s) open", session.Tag, session.Device.Name, reason, _sessions.Count);
        SessionsChanged?.Invoke();
    }

    // The handshake's optional payload: a JSON object whose "ts" is the phone's clock in Unix
    // milliseconds. Null when the payload is empty, too long or not shaped like that.
    private static DateTime? ConnectTime(byte[] payload)
    {
        // Payloads longer than 256 bytes are not parsed at all, which limits the JSON work an
        // unauthenticated size can cause; the caller then refuses them as malformed.
        if (payload.Length == 0 || payload.Length > 256)
            return null;
        try
        {
            if (JsonNode.Parse(payload) is JsonObject o &&
                o["ts"] is JsonValue v && v.TryGetValue<long>(out var ms) &&
                ms > 0 && ms < 253402300800000L)
            {
                return DateTime.UnixEpoch.AddMilliseconds(ms);
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Anything a malformed or wrong-key Noise message can throw out of ReadMessage.
    private static bool IsHandshakeFailure(Exception e) =>
        e is CryptographicException or InvalidOperationException or ArgumentException;

    // Trims a device's self-declared name down to something safe to show, log and echo back.
    // The phone supplies this string and no cryptography has vouched for it: line and paragraph
    // separators, control, format, surrogate, private-use and unassigned characters count as
    // whitespace, any run of whitespace becomes one space, the name is capped at 40 characters,
    // and "Phone" stands in for an empty or absent name.
    internal static string CleanDeviceName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Phone";
        var sb = new System.Text.StringBuilder();
        var kept = 0;
        foreach (var rune in name.EnumerateRunes())
        {
            var category = System.Text.Rune.GetUnicodeCategory(rune);
            // LineSeparator through PrivateUse covers line and paragraph separators, control,
            // format, surrogate and private-use characters in the enum's order; reordering it
            // would change what is dropped.
            var isUnsafeControl = category
                is >= System.Globalization.UnicodeCategory.LineSeparator and <= System.Globalization.UnicodeCategory.PrivateUse
                or System.Globalization.UnicodeCategory.OtherNotAssigned;
            if (isUnsafeControl || System.Text.Rune.IsWhiteSpace(rune))
            {
                // Collapse any whitespace (including the characters treated as such) into a single space.
                if (sb.Length > 0 && sb[^1] != ' ')
                    sb.Append(' ');
                continue;
            }
            // The cap counts runes rather than UTF-16 chars, so 40 emoji are kept even though they
            // take 80 chars; collapsed spaces do not count toward it.
            if (++kept > 40)
                break;
            sb.Append(rune.ToString());
        }
        // Trim removes the single trailing space a name ending in whitespace or dropped characters
        // leaves behind.
        var cleaned = sb.ToString().Trim();
        return cleaned.Length == 0 ? "Phone" : cleaned;
    }

    // A frame from a phone, routed to its session: handshake steps, transport, meetings.
    private void OnDeviceMessage(string conn, string data)
    {
        RemoteTestHooks.DeviceFrame?.Invoke(data);
        string type;
        byte[] blob;
        try
        {
            // The frame must carry both a string "type" and a base64 "data"; anything else is
            // dropped before the switch.
            if (JsonNode.Parse(data) is not JsonObject o ||
                o["type"] is not JsonValue tv || !tv.TryGetValue<string>(out type!) ||
                o["data"] is not JsonValue dv || !dv.TryGetValue<string>(out var b64))
            {
                Log.Debug("[Remote] Malformed frame from conn {0} - dropped", Short(conn));
                return;
            }
            blob = Convert.FromBase64String(b64);
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            Log.Debug("[Remote] Malformed frame from conn {0} ({1}) - dropped", Short(conn), e.GetType().Name);
            return;
        }

        switch (type)
        {
            case "pair1":
                OnPair1(conn, blob);
                break;

            case "kk1":
                OnKk1(conn, blob);
                break;

            case "t":
                if (_sessionsByConn.TryGetValue(conn, out var session))
                    session.OnTransport(blob);
                else
                    Log.Debug("[Remote] Transport frame from conn {0} with no session - dropped", Short(conn));
                break;

            default:
                Log.Debug("[Remote] Unknown frame type '{0}' from conn {1} - dropped", type, Short(conn));
                break;
        }
    }

    // The meeting point dropped a phone: a pairing waiting for the user's OK is given up on, and a
    // session that has not connected directly yet is closed.
    private void OnDeviceGone(string conn)
    {
        // This drops a pending pairing, so a later user answer finds nothing in _pairingTx and
        // sends nothing.
        var wasPairing = _pairingTx.TryRemove(conn, out _);
        _sessionsByConn.TryGetValue(conn, out var sessionOnConn);
        Log.Info("[Remote] Phone left the meeting point (conn {0}{1})",
            Short(conn),
            sessionOnConn is not null ? ", session " + sessionOnConn.Tag + ", " + (sessionOnConn.IsVerified ? "already connected directly - kept" : "not connected yet - closing")
            : wasPairing ? ", while pairing" : "");
        // A session that is already verified keeps running after the phone leaves the meeting
        // point, because it no longer needs the relay; only its connection mapping is dropped.
        if (_sessionsByConn.TryRemove(conn, out var s) && !s.IsVerified)
            _ = s.CloseAsync("the phone left before connecting");
    }

    private void Send(string conn, JsonObject frame) => _meetingPoint?.Send(conn, frame.ToJsonString());

    // The first eight characters of a connection id, enough to tell connections apart in the log.
    internal static string Short(string conn) => conn.Length <= 8 ? conn : conn.Substring(0, 8);

    // --- Actions the local web UI can take --------------------------------------------------------

    // Ends one session at the user's request, from the local web UI: the phone is told why and the
    // event reaches the page through SessionsChanged like any other closing. Unknown ids are
    // answered here, so the page does not have to special-case a session that ended a moment ago.
    public Task Disconnect(Guid sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return Task.CompletedTask;
        Log.Info("[Remote] Disconnecting session {0} ('{1}') on the user's request", session.Tag, session.Device.Name);
        return session.CloseAsync("disconnected on the PC", "bye");
    }

    // Forgets a paired phone; its open sessions are closed through Devices.Removed.
    public void Revoke(Guid deviceId)
    {
        Log.Info("[Remote] Revoking paired phone {0}", deviceId);
        Devices.Remove(deviceId);
    }

    // --- Push notifications -----------------------------------------------------------------------

    public int PushDeviceCount => Devices.All.Count(d => d.Push is not null);

    // Sends one notification to every paired device that registered for push. Returns the outcome
    // per device; a device the push service no longer knows has its registration dropped.
    public async Task<IReadOnlyList<(string Device, PushResult Outcome)>> NotifyAsync(
        string title, string body, string tag, TimeSpan ttl, CancellationToken ct = default)
    {
        var subject = _options.MeetingPoint.GetLeftPart(UriPartial.Authority);
        var message = new { title, body, tag };
        var targets = Devices.All.Where(d => d.Push is not null).ToList();
        Log.Debug("[Remote] Notification '{0}' to {1} phone(s)", tag, targets.Count);
        var results = await Task.WhenAll(targets.Select(async d =>
        {
            var result = await WebPush.SendAsync(d.Push!, message, Identity, subject, ttl, ct);
            // A Gone result drops the device's push registration, so later notifications skip it
            // until the phone subscribes again.
            if (result.Outcome == PushOutcome.Gone)
                Devices.SetPush(d.Id, null);
            Log.Info("[Remote] notification to '{Device}': {Outcome} ({Detail})", d.Name, result.Outcome, result.Detail);
            return (d.Name, result);
        }));
        return results;
    }

    private void OnDeviceRemoved(PairedDevice device)
    {
        Log.Info("[Remote] Paired phone '{0}' removed", device.Name);
        // ToList takes a snapshot, because closing a session removes it from _sessions through
        // OnSessionClosed.
        foreach (var s in _sessions.Values.Where(s => s.Device.Id == device.Id).ToList())
            _ = s.CloseAsync("the phone was removed", "revoked");
    }

    public async ValueTask DisposeAsync()
    {
        // Disabling first closes the sessions and the meeting point while Identity is still
        // usable; Identity is disposed last.
        await SetEnabled(false);
        Identity.Dispose();
    }
}
