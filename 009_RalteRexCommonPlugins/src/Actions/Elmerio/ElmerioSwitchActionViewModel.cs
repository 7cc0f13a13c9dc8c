/*
 * Adapts an ElmerioSwitchActionModel for editing by offering the nodes that the model's connection
 * reports and mapping the enter and exit choices onto the model's command values. Refresh reads
 * the connection's status and nodes when the view model initializes, and again through the UI
 * dispatcher whenever the connection raises Changed. Picking a node writes its thing and node
 * names into the model. If the node kind flips between switch and function, both commands are
 * reset to defaults and the command-related properties are raised again. The _isRefreshing flag
 * keeps Refresh's own replacement of the selection from being written back into the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Actions;

namespace RalteRex.CommonPlugins.Actions.Elmerio;

/// <summary>
/// ToString returns the label, so anything that renders a choice as text shows the label rather
/// than the record's full contents.
/// </summary>
public sealed record ElmerioCommandChoice(string Label, ElmerioSwitchCommand Value)
{
    public override string ToString() => Label;
}

internal partial class ElmerioSwitchActionViewModel : ActionViewModelBase
{
    private readonly ElmerioSwitchActionModel _model;
    /// <summary>
    /// True only while Refresh replaces Nodes and SelectedNode, so OnSelectedNodeChanged ignores
    /// that programmatic selection and leaves the model untouched.
    /// </summary>
    private bool _isRefreshing;

    /// <summary>
    /// Both lists contain DoNothing, so a model value of DoNothing still finds a match whichever
    /// list Commands returns.
    /// </summary>
    private static readonly IReadOnlyList<ElmerioCommandChoice> SwitchCommands = new[]
    {
        new ElmerioCommandChoice("Turn on", ElmerioSwitchCommand.TurnOn),
        new ElmerioCommandChoice("Turn off", ElmerioSwitchCommand.TurnOff),
        new ElmerioCommandChoice("Do nothing", ElmerioSwitchCommand.DoNothing)
    };

    private static readonly IReadOnlyList<ElmerioCommandChoice> FunctionCommands = new[]
    {
        new ElmerioCommandChoice("Call", ElmerioSwitchCommand.Call),
        new ElmerioCommandChoice("Do nothing", ElmerioSwitchCommand.DoNothing)
    };

    public ElmerioSwitchActionViewModel(ElmerioSwitchActionModel model)
    {
        _model = model;
        Description = "Elmerio";
    }

    public override ActionBaseModel Model => _model;

    /// <summary>
    /// The list depends on the model's current IsFunction, so after that flag changes
    /// RaiseCommandsChanged must run for bound views to re-read it.
    /// </summary>
    public IReadOnlyList<ElmerioCommandChoice> Commands => _model.IsFunction ? FunctionCommands : SwitchCommands;

    [ObservableProperty]
    public partial IReadOnlyList<ElmerioSwitchNode> Nodes { get; set; } = Array.Empty<ElmerioSwitchNode>();

    [ObservableProperty]
    public partial ElmerioSwitchNode? SelectedNode { get; set; }

    [ObservableProperty]
    public partial string ConnectionStatus { get; set; } = string.Empty;

    public ElmerioCommandChoice? OnEnter
    {
        // Returns null when the stored command is not in the current list, for example TurnOn
        // while IsFunction is true.
        get => Commands.FirstOrDefault(c => c.Value == _model.OnEnter);
        set
        {
            // A null assignment is ignored, so clearing the selection never changes the stored
            // command.
            if (value != null)
            {
                _model.OnEnter = value.Value;
            }
        }
    }

    public ElmerioCommandChoice? OnExit
    {
        get => Commands.FirstOrDefault(c => c.Value == _model.OnExit);
        set
        {
            if (value != null)
            {
                _model.OnExit = value.Value;
            }
        }
    }

    protected override void OnInitialize()
    {
        RaiseCommandsChanged();
        Refresh();
    }

    private void RaiseCommandsChanged()
    {
        OnPropertyChanged(nameof(Commands));
        OnPropertyChanged(nameof(OnEnter));
        OnPropertyChanged(nameof(OnExit));
    }

    protected override void SubscribeToEvents()
    {
        base.SubscribeToEvents();
        _model.Connection.Changed += OnConnectionChanged;
    }

    protected override void UnsubscribeFromEvents()
    {
        base.UnsubscribeFromEvents();
        _model.Connection.Changed -= OnConnectionChanged;
    }

    private void OnConnectionChanged(object? sender, EventArgs e)
    {
        // Refresh sets bound properties, so it is posted to Avalonia's UI thread instead of
        // running on whichever thread raised Changed.
        Dispatcher.UIThread.Post(Refresh);
    }

    private void Refresh()
    {
        var connection = _model.Connection;
        ConnectionStatus = connection.StatusMessage;

        var nodes = connection.GetActionNodes().ToList();
        // The saved assignment must match on both thing and node name; the result is null when no
        // reported node matches.
        var currentNode = nodes.FirstOrDefault(n => n.ThingName == _model.ThingName && n.NodeName == _model.NodeName);

        // Keep the currently saved assignment selectable even when its node is no longer
        // (temporarily) shown in the Elmerio UI.
        if (currentNode == null && !string.IsNullOrWhiteSpace(_model.NodeName))
        {
            currentNode = new ElmerioSwitchNode(_model.ThingName, _model.NodeName, null, _model.IsFunction);
            nodes.Insert(0, currentNode);
        }

        // Lists are compared by Path in order, and the nodes and selection are replaced only when
        // the paths differ, so an unchanged list keeps the current selection.
        var hasChanged = !Nodes.Select(n => n.Path).SequenceEqual(nodes.Select(n => n.Path));
        if (hasChanged)
        {
            _isRefreshing = true;
            Nodes = nodes;
            SelectedNode = currentNode;
            _isRefreshing = false;
        }

        UpdateDescription();
    }

    private void UpdateDescription()
    {
        // Example: thing Hall, node Lamp and IsFunction false give "Elmerio switch -> Hall/Lamp",
        // while a blank NodeName gives plain "Elmerio".
        Description = string.IsNullOrWhiteSpace(_model.NodeName)
            ? "Elmerio"
            : _model.IsFunction
                ? $"Elmerio: call {_model.ThingName}/{_model.NodeName}"
                : $"Elmerio switch -> {_model.ThingName}/{_model.NodeName}";
    }

    partial void OnSelectedNodeChanged(ElmerioSwitchNode? value)
    {
        // Selections made by Refresh and null selections are skipped, so the model keeps its last
        // assignment.
        if (_isRefreshing || value == null)
        {
            return;
        }

        _model.ThingName = value.ThingName;
        _model.NodeName = value.NodeName;

        // Commands are reset only when the node kind flips; choosing another node of the same kind
        // keeps the user's OnEnter and OnExit.
        if (_model.IsFunction != value.IsFunction)
        {
            _model.IsFunction = value.IsFunction;

            // Choose a sensible default command for the new node kind.
            _model.OnEnter = value.IsFunction ? ElmerioSwitchCommand.Call : ElmerioSwitchCommand.TurnOn;
            _model.OnExit = value.IsFunction ? ElmerioSwitchCommand.DoNothing : ElmerioSwitchCommand.TurnOff;
            // IsFunction has just changed, so Commands now returns the other list and OnEnter and
            // OnExit resolve against it.
            RaiseCommandsChanged();
        }

        UpdateDescription();
    }
}
