/*
 * Holds the settings for a motion trigger as a record built on the shared action-trigger base,
 * with defaults that apply to any property left unset.
 */
using RalteRex.Common.Actions;

namespace RalteRex.CommonPlugins.Triggers.MotionDetected
{
    /// <summary>
    /// As a record, two configs with equal property values compare equal.
    /// </summary>
    internal record MotionDetectedConfig : ActionTriggerConfigBase
    {
        public double MinMotionLevel { get; set; } = 0.1;
        public double MaxMotionLevel { get; set; } = 1.0;
        public bool InvertOutput { get; set; } = false;
        public int GridColumns { get; set; } = 16;
        public int GridRows { get; set; } = 12;
        public string? SelectedZone { get; set; }
        public int MinimumActivationTime { get; set; } = 500;
        public int NoiseFloor { get; set; } = 20;
        public bool UsePerceptualMotion { get; set; } = true;
        public double PerceptualThreshold { get; set; } = 20.0;
        public int MaxFps { get; set; } = 10;
    }
}
