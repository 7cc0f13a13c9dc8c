using Gst;

namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// A signal of an element, by name, and its handler.
/// </summary>
public record SignalHandlerDefinition(string SignalName, SignalHandler Handler);
