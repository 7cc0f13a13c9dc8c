/*
 * Immutable records for request parameters, where an optional member's default is the value used
 * when that field is absent from the request.
 */
using System.Text.Json;

namespace RalteRex.Remote.Sessions;

// Typed views of the JSON-RPC `params` objects the handler uses.

internal sealed record StreamOpenParams(Guid CameraId, string? Quality = null, bool Moves = false);
internal sealed record StreamQualityParams(Guid CameraId, string? Quality = null);
internal sealed record StreamFeedbackParams(Guid CameraId, long Bytes = 0, long Lost = 0, long Received = 0);
internal sealed record DetectionsSubscribeParams(Guid CameraId, bool Enabled = true);
/// <summary>
/// Camera ids arrive here as strings, not Guid as in the other records, and the list is null when
/// omitted.
/// </summary>
internal sealed record WatchParams(IReadOnlyList<string>? CameraIds = null);
internal sealed record SnapshotParams(Guid CameraId, int MaxWidth = 480);
/// <summary>
/// Limit defaults to 30; Before, CameraId and Label stay null when not given.
/// </summary>
internal sealed record EventsListParams(int Limit = 30, long? Before = null, Guid? CameraId = null, string? Label = null);
internal sealed record EventParams(Guid Id, long Offset = 0);
internal sealed record SdpAnswerParams(string? Sdp);
