/*
 * Immutable bundle for one plugin settings section: header and description text, the control to
 * display, and its view model.
 */
using Avalonia.Controls;
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.ViewModels;

public class PluginSettingsSectionViewModel(
    string header,
    string description,
    Control content,
    ViewModelBase viewModel
) {
    public string Header { get; } = header;
    public string Description { get; } = description;
    public Control Content { get; } = content;
    public ViewModelBase ViewModel { get; } = viewModel;
}
