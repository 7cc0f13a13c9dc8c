/*
 * Holds this installation's long-lived keys: a Noise static key pair and two ECDSA keys, one for
 * signing room challenges and one for signing push JWTs. LoadOrCreate reads the JSON file if it
 * exists and unwraps each private key with Unprotect. Otherwise it generates all three keys and
 * persists them through Save. Save wraps the keys with Protect, which uses DPAPI for the current
 * user on Windows and plain Base64 elsewhere, then writes through a temp file and a rename.
 * RemoteProtocol supplies the handshake constants, the challenge context and the base64url
 * helpers.
 */
using System.Security.Cryptography;

namespace RalteRex.Remote.Crypto;

/// <summary>The pairing secret, DPAPI-protected on Windows, elsewhere in a file only the user can read. RalteRex runs per-user, which
/// is the boundary that matters; this is a file, not a service session.</summary>
public sealed class RemoteIdentity : IDisposable
{
    /// <summary>
    /// Passed as DPAPI entropy to both Protect and Unprotect, so it must stay fixed or existing
    /// files stop unprotecting.
    /// </summary>
    private static readonly byte[] Entropy = "RalteRex-remote-identity/1"u8.ToArray();

    private RemoteIdentity(KeyPair noiseStatic, ECDsa roomKey, ECDsa pushKey)
    {
        NoiseStatic = noiseStatic;
        _roomKey    = roomKey;
        _pushKey    = pushKey;
        // The public point is rebuilt in SEC1 uncompressed form, 0x04 then X then Y; for a P-256
        // key that is 1 + 32 + 32 = 65 bytes.
        var r = roomKey.ExportParameters(includePrivateParameters: false);
        RoomPublicKey   = [4, .. r.Q.X!, .. r.Q.Y!];
        // SHA-256 gives 32 bytes, whose Base64 is 44 characters with one '='; base64url strips
        // that, leaving a 43-character id tied to the room key.
        InstallationId  = RemoteProtocol.Base64Url(SHA256.HashData(RoomPublicKey));
        var p = pushKey.ExportParameters(includePrivateParameters: false);
        PushPublicKey   = [4, .. p.Q.X!, .. p.Q.Y!];
    }

    private readonly ECDsa _roomKey;
    private readonly ECDsa _pushKey;

    public KeyPair NoiseStatic { get; }

    /// <summary>SEC1 uncompressed, 65 bytes.</summary>
    public byte[] PushPublicKey { get; }

    public string SignPushJwt(string audience, string subject, DateTimeOffset expires)
        => Push.WebPush.Jwt(_pushKey, audience, subject, expires);

    /// <summary>SEC1 uncompressed; the installation id is derived from it.</summary>
    public byte[] RoomPublicKey   { get; }
    public string InstallationId { get; }

    /// <summary>
    /// The signed bytes are the context for this installation id followed by the nonce, so the
    /// signature is bound to this id; P1363 yields fixed-width r||s instead of DER.
    /// </summary>
    public byte[] SignRoomChallenge(byte[] nonce)
        => _roomKey.SignData([.. RemoteProtocol.RoomChallengeContext(InstallationId), .. nonce], HashAlgorithmName.SHA256,
                             DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public static RemoteIdentity LoadOrCreate(string path)
    {
        if (File.Exists(path))
        {
            var s = System.Text.Json.JsonSerializer.Deserialize<Stored>(File.ReadAllText(path))
                    ?? throw new System.IO.InvalidDataException($"{path} is empty");
            if (s.Version != 1) throw new System.IO.InvalidDataException($"{path}: unsupported version {s.Version}");
            var noiseStatic = KeyPair.FromPrivate(Unprotect(s.NoisePrivate));
            var roomKey     = ECDsa.Create();
            roomKey.ImportPkcs8PrivateKey(Unprotect(s.RoomPrivate), out _);
            // Creating on P-256 generates a key, so a file without a push key still ends up with
            // one; a stored key replaces it on import.
            var pushKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            if (s.PushPrivate is { Length: > 0 } pp) pushKey.ImportPkcs8PrivateKey(Unprotect(pp), out _);
            var id = new RemoteIdentity(noiseStatic, roomKey, pushKey);
            // The newly generated push key is written back so that later loads read the same key.
            if (s.PushPrivate is not { Length: > 0 }) id.Save(path);   // upgraded in place
            return id;
        }
        // No file yet: all three keys are new, and they are saved before returning.
        var fresh = new RemoteIdentity(KeyPair.Generate(), ECDsa.Create(ECCurve.NamedCurves.nistP256), ECDsa.Create(ECCurve.NamedCurves.nistP256));
        fresh.Save(path);
        return fresh;
    }

    private void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // These exports are plaintext private keys; the finally below zeroes them even if Protect
        // throws.
        var room = _roomKey.ExportPkcs8PrivateKey();
        var push = _pushKey.ExportPkcs8PrivateKey();
        Stored stored;
        try
        {
            stored = new Stored
            {
                Version      = 1,
                NoisePrivate = Protect(NoiseStatic.Private),
                RoomPrivate  = Protect(room),
                PushPrivate  = Protect(push),
            };
        }
        finally { CryptographicOperations.ZeroMemory(room); CryptographicOperations.ZeroMemory(push); }
        // A crash mid-write leaves the old file intact rather than a partial one.
        var tmp = path + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            // Without DPAPI the file itself is the protection: it is created readable by this user only.
            File.Delete(tmp);
            // The stale temp was deleted first because UnixCreateMode applies only when the file
            // is newly created, and FileMode.Create on an existing file keeps its old mode.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        using (var file = new FileStream(tmp, options))
            System.Text.Json.JsonSerializer.Serialize(file, stored, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// On Windows the bytes are DPAPI-wrapped for the current user before Base64, so only that user
    /// can unwrap them.
    /// </summary>
    private static string Protect(byte[] secret)
    {
        if (!OperatingSystem.IsWindows())
        {
            // No DPAPI here: Save keeps the file readable by this user only (mode 0600).
            return Convert.ToBase64String(secret);
        }
        return Convert.ToBase64String(ProtectedData.Protect(secret, Entropy, DataProtectionScope.CurrentUser));
    }

    private static byte[] Unprotect(string blob)
    {
        if (!OperatingSystem.IsWindows()) return Convert.FromBase64String(blob);
        // DPAPI throws CryptographicException for a blob protected under another user or with
        // different entropy.
        return ProtectedData.Unprotect(Convert.FromBase64String(blob), Entropy, DataProtectionScope.CurrentUser);
    }

    public void Dispose() { _roomKey.Dispose(); _pushKey.Dispose(); }

    private sealed class Stored
    {
        [System.Text.Json.Serialization.JsonPropertyName("v")]            public int    Version      { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("noisePrivate")] public string NoisePrivate { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("roomPrivate")]  public string RoomPrivate  { get; set; } = "";
        // Optional so a pre-push identity.json still loads; the key is generated on first save.
        [System.Text.Json.Serialization.JsonPropertyName("pushPrivate")]  public string? PushPrivate  { get; set; }
    }
}

public static class RemoteProtocol
{
    public const string PairProtocol = "Noise_IKpsk1_25519_AESGCM_SHA256";
    public const string ConnectProtocol = "Noise_KK_25519_AESGCM_SHA256";
    /// <summary>
    /// Noise mixes the prologue into the handshake hash, so both ends must use identical bytes or
    /// the handshake fails.
    /// </summary>
    public static readonly byte[] Prologue = System.Text.Encoding.UTF8.GetBytes("RalteRex-remote/1");

    /// <summary>Domain-separated so the same ECDSA key pair cannot be tricked into signing a
    /// broker challenge as if it were some other protocol's transcript.</summary>
    public static byte[] RoomChallengeContext(string installationId)
        => System.Text.Encoding.UTF8.GetBytes($"RalteRex-meet/1\n{installationId}\n");

    /// <summary>Six digits both sides derive from the already-authenticated handshake.</summary>
    public static string ConfirmationCode(byte[] handshakeHash)
        => (((handshakeHash[0] << 16) | (handshakeHash[1] << 8) | handshakeHash[2]) % 1_000_000).ToString("D6");

    public static string Base64Url(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores '=' padding to a multiple of four, for example 43 characters: 43 % 4 = 3, so (4
        // - 3) % 4 = 1 pad.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
