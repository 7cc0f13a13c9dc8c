using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;

namespace RalteRex.Common.Models.ObjectDetection.Tracking;

/// <summary>
/// A single tracked object.
/// </summary>
internal sealed class Track
{
    public int Id { get; private set; } = -1;

    public TrackState State { get; private set; }
    public bool IsActivated { get; private set; }

    /// <summary>Frames observed since the track was last (re)activated.</summary>
    public int TrackletLen { get; private set; }

    /// <summary>Frame the track was last (re)observed on.</summary>
    public int FrameId { get; private set; }

    /// <summary>Frame the track was observed on for the first time.</summary>
    public int StartFrame { get; private set; }

    /// <summary>Class label, from the detector.</summary>
    public string Label { get; private set; }

    /// <summary>Detection confidence, 0..1.</summary>
    public float Score { get; private set; }



    public int EndFrame => FrameId;



    /// <summary>
    /// Smoothed velocity -- the Kalman state itself.
    ///
    /// Deliberately not derived from position differences, which report zero velocity
    /// between two sparse inference results.
    /// </summary>
    public Vector2 Velocity => _mean.Length == 8
        ? new Vector2((float)_mean[4], (float)_mean[5])
        : Vector2.Zero;

    /// <summary>Speed in box heights per second across the recent motion window.</summary>
    public float MotionRate { get; private set; }

    /// <summary>True once enough recent motion exists for the rate to mean anything.</summary>
    public bool HasMotionEstimate { get; private set; }



    public void Predict()
    {
        // Nothing to predict until Activate has initialised the Kalman state.
        if (_mean.Length == 0) return;
        // Outside the Tracked state the height velocity is zeroed before predicting, so a lost
        // track's box keeps its size instead of growing or shrinking while it is not observed.
        if (State != TrackState.Tracked) _mean[7] = 0;
        (_mean, _cov) = _kf.Predict(_mean, _cov);
    }

    public void Activate( int id, int frameId, DateTime time, Det det )
    {
        Id = id;
        (_mean, _cov) = _kf.Initiate(ToXyah(det.Tlwh));

        TrackletLen = 0;
        State       = TrackState.Tracked;
        // A track started after frame 1 stays unactivated until a later Update or ReActivate
        // confirms it.
        IsActivated = frameId == 1;  // tracks started on the first frame are activated immediately
        FrameId     = frameId;
        StartFrame  = frameId;
        Score       = det.Score;
        Label       = det.Label;

        RecordMotion(time);
        Assign(det);
    }

    /// <summary>
    /// Keeps Id and StartFrame; only the state, counters and detection fields are refreshed.
    /// </summary>
    public void ReActivate( Det det, int frameId, DateTime time )
    {
        (_mean, _cov) = _kf.Update(_mean, _cov, ToXyah(det.Tlwh));

        TrackletLen = 0;
        State       = TrackState.Tracked;
        IsActivated = true;
        FrameId     = frameId;
        Score       = det.Score;
        Label       = det.Label;

        RecordMotion(time);
        Assign(det);
    }

    public void Update( Det det, int frameId, DateTime time )
    {
        // TrackletLen counts updates since the last (re)activation, so it is 1 after the first
        // Update.
        FrameId = frameId;
        TrackletLen++;

        (_mean, _cov) = _kf.Update(_mean, _cov, ToXyah(det.Tlwh));

        State       = TrackState.Tracked;
        IsActivated = true;
        Score       = det.Score;
        Label       = det.Label;

        RecordMotion(time);
        Assign(det);
    }

    public void MarkLost()    => State = TrackState.Lost;
    public void MarkRemoved() => State = TrackState.Removed;



    /// <summary>Current frame-space (top-left, width, height) bounding box.</summary>
    public RectangleF Tlwh
    {
        get
        {
            // Before Activate there is no Kalman state, so the box passed to the constructor is
            // returned.
            if (_mean.Length == 0) return _initialTlwh;
            var h = (float)_mean[3];
            // Width is recovered as aspect times height, e.g. aspect 0.5 and height 80 give width
            // 40.
            var w = (float)(_mean[2] * _mean[3]);
            return new RectangleF((float)_mean[0] - w / 2, (float)_mean[1] - h / 2, w, h);
        }
    }

    public float[] Tlbr
    {
        get { var r = Tlwh; return [ r.X, r.Y, r.X + r.Width, r.Y + r.Height ]; }
    }


    private readonly KalmanFilter _kf;
    private RectangleF            _initialTlwh;
    private double[]              _mean = Array.Empty<double>();
    private double[,]             _cov  = new double[0, 0];

    private readonly List<(RectangleF Box, DateTime Time)> _motionHistory = [];

    public Track( KalmanFilter kf, Det det )
    {
        _kf          = kf;
        _initialTlwh = det.Tlwh;
        Score        = det.Score;
        Label        = det.Label;
    }

    /// <summary>
    /// Writes the track's identity and motion back onto the detection's source object, so it must
    /// run after RecordMotion.
    /// </summary>
    private void Assign( Det det )
    {
        det.Source.TrackId     = Id;
        det.Source.Velocity    = Velocity;
        det.Source.MotionRate  = MotionRate;
        // Motion state only means a rate could be estimated, not that the rate is above any
        // threshold.
        det.Source.MotionState = HasMotionEstimate
            ? ObjectMotionState.Moving
            : ObjectMotionState.Stationary;
    }

    /// <summary>
    /// The motion window is split in half and the two halves' mean boxes are compared.
    /// Half against half dampens the effect of a single outlier detection.
    /// </summary>
    private void RecordMotion( DateTime time )
    {
        var box = Tlwh;
        _motionHistory.Add(( box, time ));

        var cutoff = time - MotionTuning.MotionWindow;
        // At least two samples are always kept, even when both are older than the window, so a
        // sparse track still has a time span to measure.
        while (_motionHistory.Count > 2 && _motionHistory[ 0 ].Time < cutoff)
            _motionHistory.RemoveAt(0);

        var start   = _motionHistory[ 0 ].Time;
        var elapsed = ( time - start ).TotalSeconds;
        // Under 50 ms of history the rate would be dominated by jitter, so no estimate is
        // reported.
        if (elapsed < 0.05)
        {
            MotionRate = 0;
            HasMotionEstimate = false;
            return;
        }

        var half = elapsed / 2;
        RectangleF first = default, second = default;
        double firstSeconds = 0, secondSeconds = 0;
        var firstCount = 0;
        var secondCount = 0;

        foreach (var sample in _motionHistory)
        {
            var sampleSeconds = ( sample.Time - start ).TotalSeconds;
            // Samples at exactly half the span go into the first half.
            if (sampleSeconds <= half)
            {
                first = Add(first, sample.Box);
                firstSeconds += sampleSeconds;
                firstCount++;
            }
            else
            {
                second = Add(second, sample.Box);
                secondSeconds += sampleSeconds;
                secondCount++;
            }
        }

        if (firstCount == 0 || secondCount == 0)
        {
            MotionRate = 0;
            HasMotionEstimate = false;
            return;
        }

        first  = Scale(first,  1f / firstCount);
        second = Scale(second, 1f / secondCount);

        // dt is the gap between the two halves' mean sample times, e.g. samples at 0, 0.2, 0.6 and
        // 1.0 s give 0.1 and 0.8, so dt is 0.7 s.
        var dt = secondSeconds / secondCount - firstSeconds / firstCount;
        if (dt < 0.05)
        {
            MotionRate = 0;
            HasMotionEstimate = false;
            return;
        }

        var translation = Translation(first, second);
        // Dividing by the mean box height makes the rate scale-free; the floor of 1e-3 avoids
        // division by zero on degenerate boxes.
        var extent      = Math.Max(( first.Height + second.Height ) / 2, 1e-3f);
        MotionRate      = (float)( translation.Length() / extent / dt );
        HasMotionEstimate = true;
    }

    /// <summary>
    /// Translation between two boxes. When <see cref="MotionTuning.AnchorInvariantTranslation"/>
    /// is on, each axis takes whichever is smallest in magnitude of the two edge moves and
    /// the centre move, so a box with a fixed edge reports zero on that axis.
    /// </summary>
    private static Vector2 Translation( RectangleF from, RectangleF to )
    {
        if (!MotionTuning.AnchorInvariantTranslation)
            return new Vector2(to.X - from.X, to.Y - from.Y);

        return new Vector2(
            SmallestMagnitude(to.Left - from.Left, to.Right - from.Right),
            SmallestMagnitude(to.Top - from.Top, to.Bottom - from.Bottom));
    }

    private static float SmallestMagnitude( float lowEdge, float highEdge )
    {
        // Example: left moves 4 and right moves 0 gives centre 2 and smallest edge 0, so 0 is
        // reported for a box with a fixed right edge.
        var intersected = ( lowEdge + highEdge ) / 2;
        var full = Math.Abs(lowEdge) <= Math.Abs(highEdge) ? lowEdge : highEdge;
        return Math.Abs(intersected) < Math.Abs(full) ? intersected : full;
    }

    private static RectangleF Add( RectangleF a, RectangleF b )
        => new(a.X + b.X, a.Y + b.Y, a.Width + b.Width, a.Height + b.Height);

    private static RectangleF Scale( RectangleF r, float factor )
        => new(r.X * factor, r.Y * factor, r.Width * factor, r.Height * factor);



    /// <summary>(x, y, aspect, height) -- center, width/height ratio, and height: the measurement space the Kalman filter works in.</summary>
    private static double[] ToXyah( RectangleF tlwh )
        => [ tlwh.X + tlwh.Width / 2d, tlwh.Y + tlwh.Height / 2d,
             tlwh.Height > 0 ? (double)tlwh.Width / tlwh.Height : 0, tlwh.Height ];
}
