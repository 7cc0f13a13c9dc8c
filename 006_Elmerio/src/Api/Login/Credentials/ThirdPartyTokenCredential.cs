/*
 * Credential pairing a provider name (key 0) with a token (key 1); the CredentialType is implied
 * by the class and is not serialized.
 */
using MessagePack;

namespace Elmerio.Api.Login.Credentials;

[MessagePackObject(keyAsPropertyName: false)]
public class ThirdPartyTokenCredential : IElmerioCredential
{
    public ThirdPartyTokenCredential(string providerName, string token)
    {
        ProviderName = providerName;
        Token = token;
    }

    /// <inheritdoc />
    [IgnoreMember]
    public CredentialType Type => CredentialType.ThirdParty;
    
    [Key(0)]
    public string ProviderName { get; }
    [Key(1)]
    public string Token { get; }
}
