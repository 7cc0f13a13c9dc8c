/*
 * Assembles the plugin's contributions into one load result: three trigger kinds, four action
 * kinds, three stream-source resolvers and one settings section. Each trigger or action definition
 * pairs a string key with its config, view model, model and control types, plus a factory that
 * makes a new default config. The factories are lambdas, so the injected detection-model provider
 * and audio-alert service are read when a default config is made, not when Load runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalteRex.Common.Actions;
using RalteRex.Common.Plugin;
using RalteRex.Common.Services;
using RalteRex.CommonPlugins.Actions.ExecuteCommand;
using RalteRex.CommonPlugins.StreamResolvers.YT;
using RalteRex.CommonPlugins.Actions.PlaySound;
using RalteRex.CommonPlugins.Actions.RecordVideo;
using RalteRex.Common.Models;
using RalteRex.CommonPlugins.Triggers.Schedule;
using RalteRex.CommonPlugins.Triggers.ObjectDetected;
using RalteRex.CommonPlugins.Triggers.MotionDetected;
using RalteRex.CommonPlugins.Actions.Elmerio;

namespace RalteRex.CommonPlugins;

public class CommonPlugin : IPlugin
{
    private IAudioAlertService _audioAlertService;
    private readonly IStreamSourceChain _streamSourceChain;
    /// <summary>
    /// Used only inside the object-detection default factory; when its DefaultModel is null, the
    /// null-conditional access leaves ModelId null.
    /// </summary>
    private readonly DetectionModelProvider _detectionModelProvider;
    
    /// <summary>
    /// Only stores the three services for later use by the default factories and the channel
    /// resolver; none of them is called here.
    /// </summary>
    public CommonPlugin(IAudioAlertService audioAlertService,
        IStreamSourceChain streamSourceChain, DetectionModelProvider detectionModelProvider)
    {
        _audioAlertService = audioAlertService;
        _streamSourceChain = streamSourceChain;
        _detectionModelProvider = detectionModelProvider;
    }

    /// <summary>
    /// Does no asynchronous work: each call builds fresh lists and hands them back through an
    /// already completed task.
    /// </summary>
    public Task<PluginLoadResult> Load()
    {
        // The trigger factories ignore their camera argument, so defaults never depend on the
        // camera, and each factory call gets a new Guid as Id. Schedule defaults to 1320 through
        // 360 minutes, a window whose start is later than its end. Motion detection uses a 16 by
        // 12 grid, which is 192 cells.
        var triggerDefinitions = new List<TriggerDefinition>
        {
            new()
            {
                // Object detection starts with no objects selected, a 0.4 confidence floor and
                // InvertOutput off. ModelId takes the provider's default model id when the factory
                // runs, or null when there is none.
                Key = "object-detected",
                Name = "Object detection",
                ConfigType = typeof(ObjectDetectedTriggerConfig),
                ViewModelType = typeof(ObjectDetectedTriggerViewModel),
                ModelType = typeof(ObjectDetectedTriggerModel),
                ControlType = typeof(ObjectDetectedTriggerControl),
                DefaultConfigFunc = _ => new ObjectDetectedTriggerConfig
                {
                    MinimumConfidence = 0.4f,
                    ModelId = _detectionModelProvider.DefaultModel?.Id,
                    Objects = [],
                    Id = Guid.NewGuid(),
                    MinimumActivationTime = 5000,
                    DetectionInterval = 100,
                    InvertOutput = false,
                }
            },
            new()
            {
                Key = "schedule",
                Name = "Schedule",
                ConfigType = typeof(ScheduleTriggerConfig),
                ViewModelType = typeof(ScheduleTriggerViewModel),
                ModelType = typeof(ScheduleTriggerModel),
                ControlType = typeof(ScheduleTriggerControl),
                DefaultConfigFunc = _ => new ScheduleTriggerConfig
                {
                    Id = Guid.NewGuid(),
                    FromMinutes = 1320,
                    ToMinutes = 360
                },
            },
            new()
            {
                Key = "motion-detected",
                Name = "Motion detection",
                ConfigType = typeof(MotionDetectedConfig),
                ViewModelType = typeof(MotionDetectedViewModel),
                ModelType = typeof(MotionDetectedModel),
                ControlType = typeof(MotionDetectedControl),
                DefaultConfigFunc = cameraModel => new MotionDetectedConfig()
                {
                    Id = Guid.NewGuid(),
                    GridColumns = 16,
                    GridRows = 12
                }
            }
        };

        // Action factories take no argument. Play sound takes the first entry of the audio
        // service's Sounds at call time, and Enumerable.First throws InvalidOperationException if
        // that sequence is empty. It defaults to volume 50 with looping on.
        var actionDefinitions = new List<ActionDefinition>
        {
            new()
            {
                // Both commands start as empty strings. The Elmerio and record-video configs keep
                // whatever their own types initialize.
                Key = "execute-command",
                Name = "Execute command",
                ConfigType = typeof(ExecuteCommandActionConfig),
                ViewModelType = typeof(ExecuteCommandActionViewModel),
                ModelType = typeof(ExecuteCommandActionModel),
                ControlType = typeof(ExecuteCommandActionControl),
                DefaultConfigFunc = () => new ExecuteCommandActionConfig
                {
                    EnterCommand = string.Empty,
                    ExitCommand = string.Empty
                }
            },
            new()
            {
                Key = "elmerio-switch",
                Name = "Elmerio (switch or function)",
                ConfigType = typeof(ElmerioSwitchActionConfig),
                ViewModelType = typeof(ElmerioSwitchActionViewModel),
                ModelType = typeof(ElmerioSwitchActionModel),
                ControlType = typeof(ElmerioSwitchActionControl),
                DefaultConfigFunc = () => new ElmerioSwitchActionConfig()
            },
            new()
            {
                Key = "play-sound",
                Name = "Play sound",
                ConfigType = typeof(PlaySoundActionConfig),
                ViewModelType = typeof(PlaySoundActionViewModel),
                ModelType = typeof(PlaySoundActionModel),
                ControlType = typeof(PlaySoundActionControl),
                DefaultConfigFunc = () => new PlaySoundActionConfig
                {
                    Sound = _audioAlertService.Sounds.First(),
                    Volume = 50,
                    Loop = true
                }
            },
            new()
            {
                Key = "record-video",
                Name = "Record video",
                ConfigType = typeof(RecordVideoActionConfig),
                ViewModelType = typeof(RecordVideoActionViewModel),
                ModelType = typeof(RecordVideoActionModel),
                ControlType = typeof(RecordVideoActionControl),
                DefaultConfigFunc = () => new RecordVideoActionConfig
                {
                }
            }
        };

        // Resolvers are kept in the listed order, and only ChannelResolver receives the injected
        // stream-source chain.
        var resolvers = new List<IStreamSourceResolver>
        {
            new YtDlpResolver(),
            new WatchPageResolver(),
            new ChannelResolver(_streamSourceChain),
        };

        var sectionDefinitions = new List<SettingsSectionDefinition>
        {
            new()
            {
                // A settings section pairs a view model type and a control type with display text,
                // and carries no config factory.
                Header = "Elmerio",
                Description = "Smart-home account for the \"Elmerio\" camera action, which switches nodes and calls functions. One session stays open, so a trigger reaches the device at once instead of after a fresh login.",
                ViewModelType = typeof(ElmerioSettingsViewModel),
                ControlType = typeof(ElmerioSettingsControl),
            },
        };
        
        // Task.FromResult returns an already completed task, so callers that await it continue
        // without waiting.
        return Task.FromResult(new PluginLoadResult {
            TriggerDefinitions = triggerDefinitions,
            ActionDefinitions = actionDefinitions,
            StreamSourceResolvers = resolvers,
            SettingsSections = sectionDefinitions,
        });
    }
}
