namespace RalteRex.Common.Plugin;

/// <summary>
/// Registration surface handed to <see cref="IPluginServiceModule.RegisterServices"/>.
/// </summary>
public interface IPluginServiceRegistry
{
    /// <summary>
    /// One instance shared for the container's lifetime.
    /// </summary>
    void AddSingleton<TService>() where TService : class;

    /// <summary>
    /// A new instance for each resolution.
    /// </summary>
    void AddTransient<TService>() where TService : class;
}
