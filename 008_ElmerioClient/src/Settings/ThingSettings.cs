namespace Elmerio.Client.Settings;

/// <summary>
/// The settings used to override the settings on the server. Use Change settings to change the settings on an existing Thing.
/// </summary>
public class ThingSettings
{
    /// <summary>
    /// The thing name.
    /// </summary>
    public string? Name { get; set; }
}
