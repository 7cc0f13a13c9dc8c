/*
 * JSON signalling message with a required Type and optional SDP and candidate fields.
 */
using System.Text.Json.Serialization;

namespace RalteRex.Remote.Sessions;

/// <summary>
/// Null optional fields are left out of serialized JSON, so only the fields that are set are
/// written.
/// </summary>
internal sealed record SignalMessage(
    string Type,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Sdp = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Candidate = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    uint? SdpMLineIndex = null);
