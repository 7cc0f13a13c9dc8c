using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lib.Net.Http.WebPush;
using Lib.Net.Http.WebPush.Authentication;
using RalteRex.Remote.Crypto;

namespace RalteRex.Remote.Push;

/// <summary>
/// Sends a notification to a phone's browser push subscription: the payload encrypted as
/// aes128gcm, the request signed with the installation's VAPID key (Lib.Net.Http.WebPush does the
/// encryption and the delivery).
/// </summary>
public static class WebPush
{
    /// <summary>The push services a phone may name; any other endpoint is refused.</summary>
    private static readonly string[] PushHosts =
        ["fcm.googleapis.com", "push.services.mozilla.com", "notify.windows.com", "push.apple.com"];

    /// <summary>How long a VAPID token is valid; push services accept at most 24 hours.</summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(12);

    private static readonly PushServiceClient Client = new();

    /// <summary>
    /// The library insists on a private key, but every token comes from the identity's own key
    /// through <see cref="IdentityTokens"/>, so this one never signs anything.
    /// </summary>
    private static readonly string UnusedPrivateKey =
        RemoteProtocol.Base64Url(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportParameters(true).D);

    public static bool IsAllowedEndpoint(string endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && PushHosts.Any(h => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                              || uri.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));

    public static async Task<PushResult> SendAsync(PushSubscription push, object message, RemoteIdentity identity,
        string subject, TimeSpan ttl, CancellationToken ct)
    {
        var subscription = new Lib.Net.Http.WebPush.PushSubscription { Endpoint = push.Endpoint };
        subscription.SetKey(PushEncryptionKeyName.P256DH, RemoteProtocol.Base64Url(push.P256dh));
        subscription.SetKey(PushEncryptionKeyName.Auth, RemoteProtocol.Base64Url(push.Auth));
        using var vapid = new VapidAuthentication(RemoteProtocol.Base64Url(identity.PushPublicKey), UnusedPrivateKey)
        {
            TokenCache = new IdentityTokens(identity, subject),
        };
        try
        {
            await Client.RequestPushMessageDeliveryAsync(subscription,
                new PushMessage(JsonSerializer.Serialize(message)) { TimeToLive = (int)ttl.TotalSeconds },
                vapid, VapidAuthenticationScheme.Vapid, ct);
            return new PushResult(PushOutcome.Sent, "");
        }
        catch (PushServiceClientException e)
        {
            // 404 and 410 mean the subscription no longer exists; other refusals are the service's
            // verdict on this request, and a busy or failing service is a failure to retry later.
            var outcome = e.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone ? PushOutcome.Gone
                : (int)e.StatusCode is >= 400 and < 500 && e.StatusCode != HttpStatusCode.TooManyRequests ? PushOutcome.Rejected
                : PushOutcome.Failed;
            return new PushResult(outcome, $"{(int)e.StatusCode} {e.Message}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return new PushResult(PushOutcome.Failed, e.Message);
        }
    }

    /// <summary>A VAPID token (RFC 8292): an ES256 JWT naming the push service's origin.</summary>
    public static string Jwt(ECDsa key, string audience, string subject, DateTimeOffset expires)
    {
        var header = RemoteProtocol.Base64Url("{\"typ\":\"JWT\",\"alg\":\"ES256\"}"u8);
        var claims = RemoteProtocol.Base64Url(JsonSerializer.SerializeToUtf8Bytes(
            new Dictionary<string, object> { ["aud"] = audience, ["exp"] = expires.ToUnixTimeSeconds(), ["sub"] = subject }));
        var signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + claims), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return header + "." + claims + "." + RemoteProtocol.Base64Url(signature);
    }

    /// <summary>Hands the library a token signed by the identity for each push service origin.</summary>
    private sealed class IdentityTokens(RemoteIdentity identity, string subject) : IVapidTokenCache
    {
        public string Get(string audience) => identity.SignPushJwt(audience, subject, DateTimeOffset.UtcNow + TokenLifetime);

        public void Put(string audience, DateTimeOffset expiration, string token) { }
    }
}
