using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RalteRex.Remote.Sessions;

// ---- methods ----------------------------------------------------------------

/// <summary>An inbound RPC request. Each derived request defines <see cref="HandleAsync"/> to produce its <see cref="RpcResponse"/>, so dispatch is a polymorphic call rather than a type-switch.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "method")]
[JsonDerivedType(typeof(HelloRequest), "hello")]
[JsonDerivedType(typeof(CamerasListRequest), "cameras.list")]
[JsonDerivedType(typeof(CameraSetsRequest), "cameras.sets")]
[JsonDerivedType(typeof(WatchRequest), "cameras.watch")]
[JsonDerivedType(typeof(SnapshotRequest), "cameras.snapshot")]
[JsonDerivedType(typeof(StreamOpenRequest), "stream.open")]
[JsonDerivedType(typeof(StreamQualityRequest), "stream.quality")]
[JsonDerivedType(typeof(StreamFeedbackRequest), "stream.feedback")]
[JsonDerivedType(typeof(StreamCloseRequest), "stream.close")]
[JsonDerivedType(typeof(DetectionsSubscribeRequest), "detections.subscribe")]
[JsonDerivedType(typeof(EventsListRequest), "events.list")]
[JsonDerivedType(typeof(EventThumbnailRequest), "events.thumbnail")]
[JsonDerivedType(typeof(EventClipRequest), "events.clip")]
[JsonDerivedType(typeof(EventDetectionsRequest), "events.detections")]
[JsonDerivedType(typeof(SdpAnswerRequest), "sdp.answer")]
[JsonDerivedType(typeof(PushSubscribeRequest), "push.subscribe")]
[JsonDerivedType(typeof(PushUnsubscribeRequest), "push.unsubscribe")]
internal abstract record RpcRequest(long Id)
{
    /// <summary>Method name off this type's discriminator.</summary>
    [JsonIgnore] public string MethodName => Names[GetType()];

    /// <summary>Runs the request against <paramref name="rpc"/> and builds the correlated response.</summary>
    public abstract Task<RpcResponse> HandleAsync(IPhoneRpc rpc);

    /// <summary>Return the request's out-of-band traffic class.</summary>
    [JsonIgnore] public virtual bool IsChatty => false;

    /// <summary>Wire discriminator per derived type, precomputed from its <see cref="JsonDerivedTypeAttribute"/> so the dispatch path does no reflection read.</summary>
    private static readonly Dictionary<Type, string> Names = typeof(RpcRequest)
        .GetCustomAttributes(typeof(JsonDerivedTypeAttribute), false).Cast<JsonDerivedTypeAttribute>()
        .ToDictionary(a => a.DerivedType, a => (string)a.TypeDiscriminator!);

    /// <summary>A value reply of <paramref name="result"/>, serialized through the given source-gen metadata.</summary>
    protected RpcResponse Json<T>(T result, JsonTypeInfo<T> type) =>
        new JsonReply(RemoteJson.Reply(Id, result, type));

    /// <summary>A command reply once it completes — rethrowing whatever it faulted with, for the caller to turn into an error.</summary>
    protected async Task<RpcResponse> Ok(Task done)
    {
        // Awaiting here is what makes a faulted command propagate its exception instead of
        // producing the empty success reply; only a completed task reaches the line below.
        await done;
        return Json(EmptyResult.Instance, RemoteJson.Default.EmptyResult);
    }
}

/// <summary>
/// Disallowing unmapped members makes any unknown property on a request fail deserialization rather
/// than being silently ignored; each request type repeats this.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record HelloRequest(long Id, HelloParams Params = null!) : RpcRequest(Id)
{
    /// <summary>
    /// A missing "params" object deserializes to null despite the default, so an empty HelloParams
    /// is substituted before the call.
    /// </summary>
    public override async Task<RpcResponse> HandleAsync(IPhoneRpc rpc) =>
        Json(await rpc.HelloAsync(Params ?? new HelloParams(null)), RemoteJson.Default.HelloResult);
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record CamerasListRequest(long Id) : RpcRequest(Id)
{
    public override async Task<RpcResponse> HandleAsync(IPhoneRpc rpc) =>
        Json(await rpc.ListCamerasAsync(), RemoteJson.Default.IReadOnlyListCameraDto);
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record CameraSetsRequest(long Id) : RpcRequest(Id)
{
    public override async Task<RpcResponse> HandleAsync(IPhoneRpc rpc) =>
        Json(await rpc.ListCameraSetsAsync(), RemoteJson.Default.CameraSetsResult);
}

/// <summary>Monitor-set replace. The reply resolves once the watch has been applied; a failed apply surfaces as an error reply.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record WatchRequest(long Id, WatchParams Params = null!) : RpcRequest(Id)
{
    /// <summary>
    /// Same null substitution as hello: an absent params object becomes a WatchParams with a null
    /// member rather than a null argument.
    /// </summary>
    public override Task<RpcResponse> HandleAsync(IPhoneRpc rpc) =>
        Ok(rpc.WatchAsync(Params ?? new WatchParams(null)));
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record SnapshotRequest(long Id, SnapshotParams Params) : RpcRequest(Id)
{
    /// <summary>
    /// The only request in this file marked chatty, which routes its traffic to the out-of-band
    /// class instead of the default.
    /// </summary>
    public override bool IsChatty => true;

    /// <summary>
    /// The handler builds the whole response itself, so no Json wrapper is applied here; Params may
    /// be null when the request omits it.
    /// </summary>
    public override Task<RpcResponse> HandleAsync(IPhoneRpc rpc) => rpc.SnapshotAsync(Params);
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record StreamOpenRequest(long Id, StreamOpenParams Params) : RpcRequest(Id)
{
    /// <summary>
    /// Params is passed through unchecked, so a request without params reaches OpenStreamAsync with
    /// null.
    /// </summary>
    public override async Task<RpcResponse> HandleAsync(IPhoneRpc rpc) =>
        Json(await rpc.OpenStreamAsync(Params), RemoteJson.Default.StreamOpenResult);
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record StreamQualityRequest(long Id, StreamQualityParams Params) : RpcRequest(Id)
{
    /// <summary>
    /// Params is passed through unchecked as well; the reply carries whatever result
    /// SetQualityAsync returns for this Id.
    /// </summary>
    public override async Task<RpcResponse> HandleAsync(IPhoneRpc rpc) =>
        Json(await rpc.SetQualityAsync(Params), RemoteJson.Default.StreamQualityResult);
}
