using Gst;

namespace RalteRex.Gstreamer.Helpers;

/// <summary>
/// Some cameras announce their H.264/H.265 parameter sets in the SDP (sprop-*) with Annex-B start
/// codes inside the base64 NAL units, which the depayloaders then reject. This rebuilds the pad's
/// RTP caps with the start codes removed (a unit holding several NALs is split into several).
/// </summary>
internal static class RtpSpropSanitizer
{
    private static readonly string[] SpropFields = ["sprop-parameter-sets", "sprop-vps", "sprop-sps", "sprop-pps"];

    // G_TYPE_STRING
    private const nint GTypeString = 16 << 2;

    /// <summary>
    /// The corrected caps, or null when the pad's caps need no correction.
    /// </summary>
    public static Caps? BuildSanitizedRtpCaps(Pad pad)
    {
        using var caps = pad.CurrentCaps;
        if (caps == null || caps.Size == 0)
            return null;

        var fixes = new List<(string Field, string Value)>();
        var structure = caps[0];
        foreach (var field in SpropFields)
        {
            var value = structure.GetString(field);
            if (value != null && Sanitize(value) is { } fixedValue && fixedValue != value)
                fixes.Add((field, fixedValue));
        }
        if (fixes.Count == 0)
            return null;

        var copy = new Caps(GstNativeMethods.gst_caps_copy(caps.Handle));
        var copyStructure = GstNativeMethods.gst_caps_get_structure(copy.Handle, 0);
        foreach (var (field, value) in fixes)
            GstNativeMethods.gst_structure_set(copyStructure, field, GTypeString, value, 0);
        return copy;
    }

    /// <summary>
    /// The comma-separated base64 units with start codes removed, or null when a unit is not base64.
    /// </summary>
    private static string? Sanitize(string units)
    {
        var result = new List<string>();
        foreach (var unit in units.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(unit);
            }
            catch (FormatException)
            {
                return null;
            }

            if (!HasStartCode(bytes, 0, out _))
            {
                result.Add(unit);
                continue;
            }

            foreach (var nal in SplitAtStartCodes(bytes))
                result.Add(Convert.ToBase64String(nal));
        }
        return string.Join(",", result);
    }

    private static IEnumerable<byte[]> SplitAtStartCodes(byte[] bytes)
    {
        var start = -1;
        for (var i = 0; i < bytes.Length; i++)
        {
            if (!HasStartCode(bytes, i, out var length))
                continue;
            if (start >= 0 && i > start)
                yield return bytes[start..i];
            start = i + length;
            i += length - 1;
        }
        if (start >= 0 && start < bytes.Length)
            yield return bytes[start..];
    }

    // 00 00 01 or 00 00 00 01 at offset.
    private static bool HasStartCode(byte[] bytes, int offset, out int length)
    {
        length = bytes.Length - offset >= 4 && bytes[offset] == 0 && bytes[offset + 1] == 0 && bytes[offset + 2] == 0 && bytes[offset + 3] == 1 ? 4
            : bytes.Length - offset >= 3 && bytes[offset] == 0 && bytes[offset + 1] == 0 && bytes[offset + 2] == 1 ? 3
            : 0;
        return length > 0;
    }
}
