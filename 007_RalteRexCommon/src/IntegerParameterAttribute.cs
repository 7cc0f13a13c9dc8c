namespace RalteRex.Common;

/// <summary>
/// Range and editing options of an integer plugin parameter.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class IntegerParameterAttribute(int minimum, int maximum) : Attribute
{
    public int Minimum { get; } = minimum;
    public int Maximum { get; } = maximum;
    public int Step { get; set; }
    public int LargeStep { get; set; }
    public bool ChangeValueByScrollWheel { get; set; }
    public bool ArrowAlwaysVisible { get; set; }
}
