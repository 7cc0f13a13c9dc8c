namespace RalteRex.Common.Plugin;

/// <summary>
/// A section a plugin adds to the settings page: its header, description, view model and view.
/// </summary>
public class SettingsSectionDefinition
{
    public required string Header { get; init; }
    public required string Description { get; init; }
    public required Type ViewModelType { get; init; }
    public required Type ControlType { get; init; }
}
