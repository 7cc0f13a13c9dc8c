namespace RalteRex.Common.Actions;

/// <summary>
/// Marks a public property of an <see cref="ActionConfigBase"/> (or one of its nested types
/// or collection element types) as a field deliberately exposed to the AI chat tool.
/// </summary>
/// <remarks>
/// Configs are a whitelist: only fields decorated with this attribute are surfaced to the
/// chat tool, and they are replaced from the flat argument object via
/// <c>with Property = value</c>. <see cref="Name"/> is the wire name used in schemas,
/// requests and responses.
/// </remarks>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ChatToolFieldAttribute(string name, string description = "") : Attribute
{
    /// <summary>
    /// Changing Name renames the field on the wire, so earlier chat requests using the old name no
    /// longer match.
    /// </summary>
    public string Name { get; } = name;
    public string Description { get; } = description;
}
