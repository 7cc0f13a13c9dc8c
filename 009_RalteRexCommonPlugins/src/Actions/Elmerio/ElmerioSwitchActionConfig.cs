/*
 * Per-action settings naming a thing and a node, with a function flag and the commands for enter
 * and exit, which default to turning on and off.
 */
using RalteRex.Common.Actions;

namespace RalteRex.CommonPlugins.Actions.Elmerio;

internal record ElmerioSwitchActionConfig : ActionConfigBase
{
    public string ThingName { get; set; } = string.Empty;

    public string NodeName { get; set; } = string.Empty;

    public bool IsFunction { get; set; }

    public ElmerioSwitchCommand OnEnter { get; set; } = ElmerioSwitchCommand.TurnOn;

    public ElmerioSwitchCommand OnExit { get; set; } = ElmerioSwitchCommand.TurnOff;
}
