/*
 * Lets the four registered credential classes be serialized through this interface, using
 * MessagePack union keys 0 through 3.
 */
using MessagePack;

namespace Elmerio.Api.Login.Credentials;

[Union(0, typeof(UsernamePasswordCredential))]
[Union(1, typeof(SessionTokenCredential))]
[Union(2, typeof(ThirdPartyTokenCredential))]
[Union(3, typeof(DeviceTokenCredential))]
public interface IElmerioCredential
{
    CredentialType Type { get; }
}
