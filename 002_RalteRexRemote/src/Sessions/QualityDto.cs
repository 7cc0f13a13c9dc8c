namespace RalteRex.Remote.Sessions;

/// <summary>
/// A transcoded stream's quality: the chosen setting, the output size, the encoder's target and
/// the measured sending rate in kbit/s.
/// </summary>
internal sealed record QualityDto(string Quality, int Width, int Height, int TargetKbps, int SentKbps);
