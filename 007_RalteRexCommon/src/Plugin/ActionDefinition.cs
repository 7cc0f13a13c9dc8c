using RalteRex.Common.Actions;

namespace RalteRex.Common.Plugin;

/// <summary>
/// An action type a plugin offers: its stored key, display name, and the types that make up its
/// config, model, view model and view.
/// </summary>
public class ActionDefinition
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required Type ConfigType { get; init; }
    public required Type ViewModelType { get; init; }
    public required Type ModelType { get; init; }
    public required Type ControlType { get; init; }

    /// <summary>Builds the config of a newly added action.</summary>
    public required Func<ActionConfigBase> DefaultConfigFunc { get; init; }
}
