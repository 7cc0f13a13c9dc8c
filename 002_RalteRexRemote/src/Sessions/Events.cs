using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalteRex.Remote.Sessions;

/// <summary>
/// Size and Total are longs, so byte counts above the 32-bit range still fit.
/// </summary>
internal sealed record ByteReply(long Size, long Total, string Type);

/// An SDP payload carried by an event.
internal sealed record SdpEvent(string Sdp);

/// A camera changed.
internal sealed record CameraEvent(Guid CameraId);

/// A camera's live stream moved to a different quality.
internal sealed record StreamQualityEvent(Guid CameraId, QualityDto Quality);

/// A camera's live stream moved to another media line.
internal sealed record StreamMovedEvent(Guid CameraId, string Mid, QualityDto Quality);

/// One tracked box.
internal sealed record LiveBoxDto(double X, double Y, double W, double H, string Label,
                                  double Conf, int Track, bool Active);

/// The boxes on one frame of one camera.
internal sealed record DetectionsEvent(
    Guid CameraId,
    int Layer,

    /// The frame these boxes belong to, if known.
    uint? Rtp,
    IReadOnlyList<LiveBoxDto> Boxes);

/// Reads and writes a guid as 32 hex digits without dashes.
internal sealed class GuidNConverter : JsonConverter<Guid>
{
    /// <summary>
    /// Both directions use the "N" format, so an id read here round-trips to the same 32-digit text
    /// when written back.
    /// </summary>
    public override Guid Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert,
                              System.Text.Json.JsonSerializerOptions options)
    {
        // A non-string token is rejected before GetString is called. Dashed, braced or
        // wrong-length text also fails the exact "N" parse and is rejected rather than accepted
        // loosely.
        if (reader.TokenType != System.Text.Json.JsonTokenType.String
            || !Guid.TryParseExact(reader.GetString(), "N", out var guid))
        {
            // Throwing JsonException lets the serializer report the failure as a malformed
            // payload.
            throw new System.Text.Json.JsonException("expected an id of 32 hex digits");
        }
        return guid;
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, Guid value,
                               System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString("N"));
}
