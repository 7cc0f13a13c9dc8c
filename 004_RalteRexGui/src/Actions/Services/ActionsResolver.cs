/*
 * Builds trigger and action models and their view models through the Autofac lifetime scope from
 * the definition's type fields. Each model is resolved first with its config and camera interface.
 * The view model is then resolved with that model, so the calls for one plugin must run model
 * first, then view model.
 */
namespace RalteRex.Gui.Actions.Services;

using Autofac;
using RalteRex.Common.Actions;
using RalteRex.Common.Models;
using RalteRex.Common.Plugin;

/// Thin facade over Autofac that resolves a plugin's trigger / action model and view model from its
/// <see cref="TriggerDefinition"/> / <see cref="ActionDefinition"/>, passing the right named parameters.
public class ActionsResolver
{
    private readonly ILifetimeScope _container;

    public ActionsResolver(ILifetimeScope container)
    {
        this._container = container;
    }

    public TriggerBaseModel ResolveTriggerModel(
        TriggerDefinition triggerDefinition,
        ActionTriggerConfigBase? triggerConfig,
        ICameraInterface cameraInterface)
    {
        // The names "config" and "cameraInterface" must match the constructor parameter names of
        // the resolved type, or Autofac will not supply these values. The cast throws if the
        // resolved type does not derive from TriggerBaseModel.
        return (TriggerBaseModel)this._container.Resolve(triggerDefinition.ModelType, new NamedParameter("config", triggerConfig), new NamedParameter("cameraInterface", cameraInterface));
    }

    public TriggerViewModelBase ResolveTriggerViewModel(
        TriggerDefinition triggerDefinition,
        TriggerBaseModel triggerModel)
    {
        // The view model type must take its model as a constructor parameter named "model".
        return (TriggerViewModelBase)this._container.Resolve(triggerDefinition.ViewModelType, new NamedParameter("model", triggerModel));
    }

    internal ActionBaseModel ResolveActionModel(
        ActionDefinition actionDefinition,
        ActionConfigBase actionConfig,
        ICameraInterface cameraInterface)
    {
        // Unlike the trigger overload, the action config here is not nullable.
        return (ActionBaseModel)this._container.Resolve(actionDefinition.ModelType, new NamedParameter("config", actionConfig), new NamedParameter("cameraInterface", cameraInterface));
    }

    public ActionViewModelBase ResolveActionViewModel(
        ActionDefinition actionDefinition,
        ActionBaseModel actionModel)
    {
        return (ActionViewModelBase)this._container.Resolve(actionDefinition.ViewModelType, new NamedParameter("model", actionModel));
    }
}
