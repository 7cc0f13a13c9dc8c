/*
 * Credential carrying a session token, serialized as key 0; its CredentialType is fixed by the
 * class and is not part of the payload.
 */
using MessagePack;

namespace Elmerio.Api.Login.Credentials;

[MessagePackObject(keyAsPropertyName: false)]
public class SessionTokenCredential : IElmerioCredential
{
    
    public SessionTokenCredential(string sessionToken)
    {
        SessionToken = sessionToken;
    }

    /// <inheritdoc />
    [IgnoreMember]
    public CredentialType Type => CredentialType.SessionToken;

    [Key(0)]
    public string SessionToken { get; }
}
