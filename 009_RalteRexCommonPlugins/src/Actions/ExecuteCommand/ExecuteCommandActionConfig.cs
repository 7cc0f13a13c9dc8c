/*
 * Holds the enter and exit commands saved for a command action; both default to empty.
 */
using RalteRex.Common.Actions;

namespace RalteRex.CommonPlugins.Actions.ExecuteCommand;

internal record ExecuteCommandActionConfig : ActionConfigBase
{
    public string EnterCommand { get; set; } = string.Empty;
    public string ExitCommand { get; set; } = string.Empty;
}
