using MessagePack;

namespace Elmerio.Api.Login.Credentials;

/// <summary>
/// A password without a user name; it is not a member of the credential union, so it only serves
/// the MQTT login, not the session-create packet.
/// </summary>
[MessagePackObject(keyAsPropertyName: false)]
public class AnonymousPasswordCredential : IElmerioCredential
{
    public AnonymousPasswordCredential(string password)
    {
        Password = password;
    }

    /// <inheritdoc />
    [IgnoreMember]
    public CredentialType Type => CredentialType.AnonymousPassword;

    [Key(0)]
    public string Password { get; }
}
