namespace RalteRex.Common.Models;

/// <summary>
/// Carries a newly delivered frame to FrameReceived subscribers.
/// </summary>
public class GstNewSampleArgs(IVideoFrame sample) : EventArgs
{
    public IVideoFrame Sample { get; } = sample;
}
