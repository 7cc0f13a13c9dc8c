using System.Threading.Tasks;

namespace RalteRex.Common.Plugin;

/// <summary>
/// Entry point of a plugin.
/// </summary>
public interface IPlugin
{
    /// <summary>
    /// Initializes the plugin and reports its capabilities.
    /// </summary>
    Task<PluginLoadResult> Load();
}
