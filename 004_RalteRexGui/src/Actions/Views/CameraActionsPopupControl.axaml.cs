/*
 * Shows a floating popup for a camera action item. On the first data context of that view-model
 * type, it registers data templates that map each trigger and action view-model type to its
 * control, so nested content renders with the matching control.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using RalteRex.Gui.Actions.ViewModels;
using RalteRex.Gui.Controls;

namespace RalteRex.Gui.Actions.Views;

public partial class CameraActionsPopupControl : FloatingPopupControl
{
    /// <summary>
    /// Set once registration runs, so later data context changes add no templates, even when the
    /// new view model lists other definitions.
    /// </summary>
    private bool _dataTemplatesInitialized;

    public CameraActionsPopupControl()
    {
        InitializeComponent();
    }

    protected override bool FitHeightToHost => true;

    private CameraActionItemViewModel? ViewModel => DataContext as CameraActionItemViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        if (ViewModel is { } vm && !_dataTemplatesInitialized)
        {
            foreach (var triggerDefinition in vm.TriggerDefinitions)
            {
                // The template matches instances of the view-model type and builds a new control
                // through the control type's parameterless constructor.
                DataTemplates.Add(new FuncDataTemplate(
                    triggerDefinition.ViewModelType,
                    (_, _) => (Control)Activator.CreateInstance(triggerDefinition.ControlType)!));
            }

            foreach (var actionDefinition in vm.ActionDefinitions)
            {
                DataTemplates.Add(new FuncDataTemplate(
                    actionDefinition.ViewModelType,
                    (_, _) => (Control)Activator.CreateInstance(actionDefinition.ControlType)!));
            }
            _dataTemplatesInitialized = true;
        }

        // Templates are added before the base handler runs, so they are in place when the new
        // context is applied.
        base.OnDataContextChanged(e);
    }
}
