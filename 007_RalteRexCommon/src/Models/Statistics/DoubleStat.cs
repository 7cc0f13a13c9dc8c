namespace RalteRex.Common.Models.Statistics;

/// <summary>
/// A numeric statistic (a duration in ms, a frame rate...), shown with two decimals at most.
/// </summary>
public class DoubleStat(double? value, string? unit = null) : Stat<double?>(value, unit)
{
    protected override string FormatValue() => Value?.ToString("0.##") ?? "-";
}
