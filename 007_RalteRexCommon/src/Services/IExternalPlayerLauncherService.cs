/*
 * Reports which external players (GStreamer, ffplay, mpv) are available and starts one of them on
 * a stream URI.
 */
namespace RalteRex.Common.Services;

public interface IExternalPlayerLauncherService
{
    bool IsGstreamerAvailable { get; }
    bool IsFfplayAvailable { get; }
    bool IsMpvAvailable { get; }

    /// <summary>
    /// Each play method takes the same settings: the stream URI, whether to use TCP, and a latency
    /// in milliseconds.
    /// </summary>
    void PlayWithGstreamer(string streamUri, bool useTcp, int latencyMs);
    void PlayWithFfplay(string streamUri, bool useTcp, int latencyMs);
    void PlayWithMpv(string streamUri, bool useTcp, int latencyMs);
}
