using System.Collections.Concurrent;

namespace RalteRex.Remote;

/// <summary>Програмні важелі для перевірок на стенді — не UI.</summary>
public static class RemoteTestHooks
{
    /// <summary>Лічильник примусово перерваних зʼєднань (тест переривання потоку).</summary>
    public static long LinkDropped;

    /// <summary>
    /// Test switch; the shown code never reads it, so its effect depends on code elsewhere.
    /// </summary>
    public static double PacketLoss { get; set; }

    public static bool EmulateLink { get; set; }

    public static double LinkKbps { get; set; }

    public static Action<string>? DeviceFrame { get; set; }

    /// <summary>
    /// Defaults to 300; the shown code never reads it.
    /// </summary>
    public static double LinkQueueMs { get; set; } = 300;

    /// <summary>
    /// Packets and bytes sent per kind of traffic while the link is emulated.
    /// </summary>
    public static readonly ConcurrentDictionary<string, (long Packets, long Bytes)> LinkTraffic = new();
}
