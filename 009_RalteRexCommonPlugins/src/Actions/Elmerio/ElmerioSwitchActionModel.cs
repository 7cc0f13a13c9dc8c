/*
 * Switches or calls a node on an Elmerio thing when a trigger starts and stops. The constructor
 * copies the node names, function flag and both commands from the config and starts the shared
 * connection service. EnterAction and ExitAction each hand their own command to Run, which picks
 * between calling a function node and setting an on/off value. GetConfig rebuilds a config from
 * the current properties, mirroring the constructor.
 */
using System;
using RalteRex.Common.Actions;
using RalteRex.Common.Models;
using NLog;

namespace RalteRex.CommonPlugins.Actions.Elmerio;

internal class ElmerioSwitchActionModel : ActionBaseModel
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly ElmerioConnectionService _connection;

    public ElmerioSwitchActionModel(ElmerioSwitchActionConfig config, ICameraInterface cameraInterface,
        ElmerioConnectionService connection)
        : base(cameraInterface)
    {
        _connection = connection;
        ThingName = config.ThingName;
        NodeName = config.NodeName;
        IsFunction = config.IsFunction;
        OnEnter = config.OnEnter;
        OnExit = config.OnExit;

        // Starting here means the connection is requested before any Enter or Exit can send a
        // command.
        _connection.EnsureStarted();
    }

    public ElmerioConnectionService Connection => _connection;

    [ChatToolField("thing_name", "Name of the Elmerio thing (device) that owns the node")]
    public string? ThingName { get; set; }

    [ChatToolField("node_name", "Name of the node to drive: an on/off value to switch, or a function to call")]
    public string? NodeName { get; set; }

    [ChatToolField("is_function", "True when the node is a function (use Call), false for an on/off value (use TurnOn/TurnOff)")]
    public bool IsFunction { get; set; }

    [ChatToolField("on_enter", "What to do when the trigger becomes active: TurnOn, TurnOff (on/off node), Call (function node) or DoNothing")]
    public ElmerioSwitchCommand OnEnter { get; set; }

    [ChatToolField("on_exit", "What to do when the trigger stops being active: TurnOn, TurnOff (on/off node), Call (function node) or DoNothing")]
    public ElmerioSwitchCommand OnExit { get; set; }

    public override void EnterAction(DateTime? videoTimestamp)
    {
        Run(OnEnter, "enter");
    }

    public override void ExitAction()
    {
        Run(OnExit, "exit");
    }

    /// <summary>
    /// Runs without being awaited by its callers, so every failure is caught and logged inside
    /// rather than allowed to escape.
    /// </summary>
    private async void Run(ElmerioSwitchCommand command, string phase)
    {
        if (command == ElmerioSwitchCommand.DoNothing)
        {
            return;
        }

        // With no thing or node named, nothing is sent and only an info line is logged.
        if (string.IsNullOrWhiteSpace(ThingName) || string.IsNullOrWhiteSpace(NodeName))
        {
            _logger.Info("Elmerio ({0}): no node selected", phase);
            return;
        }

        try
        {
            // The choice rests on the command alone; IsFunction is not read here.
            if (command == ElmerioSwitchCommand.Call)
            {
                await _connection.CallAsync(ThingName, NodeName);
            }
            else
            {
                // TurnOn sends true; TurnOff sends false.
                await _connection.SetAsync(ThingName, NodeName, command == ElmerioSwitchCommand.TurnOn);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Elmerio ({0}): {1} on {2}/{3} failed", phase, command, ThingName, NodeName);
        }
    }

    public override ActionConfigBase GetConfig()
    {
        // Mirrors the constructor so a saved config rebuilds the same model.
        return new ElmerioSwitchActionConfig
        {
            ThingName = ThingName,
            NodeName = NodeName,
            IsFunction = IsFunction,
            OnEnter = OnEnter,
            OnExit = OnExit
        };
    }

    public override string ToString()
    {
        return "ElmerioSwitch";
    }
}
