/*
 * Holds the trigger types, action types, stream source resolvers and settings sections that a
 * loaded plugin provides; each list starts empty, so a plugin sets only the kinds it offers.
 */
namespace RalteRex.Common.Plugin;

/// <summary>
/// What a plugin offers once loaded.
/// </summary>
public class PluginLoadResult
{
    public IReadOnlyList<TriggerDefinition> TriggerDefinitions { get; init; } = [];
    public IReadOnlyList<ActionDefinition> ActionDefinitions { get; init; } = [];
    public IReadOnlyList<IStreamSourceResolver> StreamSourceResolvers { get; init; } = [];
    public IReadOnlyList<SettingsSectionDefinition> SettingsSections { get; init; } = [];
}
