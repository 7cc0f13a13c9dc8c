namespace RalteRex.Gstreamer.Stats;

/// <summary>Pure policy for calibrating a stream's declared frame rate against what it actually delivers: does a
/// measured rate justify overriding the caps' word, and by how much. Kept free of GStreamer and clock access so it is
/// testable.</summary>
internal static class NominalFpsCalibration
{
    /// <summary>Consecutive stable measurements needed before calibrating.</summary>
    public const int RequiredSamples = 3;

    /// <summary>How far the measured rate must sit below the declared one, as a fraction of the declared rate.</summary>
    public const double Deviation = 0.25;

    /// <summary>How tightly the window's samples must agree with each other, as a fraction of their median — a
    /// transient dip spreads them apart and stays declared.</summary>
    public const double Spread = 0.15;

    /// <summary>Measured rates below this are not trusted for calibration.</summary>
    public const double MinimumPlausibleFps = 5;

    /// <summary>Returns the corrected fps when the samples are stable <em>and</em> far enough below
    /// <paramref name="declaredFps"/>; null to leave the declaration alone. A measured value close to an even fraction
    /// of the declaration is snapped to that fraction.</summary>
    public static double? TryCorrect(double declaredFps, IReadOnlyList<double> samples)
    {
        // Fewer than RequiredSamples samples never correct, whatever their values.
        if (declaredFps <= 0 || samples.Count < RequiredSamples)
        {
            return null;
        }

        double median = Median(samples);
        if (median <= 0)
        {
            return null;
        }

        // Stability: the measurements corroborate one another.
        if (samples.Max() - samples.Min() > median * Spread)
        {
            return null;
        }

        // Materiality: leave measurement noise alone.
        if (median >= declaredFps * (1 - Deviation))
        {
            return null;
        }

        // Implausibly low rates are left alone.
        if (median < MinimumPlausibleFps)
        {
            return null;
        }

        return SnapToDeclaredFraction(median, declaredFps);
    }

    /// <summary>If the measurement is within 10% of a half, third or quarter of the declared rate, returns that
    /// fraction; otherwise the measurement rounded to one decimal.</summary>
    private static double SnapToDeclaredFraction(double measured, double declared)
    {
        // Declared 30 with measured 14.2 snaps to 15, since 15 ± 1.5 covers it; measured 18.7
        // matches no fraction and returns 18.7.
        for (int divisor = 2; divisor <= 4; divisor++)
        {
            double candidate = declared / divisor;
            if (Math.Abs(measured - candidate) <= candidate * 0.1)
            {
                return candidate;
            }
        }
        return Math.Round(measured, 1);
    }

    private static double Median(IReadOnlyList<double> values)
    {
        double[] ordered = [.. values.OrderBy(v => v)];
        return ordered.Length % 2 == 1
            ? ordered[ordered.Length / 2]
            : (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) / 2;
    }
}
