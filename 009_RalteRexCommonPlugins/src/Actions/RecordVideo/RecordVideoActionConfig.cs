/*
 * Holds the saved preroll length for video recording, in whole seconds.
 */
using RalteRex.Common.Actions;

namespace RalteRex.CommonPlugins.Actions.RecordVideo;

public record RecordVideoActionConfig : ActionConfigBase
{
    public int PrerollDuration { get; set; } = 2;
}
