using RalteRex.Common.Actions;
using RalteRex.Common.Models;

namespace RalteRex.Common.Plugin;

/// <summary>
/// A trigger type a plugin offers: its stored key, display name, and the types that make up its
/// config, model, view model and view.
/// </summary>
public class TriggerDefinition
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required Type ConfigType { get; init; }
    public required Type ViewModelType { get; init; }
    public required Type ModelType { get; init; }
    public required Type ControlType { get; init; }

    /// <summary>Builds the config of a newly added trigger, for the camera it is added on (if any).</summary>
    public required Func<ILiveCameraModel?, ActionTriggerConfigBase> DefaultConfigFunc { get; init; }
}
