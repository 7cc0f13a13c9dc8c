/*
 * States a track can be in: new, tracked, lost or removed; visible only inside this assembly.
 */
namespace RalteRex.Common.Models.ObjectDetection.Tracking;

internal enum TrackState
{
    New,
    Tracked,
    Lost,
    Removed,
}
