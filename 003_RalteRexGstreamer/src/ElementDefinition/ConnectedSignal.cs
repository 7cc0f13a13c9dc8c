using Gst;

namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// A signal handler a chain connected on an element.
/// </summary>
public record ConnectedSignal(Element Element, string SignalName, SignalHandler Handler);
