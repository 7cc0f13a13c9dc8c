using Gst;

namespace RalteRex.Gstreamer.ElementDefinition;

/// <summary>
/// An element a chain made, with the definition it was made from.
/// </summary>
public record CreatedElement(Element Element, ElementDefinitionBase Definition);
