namespace RalteRex.Remote.Sessions;

/// <summary>
/// Reopen is true when the phone must open the stream again to get the quality; otherwise Quality
/// is the new quality, and Mid is set when the stream moved to a new m-line.
/// </summary>
internal sealed record StreamQualityResult(bool? Reopen, QualityDto? Quality, string? Mid);
