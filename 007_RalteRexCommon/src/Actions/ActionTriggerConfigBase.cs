using System.Diagnostics.CodeAnalysis;

namespace RalteRex.Common.Actions;

public record ActionTriggerConfigBase
{
    /// <summary>
    /// Unique identifier, used for interdependencies and template cloning/renaming.
    /// </summary>
    public required Guid Id { get; set; }

    public ActionTriggerConfigBase()
    {
    }

    /// <summary>
    /// Marks Id as set, so derived copy constructors compile without an object initializer.
    /// </summary>
    [SetsRequiredMembers]
    protected ActionTriggerConfigBase(ActionTriggerConfigBase original)
    {
        Id = original.Id;
    }
}
