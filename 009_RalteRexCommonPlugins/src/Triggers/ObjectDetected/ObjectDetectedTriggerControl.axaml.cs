/*
 * Avalonia view for the object-detected trigger; when a size field loses focus while that size is
 * being edited, it runs the view model's matching edit command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using RalteRex.CommonPlugins.Triggers.ObjectDetected;

namespace RalteRex.CommonPlugins.Triggers.ObjectDetected;

internal partial class ObjectDetectedTriggerControl : UserControl
{
  public ObjectDetectedTriggerControl()
  {
    InitializeComponent();
  }

  private void OnMinSizeLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    // Does nothing if the DataContext is not this view model or the minimum size is not being
    // edited.
    if (this.DataContext is ObjectDetectedTriggerViewModel vm && vm.IsEditingMinimumSize)
    {
      vm.EditMinimumSizeCommand.Execute(null);
    }
  }

  private void OnMaxSizeLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    if (this.DataContext is ObjectDetectedTriggerViewModel vm && vm.IsEditingMaximumSize)
    {
      vm.EditMaximumSizeCommand.Execute(null);
    }
  }
}
