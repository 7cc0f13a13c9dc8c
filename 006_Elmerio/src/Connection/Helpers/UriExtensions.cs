namespace Elmerio.Connection.Helpers;

internal static class UriExtensions
{
    /// <summary>
    /// Only plain MQTT addresses such as mqtt://host:1883 are served.
    /// </summary>
    public static void ValidateElmerioUri(this Uri uri)
    {
        if (!string.Equals(uri.Scheme, "mqtt", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Unsupported scheme '{uri.Scheme}' in {uri}, expected mqtt://host:port");
    }
}
