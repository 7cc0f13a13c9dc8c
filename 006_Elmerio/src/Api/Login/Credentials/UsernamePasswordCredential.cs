/*
 * Username and password credential serialized as keys 0 and 1; both values are stored as passed,
 * and Type is left out of the payload.
 */
using MessagePack;

namespace Elmerio.Api.Login.Credentials;

[MessagePackObject(keyAsPropertyName: false)]
public class UsernamePasswordCredential : IElmerioCredential
{
    public UsernamePasswordCredential(string username, string password)
    {
        Username = username;
        Password = password;
    }

    /// <inheritdoc />
    [IgnoreMember]
    public CredentialType Type => CredentialType.UsernamePassword;

    [Key(0)]
    public string Username { get; }
    
    [Key(1)]
    public string Password { get; }
}
