/*
 * Holds a user's connection string, credential, hardware id and session-creation timeout, ten
 * seconds by default.
 */
using System;
using Elmerio.Api.Login.Credentials;

namespace Elmerio.Client;

public class UserConfiguration
{
    public string ConnectionString;

    public IElmerioCredential Credential { get; set; }

    public string HardwareId { get; set; }

    public TimeSpan TimeoutForSessionCreation = TimeSpan.FromSeconds(10);
}
