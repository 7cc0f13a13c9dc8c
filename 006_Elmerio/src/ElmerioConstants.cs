/*
 * Holds shared defaults: the API server host and port, the configuration service port, and the
 * prefix for configuration network names.
 */
namespace Elmerio;

public static class ElmerioConstants
{
    public static string ThingDefaultApiServer = "api.iot-cloud.example";
    public static string ThingConfigNetworkPrefix = "Bririfen-";
    public static int ThingConfigServicePort = 8888;
    public static int ThingDefaultApiPort = 1883;
}
