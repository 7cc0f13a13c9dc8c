/*
 * Runs RemoteAccessService end to end. InitializeAsync starts a MeetingPointRelay, builds the
 * service over a temp config folder with no STUN servers and a TestCameraHost, enables it, and
 * waits for the Connected state. DisposeAsync tears down the phones, the service and the relay in
 * that order, then deletes the folder. Phone connects a ScriptedPhone to the relay under the
 * service's installation id and keeps it for disposal. The private Until turns a service event
 * into a task, so a test subscribes before acting and cannot miss the change.
 */
using System.Text.Json.Nodes;
using MeetingPoint;
using RalteRex.Remote;
using RalteRex.Remote.Crypto;
using RalteRex.Remote.Sessions;
using RalteRex.Tests.CommonPlugins;
using RalteRex.Tests.Gstreamer;

namespace RalteRex.Tests.Remote;

/// <summary>
/// Remote access end to end on 127.0.0.1: the service behind the meeting point stand-in, a
/// scripted phone pairing, connecting over WebRTC and calling the RPC methods. Turning remote
/// access on and off sets EncodedVideoTap.KeepRecentGop for the whole process, so these run on
/// their own.
/// </summary>
[Collection(nameof(ProcessWideState))]
public sealed class RemoteAccessTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates an instance for each test, so each test gets its own folder for the identity
    /// and device files it reads back.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("remote-").FullName;
    /// <summary>
    /// Set in InitializeAsync. The null! only silences the nullability warning until then.
    /// </summary>
    private MeetingPointRelay _relay = null!;
    private RemoteAccessService _service = null!;
    private readonly List<ScriptedPhone> _phones = [];

    public async ValueTask InitializeAsync()
    {
        GstTestHost.EnsureStarted();
        _relay = await MeetingPointRelay.StartAsync();
        _service = new RemoteAccessService(
            new RemoteAccessOptions { ConfigDirectory = _dir, MeetingPoint = _relay.Address, StunServers = [] },
            new TestCameraHost());
        // Until is called before SetEnabled, so a state change raised while enabling is not
        // missed.
        var connected = Until(() => _service.State == MeetingPointState.Connected, h => _service.StateChanged += h);
        await _service.SetEnabled(true);
        await connected;
    }

    public async ValueTask DisposeAsync()
    {
        // Phones are disposed first, then the service they talk to, then the relay under both.
        foreach (var phone in _phones) await phone.DisposeAsync();
        await _service.DisposeAsync();
        await _relay.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task PairedPhoneShowsTheSameCodeAndIsStored()
    {
        // The link from StartPairing carries the PC's public key and the secret that this pairing
        // expects.
        var (pcPublic, secret) = ScriptedPhone.ReadPairingLink(_service.StartPairing().Link);
        var requested = new TaskCompletionSource<PairingRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        _service.PairingRequested += r => requested.TrySetResult(r);
        var phone = await Phone();

        phone.SendPair1(pcPublic, secret, "Test phone");
        var phoneCode = await phone.ReadPair2Async();
        var request = await requested.Task.WaitAsync(ScriptedPhone.Timeout);
        // The phone computes its code from its own handshake hash, and that code must equal the
        // one in the service's pairing request.
        Assert.Equal(request.Code, phoneCode);
        Assert.Matches("^[0-9]{6}$", phoneCode);
        // Accept lets the service send the encrypted "paired" message that the phone reads next.
        request.Accept();

        var result = await phone.ReadSecureAsync();
        Assert.Equal("paired", (string?)result["type"]);
        Assert.Equal("Test PC", (string?)result["name"]);
        // Accept stored exactly one device, named as in pair1 and keyed by the phone's static
        // public key.
        var device = Assert.Single(_service.Devices.All);
        Assert.Equal("Test phone", device.Name);
        Assert.Equal(phone.Static.Public, device.PublicKey);
        // The store survives a restart.
        Assert.Single(new RemoteDeviceStore(Path.Combine(_dir, "remote-devices.json")).All);
    }

    [Fact]
    public async Task WrongPairingSecretIsRefused()
    {
        var (pcPublic, secret) = ScriptedPhone.ReadPairingLink(_service.StartPairing().Link);
        var first = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _service.PairingRequested += r => first.TrySetResult(r.DeviceName);
        var phone = await Phone();

        // Frames of one connection are handled in order: the wrong secret first, then the right one,
        // which would find the pairing used up had the wrong one been taken.
        phone.SendPair1(pcPublic, new byte[32], "Intruder");
        phone.SendPair1(pcPublic, secret, "Test phone");

        // The first request seen carries the second pair1's name, so the mismatched secret raised
        // no request.
        Assert.Equal("Test phone", await first.Task.WaitAsync(ScriptedPhone.Timeout));
    }

    [Fact]
    public async Task ConnectedPhoneIsServedAndReceivesVideo()
    {
        var phone = await ConnectedPhone();

        var hello = await phone.CallAsync("hello", new JsonObject { ["codecs"] = new JsonArray("H264") });
        Assert.Equal("Test PC", (string?)hello["result"]!["name"]);
        var cameras = (await phone.CallAsync("cameras.list"))["result"]!.AsArray();
        var camera = Assert.Single(cameras)!;
        Assert.Equal(("Test camera", "H264", true), ((string?)camera["name"], (string?)camera["codec"], (bool)camera["supported"]!));

        // The "N" format writes the GUID as 32 hex digits without hyphens.
        var opened = await phone.CallAsync("stream.open", new JsonObject { ["cameraId"] = TestCameraHost.CameraId.ToString("N") });
        Assert.Null(opened["error"]);
        Assert.False(string.IsNullOrEmpty((string?)opened["result"]!["mid"]));
        // RtpArrived completes when a media source pad appears on the phone's webrtcbin, meaning
        // video really reached the phone.
        await phone.RtpArrived.Task.WaitAsync(ScriptedPhone.Timeout);
        Assert.Contains(_service.Viewers, v => v.CameraId == TestCameraHost.CameraId && v.Live);
    }

    [Fact]
    public async Task MalformedRequestClosesTheSession()
    {
        var phone = await ConnectedPhone();
        // A valid hello first shows the session works. A raw request with an extra field is then
        // sent, and the service must close the session in answer.
        Assert.NotNull((await phone.CallAsync("hello"))["result"]);

        var closed = Until(() => _service.Sessions.Count == 0, h => _service.SessionsChanged += h);
        phone.SendRpc("{\"method\":\"hello\",\"id\":2,\"unexpected\":true}");
        await closed;
    }

    [Fact]
    public async Task RevokeRemovesThePhoneAndEndsItsSession()
    {
        var phone = await Phone();
        // Registering the phone's key directly skips pairing, so the KK handshake that follows is
        // made with a known device.
        var device = _service.Devices.Add("Test phone", phone.Static.Public);
        var open = Until(() => _service.Sessions.Count == 1, h => _service.SessionsChanged += h);
        await phone.ConnectKkAsync(_service.Identity.NoiseStatic.Public);
        await open;

        var closed = Until(() => _service.Sessions.Count == 0, h => _service.SessionsChanged += h);
        // Revoking must both delete the stored device and end the open session.
        _service.Revoke(device.Id);
        await closed;
        Assert.Empty(_service.Devices.All);
    }

    [Fact]
    public void IdentityIsKeptInAFileOnlyTheUserReads()
    {
        var path = Path.Combine(_dir, "remote-identity.json");
        using var reloaded = RemoteIdentity.LoadOrCreate(path);

        // The same keys after a restart, so paired phones still find and trust this PC.
        Assert.Equal(_service.Identity.InstallationId, reloaded.InstallationId);
        Assert.Equal(_service.Identity.NoiseStatic.Public, reloaded.NoiseStatic.Public);
        // Only UserRead and UserWrite are set, which is file mode 0600.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
    }

    private async Task<ScriptedPhone> Phone()
    {
        var phone = await ScriptedPhone.ConnectAsync(_relay.Address, _service.Identity.InstallationId);
        _phones.Add(phone);
        return phone;
    }

    /// <summary>A paired phone connected over WebRTC, its rpc channel open and the session verified.</summary>
    private async Task<ScriptedPhone> ConnectedPhone()
    {
        var phone = await Phone();
        _service.Devices.Add("Test phone", phone.Static.Public);
        var verified = Until(() => _service.Sessions.Any(s => s.Connected), h => _service.SessionsChanged += h);
        await phone.ConnectKkAsync(_service.Identity.NoiseStatic.Public);
        await phone.RpcOpen.Task.WaitAsync(ScriptedPhone.Timeout);
        await verified;
        return phone;
    }

    /// <summary>Completes once <paramref name="done"/> holds, checked whenever the event fires.</summary>
    private static Task Until(Func<bool> done, Action<Action> subscribe)
    {
        // The handler stays subscribed for the service's lifetime. The extra check after
        // subscribing catches a condition that already held beforehand. The wait is bounded by
        // ScriptedPhone.Timeout.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(() => { if (done()) tcs.TrySetResult(); });
        if (done()) tcs.TrySetResult();
        return tcs.Task.WaitAsync(ScriptedPhone.Timeout);
    }
}
