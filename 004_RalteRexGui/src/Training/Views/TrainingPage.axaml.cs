/*
 * Code-behind that links the training page's thumbnail list and class-name fields to the view
 * model in DataContext. Thumbnail selection is mirrored into the current dataset's SelectedItems.
 * Dropped files and Ctrl+V clipboard contents are handed to that dataset for import. Class renames
 * commit on lost focus or Enter.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using RalteRex.Gui.Training.ViewModels;

namespace RalteRex.Gui.Training.Views;

public partial class TrainingPage : UserControl
{
    public TrainingPage()
    {
        InitializeComponent();
        ThumbList.SelectionChanged += OnThumbSelectionChanged;
        ThumbList.AddHandler(DragDrop.DropEvent, OnDrop);
        ThumbList.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        // 挂到页面容器（隧道阶段），确保缩略图区和工具栏区的 Ctrl+V 都先经过这里。
        AddHandler(KeyDownEvent, OnPageKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Null when DataContext is another type, so every handler stops quietly if it isn't a
    /// TrainingPageViewModel or no dataset is open.
    /// </summary>
    private TrainingPageViewModel? Page => DataContext as TrainingPageViewModel;

    /// <summary>
    /// 缩略图多选状态同步到当前标注集 SelectedItems，供「删除选中」/「移动类别」用。
    /// </summary>
    private void OnThumbSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var dataset = Page?.CurrentDataset;
        if (dataset is null) return;
        // The list is cleared and refilled so it always equals the whole current UI selection, not
        // a running sum of changes; entries of other types are dropped by OfType.
        dataset.SelectedItems.Clear();
        dataset.SelectedItems.AddRange(ThumbList.SelectedItems?.OfType<DatasetImageItemViewModel>() ?? []);
    }

    /// <summary>缩略图双击 = 打开标注编辑器。</summary>
    private void OnThumbnailDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control { DataContext: DatasetImageItemViewModel item })
            Page?.CurrentDataset?.OpenEditor(item);
    }

    /// <summary>
    /// 拖拽图片/文件夹到缩略图区 = 导入。
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only when at least one file is dragged; a null result from TryGetFiles
        // fails the comparison and gives None.
        e.DragEffects = e.DataTransfer.TryGetFiles()?.Length > 0
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        var storageItems = e.DataTransfer.TryGetFiles();
        // Items without a local path yield null and are filtered out by OfType<string>.
        var paths = storageItems?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths is { Count: > 0 } && Page?.CurrentDataset is { } dataset)
            await dataset.AddPathsAsync(paths);
    }

    /// <summary>
    /// Ctrl+V 粘贴导入。
    /// TextBox 正在聚焦时不拦，让 TextBox 自己处理文本粘贴。
    /// </summary>
    private async void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.V || e.KeyModifiers != KeyModifiers.Control) return;
        // Paste is ignored while an editor is open (Editor is not null).
        if (Page is not { Editor: null } page || page.CurrentDataset is not { } dataset) return;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.FocusManager?.GetFocusedElement() is TextBox) return;
        if (topLevel?.Clipboard is not { } clipboard) return;
        // Handled is set only after every check passes, so a Ctrl+V that is declined still reaches
        // the focused control.
        e.Handled = true;
        await dataset.PasteAsync(clipboard);
    }

    /// <summary>类别名改完提交（失焦）。</summary>
    private void OnClassNameLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control { DataContext: DatasetClassViewModel cls })
            cls.CommitRename();
    }

    /// <summary>类别名改完按回车提交；不移走焦点。</summary>
    private void OnClassNameKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && sender is Control { DataContext: DatasetClassViewModel cls })
        {
            cls.CommitRename();
            // Marks Enter as handled so it goes no further once the rename is committed.
            e.Handled = true;
        }
    }
}
