namespace RalteRex.Remote.Sessions;

using System.Collections.Generic;
using System.Text.Json.Serialization;

// ---- Source-generated serializer context ------------------------------------

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> covering every remote RPC wire type.
/// </summary>
[JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        AllowOutOfOrderMetadataProperties = true,
        Converters = new[] { typeof(GuidNConverter) })]
[JsonSerializable(typeof(RpcRequest))]
[JsonSerializable(typeof(SignalMessage))]
[JsonSerializable(typeof(TransportFrame))]
[JsonSerializable(typeof(HelloParams))]
[JsonSerializable(typeof(CameraParams))]
[JsonSerializable(typeof(StreamOpenParams))]
[JsonSerializable(typeof(StreamQualityParams))]
[JsonSerializable(typeof(StreamFeedbackParams))]
[JsonSerializable(typeof(DetectionsSubscribeParams))]
[JsonSerializable(typeof(WatchParams))]
[JsonSerializable(typeof(SnapshotParams))]
[JsonSerializable(typeof(EventsListParams))]
[JsonSerializable(typeof(EventParams))]
[JsonSerializable(typeof(SdpAnswerParams))]
[JsonSerializable(typeof(PushSubscribeParams))]
[JsonSerializable(typeof(EmptyResult))]
[JsonSerializable(typeof(HelloResult))]
[JsonSerializable(typeof(IReadOnlyList<CameraDto>))]
[JsonSerializable(typeof(CameraSetsResult))]
[JsonSerializable(typeof(StreamOpenResult))]
[JsonSerializable(typeof(StreamQualityResult))]
[JsonSerializable(typeof(DetectionsSubscribeResult))]
[JsonSerializable(typeof(EventPageResult))]
[JsonSerializable(typeof(ByteReply))]
[JsonSerializable(typeof(SdpEvent))]
[JsonSerializable(typeof(CameraEvent))]
[JsonSerializable(typeof(StreamQualityEvent))]
[JsonSerializable(typeof(StreamMovedEvent))]
[JsonSerializable(typeof(DetectionsEvent))]
internal sealed partial class RemoteJson : JsonSerializerContext;
