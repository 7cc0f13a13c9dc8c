namespace RalteRex.Common;

/// <summary>
/// Shows a plugin parameter only while the named boolean property is true.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ConditionVisibleAttribute(string propertyName) : Attribute
{
    public string PropertyName { get; } = propertyName;
}
