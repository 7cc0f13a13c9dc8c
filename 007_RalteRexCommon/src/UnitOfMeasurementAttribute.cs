namespace RalteRex.Common;

/// <summary>
/// The unit shown beside a plugin parameter, e.g. "ms".
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class UnitOfMeasurementAttribute(string unit) : Attribute
{
    public string Unit { get; } = unit;
}
