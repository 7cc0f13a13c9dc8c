using System.Drawing;

namespace RalteRex.Common.Models.ObjectDetection.Tracking;

/// <summary>
/// Multi-object tracker in the ByteTrack manner: confident detections are matched to the tracks
/// first, then the weak ones to the tracks still unmatched, by box overlap against each track's
/// Kalman prediction. Each matched prediction gets its track's id and motion; a track that is not
/// seen again is kept for <c>persistSamples</c> updates before it is dropped.
/// </summary>
public sealed class ByteTracker
{
    // Overlap needed to continue a track with a weak detection, or to confirm a new track.
    private const float LowMatchIou = 0.5f;
    private const float UnconfirmedMatchIou = 0.3f;

    private readonly float _trackActivationThreshold;
    private readonly float _lowConfidenceThreshold;
    private readonly float _matchThreshold;
    private readonly float _newTrackThreshold;
    private readonly int _persistSamples;

    private readonly KalmanFilter _kalmanFilter = new();
    private readonly object _lock = new();
    private List<Track> _tracked = [];
    private List<Track> _lost = [];
    private int _frameId;
    private int _nextId;

    /// <param name="trackActivationThreshold">Score from which a detection takes part in the first matching round.</param>
    /// <param name="lowConfidenceThreshold">Score below which a detection is ignored.</param>
    /// <param name="matchThreshold">Box overlap (IoU) a confident detection needs to continue a track.</param>
    /// <param name="newTrackThreshold">Score an unmatched detection needs to start a new track.</param>
    /// <param name="persistSamples">Updates a lost track is kept before it is dropped.</param>
    public ByteTracker( float trackActivationThreshold, float lowConfidenceThreshold, float matchThreshold,
                        float newTrackThreshold, int persistSamples )
    {
        _trackActivationThreshold = trackActivationThreshold;
        _lowConfidenceThreshold   = lowConfidenceThreshold;
        _matchThreshold           = matchThreshold;
        _newTrackThreshold        = newTrackThreshold;
        _persistSamples           = persistSamples;
    }

    /// <summary>
    /// Tracks one inference result. Predictions are updated in place: matched ones get the track id
    /// and motion of their track, the rest keep TrackId -1.
    /// </summary>
    public void Update( IReadOnlyList<Prediction> predictions, DateTime time )
    {
        lock (_lock)
        {
            _frameId++;

            var high = new List<Det>();
            var low  = new List<Det>();
            foreach (var prediction in predictions)
            {
                prediction.TrackId = -1;
                var score = (float)prediction.Confidence;
                if (score < _lowConfidenceThreshold) continue;
                var det = new Det(prediction.Rect, score, prediction.Label, prediction);
                (score >= _trackActivationThreshold ? high : low).Add(det);
            }

            var unconfirmed = _tracked.Where(t => !t.IsActivated).ToList();
            var pool = _tracked.Where(t => t.IsActivated).Concat(_lost).ToList();
            foreach (var track in pool)
                track.Predict();

            // First round: confident detections against confirmed and lost tracks.
            var (matches, unmatchedTracks, unmatchedHigh) = Match(pool, high, _matchThreshold);
            var activated = new List<Track>();
            foreach (var (track, det) in matches)
            {
                if (track.State == TrackState.Tracked) track.Update(det, _frameId, time);
                else track.ReActivate(det, _frameId, time);
                activated.Add(track);
            }

            // Second round: weak detections against the tracks still being followed.
            var remaining = unmatchedTracks.Where(t => t.State == TrackState.Tracked).ToList();
            var (lowMatches, stillUnmatched, _) = Match(remaining, low, LowMatchIou);
            foreach (var (track, det) in lowMatches)
            {
                track.Update(det, _frameId, time);
                activated.Add(track);
            }

            var lost = new List<Track>();
            foreach (var track in stillUnmatched)
            {
                track.MarkLost();
                lost.Add(track);
            }

            // Tracks seen once so far are confirmed by a second sighting, else dropped.
            var (unconfirmedMatches, unconfirmedLeft, newDets) = Match(unconfirmed, unmatchedHigh, UnconfirmedMatchIou);
            foreach (var (track, det) in unconfirmedMatches)
            {
                track.Update(det, _frameId, time);
                activated.Add(track);
            }
            foreach (var track in unconfirmedLeft)
                track.MarkRemoved();

            foreach (var det in newDets.Where(d => d.Score >= _newTrackThreshold))
            {
                var track = new Track(_kalmanFilter, det);
                track.Activate(++_nextId, _frameId, time, det);
                activated.Add(track);
            }

            _lost = _lost.Where(t => t.State == TrackState.Lost).Concat(lost)
                         .Where(t => _frameId - t.EndFrame <= _persistSamples)
                         .ToList();
            _tracked = activated;
        }
    }

    /// <summary>Forgets every track; ids start again from 1.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            _tracked  = [];
            _lost     = [];
            _frameId  = 0;
            _nextId   = 0;
        }
    }

    /// <summary>Greedy assignment by descending overlap; pairs below <paramref name="minIou"/> stay unmatched.</summary>
    private static (List<(Track Track, Det Det)> Matches, List<Track> Tracks, List<Det> Dets) Match(
        List<Track> tracks, List<Det> dets, float minIou )
    {
        var pairs = new List<(float Iou, int T, int D)>();
        for (var t = 0; t < tracks.Count; t++)
        for (var d = 0; d < dets.Count; d++)
        {
            var iou = Iou(tracks[t].Tlwh, dets[d].Tlwh);
            if (iou >= minIou) pairs.Add((iou, t, d));
        }

        var usedTracks = new bool[tracks.Count];
        var usedDets   = new bool[dets.Count];
        var matches    = new List<(Track, Det)>();
        foreach (var (_, t, d) in pairs.OrderByDescending(p => p.Iou))
        {
            if (usedTracks[t] || usedDets[d]) continue;
            usedTracks[t] = usedDets[d] = true;
            matches.Add((tracks[t], dets[d]));
        }

        return (matches,
                tracks.Where((_, i) => !usedTracks[i]).ToList(),
                dets.Where((_, i) => !usedDets[i]).ToList());
    }

    private static float Iou( RectangleF a, RectangleF b )
    {
        var intersection = RectangleF.Intersect(a, b);
        if (intersection.IsEmpty) return 0;
        var inter = intersection.Width * intersection.Height;
        var union = a.Width * a.Height + b.Width * b.Height - inter;
        return union > 0 ? inter / union : 0;
    }
}
