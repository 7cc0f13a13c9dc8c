/*
 * Supplies compile-time System.Text.Json metadata for the remote RPC requests, signaling messages,
 * transport frames, their parameter and result types, and event envelopes. Serializer calls that
 * pass this context use the generated code instead of reflection, so any type not listed here has
 * no metadata from it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteRex.Remote.Sessions;

// Each listed type uses camelCase names, and a null for a non-nullable member throws a
// JsonException. Missing required constructor parameters also fail deserialization. Polymorphic
// metadata such as a type discriminator may appear after other properties, and GuidNConverter
// applies throughout.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true, AllowOutOfOrderMetadataProperties = true,
    Converters = new[] { typeof(GuidNConverter) })]
[JsonSerializable(typeof(RpcRequest))]
[JsonSerializable(typeof(SignalMessage))]
[JsonSerializable(typeof(TransportFrame))]
// params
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
// results
[JsonSerializable(typeof(EmptyResult))]
[JsonSerializable(typeof(HelloResult))]
[JsonSerializable(typeof(IReadOnlyList<CameraDto>))]
[JsonSerializable(typeof(CameraSetsResult))]
[JsonSerializable(typeof(StreamOpenResult))]
[JsonSerializable(typeof(StreamQualityResult))]
[JsonSerializable(typeof(DetectionsSubscribeResult))]
[JsonSerializable(typeof(EventPageResult))]
[JsonSerializable(typeof(ByteReply))]
// envelopes
[JsonSerializable(typeof(SdpEvent))]
[JsonSerializable(typeof(CameraEvent))]
[JsonSerializable(typeof(StreamQualityEvent))]
[JsonSerializable(typeof(StreamMovedEvent))]
[JsonSerializable(typeof(DetectionsEvent))]
internal sealed partial class RemoteJson : JsonSerializerContext
{
}
