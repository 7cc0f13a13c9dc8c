using RalteRex.Common.Configuration;

namespace RalteRex.Common.Actions;

/// <summary>
/// Configuration of the action system, stored per environment.
/// </summary>
public record ActionsConfig
{
    /// <summary>
    /// List of configured actions, shared by all cameras.
    /// </summary>
    public ConfigList<ActionItemConfig> Actions { get; set; } = [];
}
