/*
 * Holds one configured action entry: its camera, enabled and expanded flags, its triggers and how
 * they combine, and the actions to run.
 */
using RalteRex.Common.Configuration;

namespace RalteRex.Common.Actions;

public record ActionItemConfig
{
    public bool IsViewExpanded { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
    public Guid? CameraId { get; set; } = null;
    public TriggerEvaluation TriggerEvaluation { get; set; } = TriggerEvaluation.Any;
    public ConfigList<ActionTriggerConfigBase> Triggers { get; set; } = [];
    public ConfigList<ActionConfigBase> Actions { get; set; } = [];
}
