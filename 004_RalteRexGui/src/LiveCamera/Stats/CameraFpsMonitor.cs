using System;
using RalteRex.Gui.LiveCamera.Capture;
using NLog;

namespace RalteRex.Gui.LiveCamera.Stats;

/// <summary>
/// Watches a camera's frame rate and logs when it is not where the stream says it
/// should be, and when it comes back into range.
/// </summary>
internal sealed class CameraFpsMonitor
{
    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The first 10 seconds after the capture reaches Started are never judged, so the ramp-up
    /// during connecting is not reported.
    /// </summary>
    private static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(10);
    /// <summary>
    /// At most one evaluation per second, which makes _unstableSeconds a count of seconds out of
    /// range.
    /// </summary>
    private static readonly TimeSpan EvaluationInterval = TimeSpan.FromSeconds(1);
    private const double FallbackMinFps = 9;
    private const double FallbackMaxFps = 60;
    private const double LowerTolerance = 0.5;
    private const double UpperTolerance = 1.5;

    private readonly string _cameraName;
    private DateTime? _startedAt;
    private DateTime? _outOfRangeSince;
    private int _unstableSeconds;
    private double _worstFps;
    private DateTime _lastEvaluatedAt = DateTime.MinValue;

    public CameraFpsMonitor(string cameraName)
    {
        _cameraName = cameraName;
    }

    /// <summary>
    /// pass the capture state, the measured rate, the rate expected for the stream
    /// and the rate the stream declares.
    /// </summary>
    public void Update(CaptureStatus state, double? measuredFps, double? expectedFps, double? declaredFps = null)
    {
        // Any state other than Started resets the grace period and the current out-of-range
        // episode, so a reconnect starts a fresh 10-second grace.
        if (state != CaptureStatus.Started)
        {
            _startedAt = null;
            _outOfRangeSince = null;
            return;
        }

        var now = DateTime.Now;
        _startedAt ??= now;

        if (now - _startedAt.Value < StartupGrace)
            return;

        if (now - _lastEvaluatedAt < EvaluationInterval)
            return;

        _lastEvaluatedAt = now;
        var (min, max) = GetValidRange(expectedFps);

        // A missing measurement counts as 0 FPS, which is always below the range and therefore
        // reported as unstable.
        var fps = measuredFps ?? 0;
        if (fps >= min && fps <= max)
        {
            if (_outOfRangeSince != null)
            {
                _logger.Info("({0}) FPS back in range: {1:0.0} FPS (expected {2:0.0}-{3:0.0}) after {4} unstable second(s), worst {5:0.0} FPS", _cameraName, fps, min, max, _unstableSeconds, _worstFps);
                _outOfRangeSince = null;
                _unstableSeconds = 0;
            }
            return;
        }

        if (_outOfRangeSince == null)
        {
            _outOfRangeSince = now;
            _unstableSeconds = 0;
            _worstFps = fps;
        }

        _unstableSeconds++;
        // Keeps the reading farthest from the middle of the range, so both drops and overshoots
        // count as the worst. With a 25 FPS stream the range is 12.5-37.5 around 25, so 5 FPS
        // beats 40 FPS.
        _worstFps = Math.Abs(fps - GetMidpoint(min, max)) > Math.Abs(_worstFps - GetMidpoint(min, max)) ? fps : _worstFps;

        // Warns on every evaluated out-of-range second, so a long episode logs about once per
        // second.
        Report(fps, min, max, expectedFps, declaredFps, now - _outOfRangeSince.Value);
    }

    private static double GetMidpoint(double min, double max) => (min + max) / 2;

    /// <summary>
    /// the plausible FPS range for a stream: the given rate with a tolerance for
    /// over- and undershoot. Without a rate the fixed 9-60 FPS band applies.
    /// </summary>
    internal static (double Min, double Max) GetValidRange(double? declaredFps)
    {
        // Zero, negative or missing rates fall back to the fixed 9-60 band. A 30 FPS rate gives
        // 15-45.
        if (declaredFps == null || declaredFps <= 0)
            return (FallbackMinFps, FallbackMaxFps);

        return (declaredFps.Value * LowerTolerance, declaredFps.Value * UpperTolerance);
    }

    private void Report(double measured, double min, double max, double? expectedFps, double? declaredFps, TimeSpan duration)
    {
        // Update passes the nominal rate as expectedFps; its text changes depending on whether the
        // stream also declares its own rate.
        var source = expectedFps is > 0
            ? declaredFps is > 0
                ? $"measured rate {expectedFps:0.##}, stream declares {declaredFps:0.##}"
                : $"stream declares {expectedFps:0.##}"
            : "stream declares no rate";
        var expected = $"{min:0.0}-{max:0.0} FPS ({source})";
        var downtime = duration > TimeSpan.Zero ? $", unstable for {duration:g}" : "";

        _logger.Warn("({0}) FPS unstable: {1:0.0} FPS over the last second, expected {2}{3}", _cameraName, measured, expected, downtime);
    }
}
