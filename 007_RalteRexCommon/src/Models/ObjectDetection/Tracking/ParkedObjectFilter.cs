namespace RalteRex.Common.Models.ObjectDetection.Tracking;

/// <summary>
/// Leaves out objects that have stood still for a while (a parked car, a person waiting): per
/// track it times how long the object's motion rate has stayed at or below the threshold, and once
/// that reaches <see cref="ParkAfter"/> the prediction is marked inactive. Objects without a track
/// id cannot be timed and keep their IsActive. A track not seen for <see cref="ForgetAfter"/> is
/// dropped, so an object that comes back is timed afresh.
/// </summary>
public sealed class ParkedObjectFilter
{
    public static readonly TimeSpan ParkAfter = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ForgetAfter = TimeSpan.FromSeconds(60);

    private readonly Dictionary<int, (DateTime StillSince, DateTime LastSeen)> _tracks = new();

    /// <summary>Drops the tracks last seen longer than ForgetAfter before <paramref name="now"/>.</summary>
    public void Prune(DateTime now)
    {
        foreach (var (trackId, entry) in _tracks.ToList())
        {
            if (now - entry.LastSeen > ForgetAfter)
                _tracks.Remove(trackId);
        }
    }

    /// <summary>
    /// Records one sighting; a motion rate above <paramref name="movementThreshold"/> restarts the
    /// object's still time. A parked object gets IsActive false.
    /// </summary>
    public void Evaluate(Prediction prediction, float movementThreshold, DateTime now)
    {
        if (prediction.TrackId < 0)
            return;

        var stillSince = _tracks.TryGetValue(prediction.TrackId, out var entry) ? entry.StillSince : now;
        if (prediction.MotionRate > movementThreshold)
            stillSince = now;
        _tracks[prediction.TrackId] = (stillSince, now);

        if (now - stillSince >= ParkAfter)
            prediction.IsActive = false;
    }
}
