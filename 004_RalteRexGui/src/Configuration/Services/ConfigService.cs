/*
 * Loads and repairs the application config file. Because it builds its JSON options from the
 * plugin registry, trigger and action configs supplied by plugins can be read and written
 * polymorphically. Every loaded or default config is normalised, so it always has a detection box
 * style, at least one camera set, and a selected set that exists.
 */
using System.Linq;
using System.Text.Json;
using RalteRex.Common.Configuration;
using RalteRex.Common.Helpers;
using RalteRex.Gui.Services;
using NLog;

namespace RalteRex.Gui.Configuration.Services;

public class ConfigService : ConfigServiceBase<AppConfig>
{
    private readonly PluginsService _pluginsService;
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Auto-save is off, so changes are written to disk only when Save is called.
    /// </summary>
    public ConfigService(PluginsService pluginsService) : base(false)
    {
        _pluginsService = pluginsService;
    }

    public override void Initalize()
    {
        _logger.Info("Initializing config ({0})...", ConfigFileName);

        // ToDictionary throws if two plugins share the same config type, and that makes
        // initialisation fail.
        var triggerTypes = _pluginsService.Triggers.ToDictionary(t => t.ConfigType, t => t.Key);
        var actionTypes = _pluginsService.Actions.ToDictionary(t => t.ConfigType, t => t.Key);
        _serializerOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            TypeInfoResolver = new PolymorphicTypeResolver(triggerTypes, actionTypes)
        };

        // Load runs EnsureConfigIsCorrect, so the options above have to be set before it.
        _config = Load();

        _logger.Info("Initializing config ({0}) [done]...", ConfigFileName);
    }

    private const int DefaultCameraSetRows = 2;
    private const int DefaultCameraSetColumns = 2;

    protected override string ConfigFileName => "config.json";

    protected override void EnsureConfigIsCorrect(AppConfig config)
    {
        config.DetectionBoxStyle ??= new DetectionBoxStyle();

        // This catches shape values from the file that are outside the enum, such as unknown
        // numbers.
        if (!Enum.IsDefined(config.DetectionBoxStyle.Shape))
        {
            config.DetectionBoxStyle.Shape = DetectionBoxShape.SquareCorners;
        }

        config.CameraSets ??= new ConfigList<CameraSetConfig>();

        if (config.CameraSets.Count == 0)
        {
            // Creates a single 2x2 set named Default. This guarantees that index 0 exists for the
            // selection fallback below.
            config.CameraSets.Add(MultiCameraViewConfigFactory.CreateXnY(
                "Default",
                DefaultCameraSetRows,
                DefaultCameraSetColumns));
        }

        // Sets that lack an id get a new one, so each set can be selected by id.
        foreach (var cameraSet in config.CameraSets.Where(c => c.Id == Guid.Empty))
        {
            cameraSet.Id = Guid.NewGuid();
        }

        // If the stored selection matches no set, for example when it is empty or stale, the
        // selection falls back to the first set.
        if (!config.CameraSets.Any(c => c.Id == config.SelectedCameraSetId))
        {
            config.SelectedCameraSetId = config.CameraSets[0].Id;
        }
    }

    protected override AppConfig GetDefaultConfig() => new()
    {
        CameraSets = []
    };
}
