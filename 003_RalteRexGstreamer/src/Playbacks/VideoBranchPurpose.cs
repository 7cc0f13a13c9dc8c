using System.Text;

namespace RalteRex.Gstreamer.Playbacks;

/// <summary>
/// What consumes a video branch ("video-render", "motion-detection"...), as it appears in the
/// branch's element names.
/// </summary>
internal static class VideoBranchPurpose
{
    public const string Default = "video";

    /// <summary>
    /// Lower-case letters, digits and '-' only, so the purpose is safe in element names; a blank
    /// purpose is <see cref="Default"/>.
    /// </summary>
    public static string Sanitize(string? purpose)
    {
        if (string.IsNullOrWhiteSpace(purpose))
            return Default;

        var sb = new StringBuilder(purpose.Length);
        foreach (var c in purpose.Trim().ToLowerInvariant())
            sb.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
        return sb.ToString();
    }
}
