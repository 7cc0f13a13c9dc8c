namespace RalteRex.Common.Configuration;

/// <summary>
/// A named zone of a camera: one or more polygons in normalised frame coordinates.
/// </summary>
public record CameraZone
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ConfigList<ConfigList<ConfigPoint>> Points { get; set; } = [];
}
