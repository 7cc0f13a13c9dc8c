// Plain stand-in for the meeting point (the relay between a PC and its phones), on 127.0.0.1 only.
// A PC connects to /ws/pc/{installation id}, answers the challenge by signing it with its room key
// and is then told "ready"; a phone connects to /ws/phone/{installation id}. Every phone connection
// gets an id; the PC is told "open", each phone text frame reaches it as "m" and a phone leaving as
// "gone"; the PC's "m" frames go to that phone and its "close" ends that phone's connection.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MeetingPoint;

public sealed class MeetingPointRelay : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, Peer> _pcs = new();      // installation id -> its PC
    private readonly ConcurrentDictionary<string, Peer> _phones = new();   // connection id -> phone

    private MeetingPointRelay(WebApplication app) => _app = app;

    /// <summary>The address to give the PC as its meeting point (http on 127.0.0.1).</summary>
    public Uri Address { get; private set; } = null!;

    public static async Task<MeetingPointRelay> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var relay = new MeetingPointRelay(builder.Build());
        relay._app.UseWebSockets();
        relay._app.Map("/ws/pc/{id}", (HttpContext c, string id) => relay.PcAsync(c, id));
        relay._app.Map("/ws/phone/{id}", (HttpContext c, string id) => relay.PhoneAsync(c, id));
        await relay._app.StartAsync();
        relay.Address = new Uri(relay._app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First());
        return relay;
    }

    private async Task PcAsync(HttpContext context, string id)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        var pc = new Peer(await context.WebSockets.AcceptWebSocketAsync());
        var nonce = RandomNumberGenerator.GetBytes(32);
        await pc.SendAsync(new JsonObject { ["t"] = "challenge", ["n"] = Base64Url(nonce) }.ToJsonString());
        var auth = JsonNode.Parse(await pc.ReceiveAsync() ?? "null");
        if (!Verify(id, nonce, (string?)auth?["k"], (string?)auth?["s"]))
        {
            await pc.SendAsync(new JsonObject { ["t"] = "refused" }.ToJsonString());
            await pc.CloseAsync();
            return;
        }
        _pcs[id] = pc;
        await pc.SendAsync(new JsonObject { ["t"] = "ready" }.ToJsonString());
        while (await pc.ReceiveAsync() is { } text)
        {
            if (text == "ping") { await pc.SendAsync("pong"); continue; }
            var frame = JsonNode.Parse(text);
            if ((string?)frame?["c"] is not { } conn || !_phones.TryGetValue(conn, out var phone)) continue;
            if ((string?)frame["t"] == "m") await phone.SendAsync((string)frame["d"]!);
            else if ((string?)frame["t"] == "close") await phone.CloseAsync();
        }
        _pcs.TryRemove(new(id, pc));
    }

    private async Task PhoneAsync(HttpContext context, string id)
    {
        if (!context.WebSockets.IsWebSocketRequest || !_pcs.TryGetValue(id, out var pc)) { context.Response.StatusCode = 404; return; }
        var phone = new Peer(await context.WebSockets.AcceptWebSocketAsync());
        var conn = Guid.NewGuid().ToString("N");
        _phones[conn] = phone;
        await pc.SendAsync(new JsonObject { ["t"] = "open", ["c"] = conn }.ToJsonString());
        while (await phone.ReceiveAsync() is { } text)
            await pc.SendAsync(new JsonObject { ["t"] = "m", ["c"] = conn, ["d"] = text }.ToJsonString());
        _phones.TryRemove(conn, out _);
        await pc.SendAsync(new JsonObject { ["t"] = "gone", ["c"] = conn }.ToJsonString());
    }

    // The room key must hash to the installation id and must have signed the challenge.
    private static bool Verify(string id, byte[] nonce, string? key, string? signature)
    {
        if (key is null || signature is null) return false;
        var k = FromBase64Url(key);
        if (k.Length != 65 || Base64Url(SHA256.HashData(k)) != id) return false;
        using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = k[1..33], Y = k[33..] } });
        return ecdsa.VerifyData((byte[])[.. Encoding.UTF8.GetBytes($"RalteRex-meet/1\n{id}\n"), .. nonce], FromBase64Url(signature),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var peer in _pcs.Values.Concat(_phones.Values)) await peer.CloseAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>One WebSocket; sends are taken one at a time.</summary>
    private sealed class Peer(WebSocket socket)
    {
        private readonly SemaphoreSlim _send = new(1, 1);

        public async Task SendAsync(string text)
        {
            await _send.WaitAsync();
            try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
            finally { _send.Release(); }
        }

        /// <summary>One text message, or null once the socket is closed.</summary>
        public async Task<string?> ReceiveAsync()
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, default);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
                }
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { return null; }
        }

        public async Task CloseAsync()
        {
            await _send.WaitAsync();
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", default); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
            finally { _send.Release(); }
        }
    }
}
