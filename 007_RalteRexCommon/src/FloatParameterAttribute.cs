namespace RalteRex.Common;

/// <summary>
/// Range and editing options of a floating-point plugin parameter.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FloatParameterAttribute(float minimum, float maximum) : Attribute
{
    public float Minimum { get; } = minimum;
    public float Maximum { get; } = maximum;
    public bool OnlyIntegers { get; set; }
    public float Step { get; set; }
    public bool ArrowAlwaysVisible { get; set; }
}
