/*
 * Presents one camera action item as a floating popup view model, keeping observable Triggers and
 * Actions collections in step with the underlying model. Requests to add or remove triggers and
 * actions are forwarded to the model, and the collections change only in SyncTriggers and
 * SyncActions. Those run on initialization and when the model raises TriggersChanged or
 * ActionsChanged. Each model entry is matched to a plugin definition by its runtime type and
 * wrapped in a container view model. IsEnabled and TriggerEvaluation flow both ways: once
 * initialized, changes here are pushed to the model, and StateChanged copies model values back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Actions;
using RalteRex.Common.Mvvm;
using RalteRex.Common.Plugin;
using RalteRex.Gui.Actions.Model;
using RalteRex.Gui.Actions.Services;
using RalteRex.Gui.Controls;
using RalteRex.Gui.Services;
using NLog;
using RalteRex.Gui;

namespace RalteRex.Gui.Actions.ViewModels
{

    public partial class CameraActionItemViewModel : ViewModelBase, IFloatingPopupViewModel
    {
        private readonly ILogger _loger = LogManager.GetLogger("CameraActionItemViewModel");
        private readonly CameraActionItemModel _model;
        private readonly PluginsService _pluginsService;
        private readonly ActionsResolver _actionsResolver;

        public ObservableCollection<TriggerContainerViewModel> Triggers { get; } = new();
        public ObservableCollection<ActionContainerViewModel> Actions { get; } = new();
        public ObservableCollection<TriggerChoiceViewModel> TriggerChoice { get; } = new();
        public ObservableCollection<ActionChoiceViewModel> ActionChoice { get; } = new();

        public CameraActionItemViewModel(
            CameraActionItemModel model,
            PluginsService pluginsService,
            ActionsResolver actionsResolver)
        {
            _loger.Info("CameraActionItemViewModel::ctor");
            _model = model;
            _pluginsService = pluginsService;
            _actionsResolver = actionsResolver;
            // Copies the model's state before initialization; OnPropertyChanged returns early for
            // these assignments because the initialized flag is not yet set.
            IsEnabled = _model.IsEnabled;
            TriggerEvaluation = _model.TriggerEvaluation;
        }

        

        // ==== Popup placement ====
        [ObservableProperty]
        private double _popupX = 16;

        [ObservableProperty]
        private double _popupY = 50;

        [ObservableProperty]
        private double _popupWidth = 380;

        [ObservableProperty]
        private double _popupHeight = double.NaN;

        /// <summary>
        /// Raised by Close; this view model does not close anything itself.
        /// </summary>
        public event EventHandler? CloseRequested;

        // ==== Close command ====
        [RelayCommand]
        public void Close()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        

        public CameraActionItemModel Model => _model;

        public IReadOnlyList<TriggerDefinition> TriggerDefinitions => _pluginsService.Triggers;

        public IReadOnlyList<ActionDefinition> ActionDefinitions => _pluginsService.Actions;

        [ObservableProperty]
        private bool _isEnabled;

        [ObservableProperty]
        private bool _isEnabledChanging;

        [ObservableProperty]
        private TriggerEvaluation _triggerEvaluation;

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Until OnInitialize finishes, every change returns here, so neither the model nor the
            // base notification sees it.
            if (!_isInitialized) return;

            if (e.PropertyName == nameof(IsEnabled))
            {
                // Example: the user unchecks the switch, IsEnabled becomes false, and the model is
                // asked to disable asynchronously.
                UpdateIsEnabled(IsEnabled);
            }
            if (e.PropertyName == nameof(TriggerEvaluation))
            {
                _model.TriggerEvaluation = TriggerEvaluation;
            }

            base.OnPropertyChanged(e);
        }

        private async void UpdateIsEnabled(bool value)
        {
            // Set changing to true to prevent user interaction
            IsEnabledChanging = true;

            try
            {
                // If the model call throws, finally still clears IsEnabledChanging; IsEnabled is
                // not rolled back and keeps the value that was set.
                await _model.UpdateIsEnabled(value);
            }
            finally
            {
                // Set changing back to false to allow user interaction
                IsEnabledChanging = false;
            }
        }

        protected override void SubscribeToEvents()
        {
            _model.TriggersChanged += OnModelTriggersChanged;
            _model.ActionsChanged += OnModelActionsChanged;
            _model.StateChanged += OnModelStateChanged;
        }

        protected override void UnsubscribeFromEvents()
        {
            _model.TriggersChanged -= OnModelTriggersChanged;
            _model.ActionsChanged -= OnModelActionsChanged;
            _model.StateChanged -= OnModelStateChanged;
        }

        protected override void OnInitialize()
        {
            // Builds the view collections first, then the choice lists from the plugin
            // definitions, and only then sets the initialized flag, so OnPropertyChanged stays
            // inert until setup is done.
            SyncTriggers();
            SyncActions();

            foreach (var triggerDefinition in _pluginsService.Triggers)
            {
                TriggerChoice.Add(new TriggerChoiceViewModel(triggerDefinition.Name, triggerDefinition.Key, this));
            }

            foreach (var actionDefinition in _pluginsService.Actions)
            {
                ActionChoice.Add(new ActionChoiceViewModel(actionDefinition.Name, actionDefinition.Key, this));
            }

            _isInitialized = true;
        }

        private void OnModelTriggersChanged(object? sender, EventArgs e)
        {
            SyncTriggers();
        }

        private void OnModelActionsChanged(object? sender, EventArgs e)
        {
            SyncActions();
        }

        private void OnModelStateChanged(object? sender, EventArgs e)
        {
            // When a value differs from the current one, OnPropertyChanged writes it back to the
            // model; for IsEnabled that calls UpdateIsEnabled with the model's own value.
            IsEnabled = _model.IsEnabled;
            TriggerEvaluation = _model.TriggerEvaluation;
        }

        private void SyncTriggers()
        {
            var modelTriggers = _model.Triggers;

            // Walks backwards so RemoveAt does not shift entries not yet checked. Example: the
            // view holds A, B, C and the model holds B, C, D; A is removed and disposed, then D is
            // added, and B and C keep their containers.
            for (int i = Triggers.Count - 1; i >= 0; i--)
            {
                if (!modelTriggers.Contains(Triggers[i].Trigger.Model))
                {
                    var toRemove = Triggers[i];
                    Triggers.RemoveAt(i);
                    toRemove.Dispose();
                }
            }

            foreach (var triggerModel in modelTriggers)
            {
                // Matching is by model reference, and each new container is added at once, so a
                // model listed twice gets only one container.
                if (!Triggers.Any(t => t.Trigger.Model == triggerModel))
                {
                    AddTriggerViewModel(triggerModel);
                }
            }
        }

        private void SyncActions()
        {
            var modelActions = _model.Actions;

            // Same reconciliation as SyncTriggers, applied to actions.
            for (int i = Actions.Count - 1; i >= 0; i--)
            {
                if (!modelActions.Contains(Actions[i].Action.Model))
                {
                    var toRemove = Actions[i];
                    Actions.RemoveAt(i);
                    toRemove.Dispose();
                }
            }

            foreach (var actionModel in modelActions)
            {
                if (!Actions.Any(a => a.Action.Model == actionModel))
                {
                    AddAction(actionModel);
                }
            }
        }

        public async Task RemoveTrigger(TriggerContainerViewModel? toRemove)
        {
            if (toRemove != null)
            {
                // The view collection is not touched here; the container leaves it in
                // SyncTriggers.
                await _model.RemoveTrigger(toRemove.Trigger.Model);
            }
        }

        public async Task AddTrigger(string key)
        {
            await _model.AddTrigger(key);
        }

        private void AddTriggerViewModel(TriggerBaseModel triggerBaseModel)
        {
            // The definition is found by the model's exact runtime type; a model with no
            // registered definition throws rather than being skipped, which also ends the sync
            // loop that called this.
            var definition = _pluginsService.Triggers
                .FirstOrDefault(t => t.ModelType == triggerBaseModel.GetType());

            if (definition == null)
            {
                throw new InvalidOperationException(
                    $"Trigger definition for model {triggerBaseModel.GetType()} not found");
            }

            var uiVm = _actionsResolver.ResolveTriggerViewModel(definition, triggerBaseModel);
            Triggers.Add(new TriggerContainerViewModel(uiVm, this));
            uiVm.Initialize();
        }

        public void AddAction(string action)
        {
            // Passes only the definition key; any resulting container appears through SyncActions,
            // not from this call.
            _model.AddAction(action);
        }

        private void AddAction(ActionBaseModel? actionBaseModel)
        {
            // A null model is ignored, unlike a missing definition, which throws.
            if (actionBaseModel == null) return;

            // Find the definition for this model type
            var definition = _pluginsService.Actions
                .FirstOrDefault(a => a.ModelType == actionBaseModel.GetType());

            if (definition == null)
            {
                throw new InvalidOperationException(
                    $"Action definition for model {actionBaseModel.GetType()} not found");
            }

            var uiVm = _actionsResolver.ResolveActionViewModel(definition, actionBaseModel);
            Actions.Add(new ActionContainerViewModel(uiVm, this));
            uiVm.Initialize();
        }

        public void RemoveAction(ActionContainerViewModel? toRemove)
        {
            if (toRemove != null)
            {
                // Like RemoveTrigger, only the model is changed here; the container is disposed
                // later in SyncActions.
                _model.RemoveAction(toRemove.Action.Model);
            }
        }
        public event EventHandler<SizeEditRequestEventArgs>? SizeEditRequested;

        public void HandleSizeEditRequest(SizeEditRequestEventArgs args)
        {
            // Relays a child's size edit request to whatever subscribes on this item.
            SizeEditRequested?.Invoke(this, args);
        }

        public override void OnDispose()
        {
            // Disposes every action and trigger container, and each action container also disposes
            // its wrapped action view model; the collections themselves are not cleared.
            foreach (var child in Actions)
            {
                child.Dispose();
            }

            foreach (var child in Triggers)
            {
                child.Dispose();
            }
        }

        /// <summary>
        /// Takes only the model and returns a view model; the plugin service and resolver are not
        /// parameters of this delegate.
        /// </summary>
        public delegate CameraActionItemViewModel Factory(CameraActionItemModel model);
    }
}
