/*
 * Identifies one camera set by id and name, together with its grid layout.
 */
using RalteRex.Gui.Configuration;

namespace RalteRex.Gui.CameraSet;

public record CameraSetSummary(Guid Id, string Name, GridLayout Layout);
