/*
 * Binds the command action's editor to its model, passing both command properties straight
 * through.
 */
using RalteRex.Common.Actions;

namespace RalteRex.CommonPlugins.Actions.ExecuteCommand;

internal class ExecuteCommandActionViewModel : ActionViewModelBase
{
    private readonly ExecuteCommandActionModel _model;

    public ExecuteCommandActionViewModel(ExecuteCommandActionModel model)
    {
        Description = "Execute command";
        _model = model;
    }

    public override ActionBaseModel Model => _model;

    /// <summary>
    /// Raises change notifications so bindings re-read the model's values, because the pass-through
    /// setters never announce changes themselves.
    /// </summary>
    protected override void OnInitialize()
    {
        OnPropertyChanged(nameof(EnterCommand));
        OnPropertyChanged(nameof(ExitCommand));
    }

    public string EnterCommand
    {
        get => _model.EnterCommand;
        set => _model.EnterCommand = value;
    }

    public string ExitCommand
    {
        get => _model.ExitCommand;
        set => _model.ExitCommand = value;
    }
}
