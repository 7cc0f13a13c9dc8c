/*
 * Declares the RPC surface a phone session uses toward the host, with one asynchronous method per
 * request, most taking a typed params object. Snapshot and event thumbnail, clip and detection
 * calls return a raw RpcResponse rather than a typed result, and several calls return a plain
 * Task.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RalteRex.Remote.Sessions;

/// <summary>The single interface both ends are specified against.</summary>
internal interface IPhoneRpc
{
    Task<HelloResult> HelloAsync(HelloParams p);
    Task<IReadOnlyList<CameraDto>> ListCamerasAsync();
    Task<CameraSetsResult> ListCameraSetsAsync();
    Task WatchAsync(WatchParams p);
    Task<RpcResponse> SnapshotAsync(SnapshotParams p);
    Task<StreamOpenResult> OpenStreamAsync(StreamOpenParams p);
    Task<StreamQualityResult> SetQualityAsync(StreamQualityParams p);
    Task FeedbackAsync(StreamFeedbackParams p);
    Task CloseStreamAsync(CameraParams p);
    Task<DetectionsSubscribeResult> SubscribeDetectionsAsync(DetectionsSubscribeParams p);
    Task<EventPageResult> ListEventsAsync(EventsListParams p);
    Task<RpcResponse> EventThumbnailAsync(EventParams p);
    Task<RpcResponse> EventClipAsync(EventParams p);
    Task<RpcResponse> EventDetectionsAsync(EventParams p);
    Task SdpAnswerAsync(SdpAnswerParams p);
    Task PushSubscribeAsync(PushSubscribeParams p);
    Task PushUnsubscribeAsync();
}
