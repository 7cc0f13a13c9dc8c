/*
 * Drives ByteTracker with car boxes 200 ms apart and reads the track id and motion state that
 * Update writes onto each Prediction. One test follows a slowly moving box through short and long
 * gaps; the other checks which detections continue or start a track.
 */
using System.Drawing;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Models.ObjectDetection.Tracking;

namespace RalteRex.Tests.Common;

public class ByteTrackerTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0);

    private static Prediction Box(float x, double confidence = 0.9) =>
        new() { Rect = new RectangleF(x, 0.4f, 0.1f, 0.2f), Label = "car", Confidence = confidence };

    /// <summary>
    /// Hands back the prediction it passed in so the caller reads what Update set on it; null means
    /// an update with no detections.
    /// </summary>
    private static Prediction Step(ByteTracker tracker, int frame, Prediction? prediction)
    {
        tracker.Update(prediction is null ? [] : [prediction], Start.AddMilliseconds(200 * frame));
        return prediction!;
    }

    [Fact]
    public void A_moving_box_keeps_its_track_until_it_stays_away_longer_than_persistSamples()
    {
        var tracker = new ByteTracker(0.5f, 0.1f, 0.4f, 0.8f, persistSamples: 3);
        var ids = Enumerable.Range(0, 6).Select(f => Step(tracker, f, Box(0.1f + 0.01f * f)).TrackId).ToList();

        Assert.All(ids, id => Assert.Equal(ids[0], id));
        Assert.True(ids[0] >= 0);

        // Frames 0 to 5 move the box 0.01 per frame, so the box at 0.16 is reported as Moving.
        var moving = Step(tracker, 6, Box(0.16f));
        Assert.Equal(ObjectMotionState.Moving, moving.MotionState);

        // Gone for two updates: found again with the same id.
        Step(tracker, 7, null);
        Step(tracker, 8, null);
        Assert.Equal(ids[0], Step(tracker, 9, Box(0.19f)).TrackId);

        // Gone for longer than persistSamples: a new track.
        for (var f = 10; f < 15; f++) Step(tracker, f, null);
        // Frames 10 to 14 are five empty updates, more than persistSamples of 3.
        var back = Step(tracker, 15, Box(0.19f));
        Assert.NotEqual(ids[0], back.TrackId);
    }

    [Fact]
    public void Weak_detections_continue_a_track_but_never_start_one()
    {
        var tracker = new ByteTracker(0.5f, 0.1f, 0.4f, 0.8f, persistSamples: 30);
        var id = Step(tracker, 0, Box(0.1f)).TrackId;

        Assert.Equal(id, Step(tracker, 1, Box(0.1f, confidence: 0.3)).TrackId);
        // A 0.6 box far from the track and a 0.05 box both get -1.
        Assert.Equal(-1, Step(tracker, 2, Box(0.7f, confidence: 0.6)).TrackId);
        Assert.Equal(-1, Step(tracker, 3, Box(0.7f, confidence: 0.05)).TrackId);

        tracker.Reset();
        Assert.Equal(1, Step(tracker, 4, Box(0.5f)).TrackId);
    }
}
