/*
 * Credential holding a single device token, serialized as key 0; Type comes from the class and is
 * not written.
 */
using MessagePack;

namespace Elmerio.Api.Login.Credentials;

[MessagePackObject(keyAsPropertyName: false)]
public class DeviceTokenCredential : IElmerioCredential
{
    public DeviceTokenCredential(string token)
    {
        Token = token;
    }

    /// <inheritdoc />
    [IgnoreMember]
    public CredentialType Type => CredentialType.DeviceToken;

    [Key(0)]
    public string Token { get; }
}
