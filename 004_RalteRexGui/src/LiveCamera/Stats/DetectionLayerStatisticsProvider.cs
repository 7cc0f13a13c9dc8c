/*
 * Publishes YOLO per-frame timings and the tracking time as millisecond stats, and removes a set
 * of stat keys when the detector state changes. Each update method pushes its own values
 * independently of the others.
 */
namespace RalteRex.Gui.LiveCamera.Stats;

using System;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Models.Statistics;
using RalteRex.Gui.YOLO;

/// <summary>
/// Model for yolo detection related statistics
/// </summary>
class DetectionLayerStatisticsProvider : StatisticsProviderBase
{
    /// <summary>
    /// Converts each TimeSpan from the stats into fractional milliseconds under its own key.
    /// </summary>
    public void UpdateFromYoloStats(YoloStats stats)
    {
        PushStat("img_extract_duration", stats.ImageExtractDuration.TotalMilliseconds, "ms");
        PushStat("img_resize_duration", stats.ImageResizeDuration.TotalMilliseconds, "ms");
        PushStat("img_blob_create", stats.BlobFromImageDuration.TotalMilliseconds, "ms");
        PushStat("blob_total_duration", stats.BlobTotalDuration.TotalMilliseconds, "ms");

        PushStat("inference_total_duration", stats.InferenceDuration.TotalMilliseconds, "ms");

        PushStat("parse_parse_duration", stats.ParseTotalDuration.TotalMilliseconds, "ms");
        PushStat("parse_nms_duration", stats.NmsDuration.TotalMilliseconds, "ms");
        PushStat("parse_total_duration", stats.ParseTotalDuration.TotalMilliseconds, "ms");
    }

    public void UpdateTrackingDuration(TimeSpan duration)
    {
        PushStat("tracking_duration", duration.TotalMilliseconds, "ms");
    }

    public void UpdateObjectDetectionState(ObjectDetectorState state)
    {
        // Any state other than AwaitInitialization removes these five keys; in that state they are
        // left as they are.
        if (state != ObjectDetectorState.AwaitInitialization)
        {
            RemoveStat("parse_duration");
            RemoveStat("inference_duration");
            RemoveStat("blob_creation_duration");
            RemoveStat("nms_duration");
            RemoveStat("gst_to_mat");
        }

        // The change notice is raised in either case, even when nothing was removed.
        this.RaiseStatisticsChanged();
    }
}
