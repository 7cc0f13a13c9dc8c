namespace RalteRex.Common.Plugin;

/// <summary>
/// A module that registers its own types via dependency injection.
/// </summary>
public interface IPluginServiceModule
{
    /// <summary>
    /// Called with the registry so a plugin can add its own types to the host container.
    /// </summary>
    void RegisterServices(IPluginServiceRegistry registry);
}
