namespace RalteRex.Remote.Sessions;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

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
internal sealed partial class RemoteJson : JsonSerializerContext
{
    /// <summary>The answer to request <paramref name="id"/>: <c>{"id":…,"result":…}</c>.</summary>
    public static string Reply<T>(long id, T value, JsonTypeInfo<T> info) =>
        Envelope(w => { w.WriteNumber("id", id); w.WritePropertyName("result"); JsonSerializer.Serialize(w, value, info); });

    /// <summary>A refused request: <c>{"id":…,"error":"…"}</c>.</summary>
    public static string Error(long id, string message) =>
        Envelope(w => { w.WriteNumber("id", id); w.WriteString("error", message); });

    /// <summary>Something the phone did not ask for: <c>{"event":"…","data":…}</c>.</summary>
    public static string Event<T>(string name, T value, JsonTypeInfo<T> info) =>
        Envelope(w => { w.WriteString("event", name); w.WritePropertyName("data"); JsonSerializer.Serialize(w, value, info); });

    private static string Envelope(Action<Utf8JsonWriter> write)
    {
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            write(w);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(buffer.WrittenSpan);
    }
}
