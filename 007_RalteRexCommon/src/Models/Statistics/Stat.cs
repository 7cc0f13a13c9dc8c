namespace RalteRex.Common.Models.Statistics;

/// <summary>
/// One displayed statistic; ToString gives the text shown, with the unit when there is one.
/// </summary>
public class Stat<T>(T value, string? unit = null)
{
    public T Value { get; } = value;
    public string? Unit { get; } = unit;

    protected virtual string FormatValue() => Value?.ToString() ?? "-";

    public override string ToString() => Unit is null ? FormatValue() : $"{FormatValue()} {Unit}";
}
