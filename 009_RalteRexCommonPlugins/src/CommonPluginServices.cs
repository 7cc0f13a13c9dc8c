using RalteRex.Common.Plugin;
using RalteRex.CommonPlugins.Actions.Elmerio;

namespace RalteRex.CommonPlugins;

public class CommonPluginServices : IPluginServiceModule
{
    public void RegisterServices(IPluginServiceRegistry registry)
    {
        // One Elmerio settings store and one connection service for the whole process; the
        // settings view model is transient.
        registry.AddSingleton<ElmerioSettingsStore>();
        registry.AddSingleton<ElmerioConnectionService>();
        registry.AddTransient<ElmerioSettingsViewModel>();
    }
}
