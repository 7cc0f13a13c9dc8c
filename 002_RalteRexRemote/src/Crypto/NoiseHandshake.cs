/*
 * Implements a Noise handshake over X25519, AES-GCM and SHA-256. HandshakeState parses a protocol
 * name into per-message token lists and walks one list for each WriteMessage or ReadMessage call.
 * It drives a SymmetricState, which folds keys, DH outputs and payloads into a running hash H and
 * a chaining key. SymmetricState encrypts through a CipherState that passes data through unchanged
 * until the first key is mixed in. Messages must alternate, with the initiator writing first; once
 * the last message is processed, Split derives the two transport CipherStates.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace RalteRex.Remote.Crypto;

/// X25519 keypair.
public sealed class KeyPair
{
    public required byte[] Private { get; init; }
    public required byte[] Public { get; init; }

    /// <summary>
    /// Draws a fresh random private key and derives its 32-byte public key from it.
    /// </summary>
    public static KeyPair Generate()
    {
        var priv = new X25519PrivateKeyParameters(new SecureRandom());
        return new KeyPair { Private = priv.GetEncoded(), Public = priv.GeneratePublicKey().GetEncoded() };
    }

    /// <summary>
    /// Recomputes the public half from a stored private key, so only the private bytes need
    /// persisting.
    /// </summary>
    public static KeyPair FromPrivate(byte[] priv) => new()
    {
        Private = priv,
        Public = new X25519PrivateKeyParameters(priv).GeneratePublicKey().GetEncoded(),
    };

    /// <summary>
    /// Computes the 32-byte X25519 shared secret; both sides get the same bytes from their own
    /// private key and the peer's public key.
    /// </summary>
    public byte[] Dh(byte[] remotePublic)
    {
        var agree = new X25519Agreement();
        agree.Init(new X25519PrivateKeyParameters(Private));
        var output = new byte[32];
        agree.CalculateAgreement(new X25519PublicKeyParameters(remotePublic), output, 0);
        return output;
    }
}

/// One half of the CipherState pair — key and 64-bit big-endian nonce, no-op until a key exists.
public sealed class CipherState
{
    /// <summary>
    /// Null until InitializeKey; while null, both Encrypt and Decrypt return their input unchanged.
    /// </summary>
    private byte[]? _k;
    /// <summary>
    /// Per-key message counter, reset to zero on every InitializeKey and advanced once per
    /// successful operation.
    /// </summary>
    private ulong _n;

    public bool HasKey => _k is not null;

    public void InitializeKey(byte[] key) { _k = key; _n = 0; }

    private byte[] Nonce()
    {
        // ulong.MaxValue is never used as a nonce, so a key stops working after 2^64−1 messages
        // instead of wrapping and reusing a nonce.
        if (_n == ulong.MaxValue) throw new CryptographicException("nonce exhausted");
        // The 12-byte AES-GCM nonce is four zero bytes followed by the counter in big-endian; n =
        // 1 gives eleven zero bytes then 0x01.
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), _n);
        return nonce;
    }

    public byte[] EncryptWithAd(byte[] ad, byte[] plaintext)
    {
        if (_k is null) return plaintext;
        using var aes = new AesGcm(_k, 16);
        var output = new byte[plaintext.Length + 16];
        // Ciphertext and the 16-byte tag share one buffer, tag last, so every output is 16 bytes
        // longer than the plaintext.
        aes.Encrypt(Nonce(), plaintext, output.AsSpan(0, plaintext.Length), output.AsSpan(plaintext.Length), ad);
        // The counter advances only after encryption succeeds.
        _n++;
        return output;
    }

    public byte[] DecryptWithAd(byte[] ad, byte[] ciphertext)
    {
        if (_k is null) return ciphertext;
        // Anything shorter than a bare tag cannot be valid; if the tag fails to verify, Decrypt
        // throws before the counter advances.
        if (ciphertext.Length < 16) throw new CryptographicException("ciphertext too short");
        using var aes = new AesGcm(_k, 16);
        var output = new byte[ciphertext.Length - 16];
        aes.Decrypt(Nonce(), ciphertext.AsSpan(0, output.Length), ciphertext.AsSpan(output.Length), output, ad);
        _n++;
        return output;
    }
}

/// Names longer than a hash output are hashed down; shorter ones are zero-padded.
public sealed class SymmetricState
{
    public byte[] H { get; private set; }

    private byte[] _ck;
    private readonly CipherState _cs = new();

    public SymmetricState(string protocolName)
    {
        var name = Encoding.ASCII.GetBytes(protocolName);
        // A 20-byte name becomes those 20 bytes plus 12 zero bytes; a 40-byte name becomes its
        // SHA-256 digest. Either way H starts at 32 bytes.
        H = name.Length <= 32 ? [.. name, .. new byte[32 - name.Length]] : SHA256.HashData(name);
        // The chaining key starts equal to the initial hash; MixKey later replaces the reference
        // rather than mutating it.
        _ck = H;
    }

    public bool HasKey => _cs.HasKey;

    /// <summary>
    /// This is HKDF built from HMAC-SHA256: extract a temporary key from the chaining key and
    /// input, then chain expansions with counter bytes 1, 2 and 3. Any count other than 2 yields
    /// three outputs.
    /// </summary>
    private static byte[][] Hkdf(byte[] chainingKey, byte[] ikm, int outputs)
    {
        var tempKey = HMACSHA256.HashData(chainingKey, ikm);
        var output1 = HMACSHA256.HashData(tempKey.AsSpan(), [0x01]);
        var output2 = HMACSHA256.HashData(tempKey.AsSpan(), [.. output1, 0x02]);
        if (outputs == 2) return [output1, output2];
        var output3 = HMACSHA256.HashData(tempKey.AsSpan(), [.. output2, 0x03]);
        return [output1, output2, output3];
    }

    /// <summary>
    /// Output 1 becomes the new chaining key and output 2 becomes the cipher key, which resets the
    /// nonce to zero.
    /// </summary>
    public void MixKey(byte[] ikm)
    {
        var keys = Hkdf(_ck, ikm, 2);
        _ck = keys[0];
        _cs.InitializeKey(keys[1]);
    }

    /// <summary>
    /// H = SHA256(H || data); every hashed item therefore depends on everything hashed before it.
    /// </summary>
    public void MixHash(byte[] data) => H = SHA256.HashData([.. H, .. data]);

    /// <summary>
    /// Used for pre-shared keys: a middle HKDF output goes into H, so the PSK also binds the
    /// transcript.
    /// </summary>
    public void MixKeyAndHash(byte[] ikm)
    {
        var keys = Hkdf(_ck, ikm, 3);
        _ck = keys[0];
        MixHash(keys[1]);
        _cs.InitializeKey(keys[2]);
    }

    /// <summary>
    /// The current H is the associated data, and the hash then absorbs the ciphertext rather than
    /// the plaintext, so both sides update H identically.
    /// </summary>
    public byte[] EncryptAndHash(byte[] plaintext)
    {
        var output = _cs.EncryptWithAd(H, plaintext);
        MixHash(output);
        return output;
    }

    public byte[] DecryptAndHash(byte[] ciphertext)
    {
        var plaintext = _cs.DecryptWithAd(H, ciphertext);
        MixHash(ciphertext);
        return plaintext;
    }

    /// <summary>
    /// Expands the final chaining key with empty input; the first key is for initiator-to-responder
    /// traffic and the second for the reverse direction.
    /// </summary>
    public (CipherState Client, CipherState Server) Split()
    {
        var keys = Hkdf(_ck, [], 2);
        var c1 = new CipherState(); c1.InitializeKey(keys[0]);
        var c2 = new CipherState(); c2.InitializeKey(keys[1]);
        return (c1, c2);
    }
}

/// Runs the one-way and interactive base patterns, with optional psk modifiers.
public sealed class HandshakeState
{
    public const string Suffix = "_25519_AESGCM_SHA256";

    private readonly SymmetricState _ss;
    private readonly bool _initiator;
    private readonly string[][] _messages;
    private readonly bool _pskMode;
    private readonly Queue<byte[]> _psks;

    private KeyPair? _s, _e;
    private byte[]? _rs, _re;
    private int _index;

    public bool IsOneWay { get; }
    public bool IsComplete => _index >= _messages.Length;
    public byte[] HandshakeHash => _ss.H;
    public byte[]? RemoteStaticPublic => _rs;

    public HandshakeState(string protocolName, bool initiator, byte[] prologue,
        KeyPair? s, byte[]? remoteStatic,
        IEnumerable<byte[]>? psks = null, KeyPair? fixedEphemeral = null)
    {
        // Accepts names such as Noise_XX_25519_AESGCM_SHA256 or
        // Noise_NNpsk0+psk2_25519_AESGCM_SHA256; the pattern letters must also be a key of
        // Patterns.
        var match = Regex.Match(protocolName, "^Noise_([NKXI]{1,2})((?:psk\\d)(?:\\+psk\\d)*)?" +
            Regex.Escape(Suffix) + "$");
        if (!match.Success || !Patterns.TryGetValue(match.Groups[1].Value, out var pattern))
            throw new NotSupportedException(protocolName);

        // Copies each token array into a list so psk tokens can be inserted without touching the
        // shared static pattern table.
        var tokens = pattern.Messages.Select(m => m.ToList()).ToList<List<string>>();
        if (match.Groups[2].Success)
            foreach (var psk in match.Groups[2].Value.Split('+'))
            {
                // Only the digit after "psk" is read. psk0 goes at the start of the first message;
                // pskN is appended to message N, so XXpsk3 makes the third message s, se, psk.
                int n = psk[3] - '0';
                if (n == 0) tokens[0].Insert(0, "psk");
                else tokens[n - 1].Add("psk");
            }
        _messages = [.. tokens.Select(m => m.ToArray())];
        // With any psk modifier, every e token also calls MixKey, as the write and read paths
        // below show.
        _pskMode = match.Groups[2].Success;
        // PSKs are consumed in the order their tokens appear across the handshake; a psk token
        // with an empty queue throws.
        _psks = new Queue<byte[]>(psks ?? []);

        IsOneWay = _messages.Length == 1;
        _initiator = initiator;
        _s = s; _e = fixedEphemeral; _rs = remoteStatic;
        _ss = new SymmetricState(protocolName);
        _ss.MixHash(prologue);
        // Pre-message static keys are hashed initiator first, then responder, so both sides reach
        // the same H; a key the pattern needs but that was not supplied throws here.
        if (pattern.InitiatorPreS) _ss.MixHash(initiator ? Need(_s).Public : Need(_rs));
        if (pattern.ResponderPreS) _ss.MixHash(initiator ? Need(_rs) : Need(_s).Public);
    }

    private static T Need<T>(T? v) where T : class => v ?? throw new InvalidOperationException("missing key for this pattern");

    /// <summary>
    /// Parsed as (_index is even) == _initiator: the initiator writes messages 0, 2, …, and the
    /// responder writes 1, 3, ….
    /// </summary>
    private bool MyTurn => _index % 2 == 0 == _initiator;

    public byte[] WriteMessage(byte[] payload)
    {
        if (IsComplete || !MyTurn) throw new InvalidOperationException("not our turn");
        var output = new List<byte>();
        foreach (var token in _messages[_index])
        {
            switch (token)
            {
                case "e":
                    // A fixed ephemeral passed to the constructor is used instead of generating
                    // one.
                    _e ??= KeyPair.Generate();
                    output.AddRange(_e.Public);
                    _ss.MixHash(_e.Public);
                    if (_pskMode) _ss.MixKey(_e.Public);
                    break;
                case "s":
                    // Before any DH this writes the raw 32-byte key; afterwards it writes 48 bytes
                    // of ciphertext and tag.
                    output.AddRange(_ss.EncryptAndHash(Need(_s).Public));
                    break;
                case "psk":
                    _ss.MixKeyAndHash(_psks.Dequeue());
                    break;
                default:
                    // Any other token is a DH pair; the result becomes new key material, so later
                    // s tokens and the payload are encrypted.
                    _ss.MixKey(Dh(token));
                    break;
            }
        }
        // The payload always ends the message, encrypted once a key exists and in the clear before
        // that.
        output.AddRange(_ss.EncryptAndHash(payload));
        _index++;
        return output.ToArray();
    }

    public byte[] ReadMessage(byte[] message)
    {
        if (IsComplete || MyTurn) throw new InvalidOperationException("not their turn");
        int pos = 0;
        foreach (var token in _messages[_index])
        {
            switch (token)
            {
                case "e":
                    _re = Take(message, ref pos, 32);
                    _ss.MixHash(_re);
                    if (_pskMode) _ss.MixKey(_re);
                    break;
                case "s":
                    // The read length must mirror the writer: 32 bytes in the clear, or 32 plus a
                    // 16-byte tag once a key exists.
                    _rs = _ss.DecryptAndHash(Take(message, ref pos, _ss.HasKey ? 48 : 32));
                    break;
                case "psk":
                    _ss.MixKeyAndHash(_psks.Dequeue());
                    break;
                default:
                    _ss.MixKey(Dh(token));
                    break;
            }
        }
        // Everything left after the tokens is the payload; a failed tag check throws and leaves
        // _index unchanged.
        var payload = _ss.DecryptAndHash(message[pos..]);
        _index++;
        return payload;
    }

    private static byte[] Take(byte[] msg, ref int pos, int len)
    {
        // Rejects truncated messages before slicing, rather than letting the range throw.
        if (msg.Length - pos < len) throw new CryptographicException("message too short");
        var slice = msg[pos..(pos + len)];
        pos += len;
        return slice;
    }

    /// <summary>
    /// Letters name the local and remote keys from the initiator's view; es means initiator
    /// ephemeral with responder static, so the responder computes it as its static with the remote
    /// ephemeral.
    /// </summary>
    private byte[] Dh(string token) => token switch
    {
        "ee" => Need(_e).Dh(Need(_re)),
        "ss" => Need(_s).Dh(Need(_rs)),
        "es" => _initiator ? Need(_e).Dh(Need(_rs)) : Need(_s).Dh(Need(_re)),
        "se" => _initiator ? Need(_s).Dh(Need(_re)) : Need(_e).Dh(Need(_rs)),
        _ => throw new InvalidOperationException(token),
    };

    public (CipherState Send, CipherState Receive) Split()
    {
        if (!IsComplete) throw new InvalidOperationException("handshake not complete");
        var (first, second) = _ss.Split();
        // The responder swaps the pair, so each side's Send matches the other side's Receive.
        return _initiator ? (first, second) : (second, first);
    }

    private static readonly Dictionary<string, Pattern> Patterns = new()
    {
        ["N"] = new(false, true, [["e", "es"]]),
        ["K"] = new(true, true, [["e", "es", "ss"]]),
        ["X"] = new(false, true, [["e", "es", "s", "ss"]]),
        ["NN"] = new(false, false, [["e"], ["e", "ee"]]),
        ["NK"] = new(false, true, [["e", "es"], ["e", "ee"]]),
        ["NX"] = new(false, false, [["e"], ["e", "ee", "s", "es"]]),
        ["KN"] = new(true, false, [["e"], ["e", "ee", "se"]]),
        ["KK"] = new(true, true, [["e", "es", "ss"], ["e", "ee", "se"]]),
        ["KX"] = new(true, false, [["e"], ["e", "ee", "se", "s", "es"]]),
        ["XN"] = new(false, false, [["e"], ["e", "ee"], ["s", "se"]]),
        ["XK"] = new(false, true, [["e", "es"], ["e", "ee"], ["s", "se"]]),
        ["XX"] = new(false, false, [["e"], ["e", "ee", "s", "es"], ["s", "se"]]),
        ["IN"] = new(false, false, [["e", "s"], ["e", "ee", "se"]]),
        ["IK"] = new(false, true, [["e", "es", "s", "ss"], ["e", "ee", "se"]]),
        ["IX"] = new(false, false, [["e", "s"], ["e", "ee", "se", "s", "es"]]),
    };

    /// <summary>
    /// The two flags say whether each side's static key is known in advance and hashed in the
    /// constructor.
    /// </summary>
    private sealed record Pattern(bool InitiatorPreS, bool ResponderPreS, string[][] Messages);
}
