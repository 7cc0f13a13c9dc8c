/*
 * Holds a schedule trigger's settings: a From-To minute window whose end defaults to 60*24-1 =
 * 1439, an invert flag and a day list.
 */
using System.Collections.Generic;
using RalteRex.Common.Actions;
using RalteRex.Common.Configuration;

namespace RalteRex.CommonPlugins.Triggers.Schedule;

internal record ScheduleTriggerConfig: ActionTriggerConfigBase
{
    public int FromMinutes { get; set; }
    public int ToMinutes { get; set; } = 60*24-1;
    public bool InvertOutput { get; set; }
    public List<int> Days { get; set; } = new();
}
