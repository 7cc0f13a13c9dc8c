/*
 * Declares a source-generated System.Text.Json context that holds compile-time metadata for the
 * remote session's requests, signalling messages, transport frames, method parameters, results and
 * events. Passing RemoteJson.Default or its generated typed properties to JsonSerializer handles
 * these types from that metadata instead of reflection. Types reached only through members of the
 * listed roots, such as CameraDto inside the list, get metadata too.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RalteRex.Remote.Sessions;

// These options apply to every generated type info. Properties use camelCase JSON names. A null
// for a non-nullable reference member, or a missing required constructor parameter, throws
// JsonException when deserializing. Polymorphic metadata such as $type may come after other
// properties. GuidNConverter is registered for all serialization through this context.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true,
    AllowOutOfOrderMetadataProperties = true, Converters = [typeof(GuidNConverter)])]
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
