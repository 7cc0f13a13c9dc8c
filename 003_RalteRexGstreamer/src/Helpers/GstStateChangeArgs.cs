using Gst;

namespace RalteRex.Gstreamer.Helpers;

/// <summary>
/// A pipeline state transition as posted on the bus.
/// </summary>
public class GstStateChangeArgs(State oldState, State newState, State pendingState) : EventArgs
{
    public State OldState { get; } = oldState;

    public State NewState { get; } = newState;

    public State PendingState { get; } = pendingState;
}
