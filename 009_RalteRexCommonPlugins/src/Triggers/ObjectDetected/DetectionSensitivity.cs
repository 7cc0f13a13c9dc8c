/*
 * Lists the sensitivity levels, visible only inside this assembly; Low is the default value zero.
 */
namespace RalteRex.CommonPlugins.Triggers.ObjectDetected;

internal enum DetectionSensitivity
{
    Low,
    Normal,
    High,
    Custom
}
