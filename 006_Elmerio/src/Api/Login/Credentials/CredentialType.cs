/*
 * Names the kinds of credential that IElmerioCredential.Type reports.
 */
namespace Elmerio.Api.Login.Credentials;

public enum CredentialType
{
    UsernamePassword,
    SessionToken,
    ThirdParty,
    DeviceToken,
    AnonymousPassword
}
