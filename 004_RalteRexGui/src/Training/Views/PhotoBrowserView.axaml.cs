/*
 * Keeps the view model's selection and current photo in step with the thumbnail list, and opens a
 * folder when files are dropped onto the list. The constructor wires these handlers, and a drop
 * passes a folder path to OpenFolderAsync.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RalteRex.Gui.Training.ViewModels;

namespace RalteRex.Gui.Training.Views;

public partial class PhotoBrowserView : UserControl {
    private PhotoBrowserViewModel? ViewModel => DataContext as PhotoBrowserViewModel;

    public PhotoBrowserView() {
        InitializeComponent();
        ThumbList.SelectionChanged += OnSelectionChanged;
        // Direct plus Bubble lets the list handle drag events raised on the list itself and on its
        // child items.
        ThumbList.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ThumbList.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // Mirror the list's selection into ViewModel.SelectedItems and make the
    // most recently added row (or, failing that, the last selected row)
    // ViewModel.Current.
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) {
        var vm = ViewModel;
        if (vm == null) return;
        vm.SelectedItems.Clear();
        vm.SelectedItems.AddRange(ThumbList.SelectedItems?.OfType<PhotoItemViewModel>() ?? []);
        var added = e.AddedItems.OfType<PhotoItemViewModel>().LastOrDefault();
        // If nothing remains selected and nothing was added, Current becomes null.
        vm.Current = added ?? vm.SelectedItems.LastOrDefault();
    }

    private void OnDragOver(object? sender, DragEventArgs e) {
        // Link is offered only when at least one file is dragged; a null file list counts as none.
        e.DragEffects = e.DataTransfer.TryGetFiles()?.Length > 0
            ? DragDropEffects.Link
            : DragDropEffects.None;
    }

    private async void OnDrop(object? sender, DragEventArgs e) {
        var first = e.DataTransfer.TryGetFiles()?
            .Select(f => f.TryGetLocalPath()).OfType<string>().FirstOrDefault();
        if (first == null || ViewModel == null) return;
        // A dropped file opens its containing folder, so /pics/a.jpg opens /pics; only the first
        // item with a local path is used.
        var folder = Directory.Exists(first) ? first : Path.GetDirectoryName(first);
        if (folder != null) await ViewModel.OpenFolderAsync(folder);
    }
}
