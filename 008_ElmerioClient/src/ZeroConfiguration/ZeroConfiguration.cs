/*
 * The name, API server, port, token and Wi-Fi networks sent to a Thing; every one must be set at
 * creation.
 */
using System.Collections.Generic;
using System.Net.Http.Json;

namespace Elmerio.Client.ZeroConfiguration;

public record ZeroConfiguration
{
    public required string ThingName { get; init; }

    public required List<WifiNetwork> WifiNetworks { get; init; }

    public required string Token { get; init; }

    public required string ApiServer { get; init; }

    public required int ApiPort { get; init; }
}
