namespace RalteRex.Common;

/// <summary>
/// Marks a config property as a plugin parameter; Order sorts the parameters for display.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PluginParameterAttribute : Attribute
{
    public int Order { get; set; }
}
