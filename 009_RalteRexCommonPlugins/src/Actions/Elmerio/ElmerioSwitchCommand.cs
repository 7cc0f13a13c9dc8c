/*
 * Lists the switch commands; DoNothing is first, so an unset value means no action.
 */
namespace RalteRex.CommonPlugins.Actions.Elmerio;

public enum ElmerioSwitchCommand
{
    DoNothing,

    TurnOn,

    TurnOff,

    Call
}
