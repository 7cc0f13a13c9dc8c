using System.Collections.Generic;
#nullable enable

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RalteRex.Remote.Sessions
{
    /// <summary>
    ///     Source-generated JSON for the <see cref="RpcRequest" /> / <see cref="SignalMessage" /> envelopes and
    ///     the parameter / result DTOs. Guids use the shared <see cref="GuidNConverter" />.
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
}

#nullable restore
