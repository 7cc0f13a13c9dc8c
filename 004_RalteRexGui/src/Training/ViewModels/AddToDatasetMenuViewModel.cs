using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Gui.Training.Datasets;

namespace RalteRex.Gui.Training.ViewModels;

/// <summary>
/// One entry in the shortcut button's dropdown: a dataset name and the command that files the current
/// result into it.
/// </summary>
/// <param name="Header">The dataset name, for the menu item.</param>
/// <param name="Command">Runs <see cref="AddToDatasetMenuViewModel"/>'s add for this dataset.</param>
public sealed record DatasetMenuItem(string Header, IAsyncRelayCommand Command);

/// <summary>
/// Backs a shortcut "save this result as a dataset sample" button:
/// a button with a dropdown listing every existing dataset, each of which files the current result into
/// that dataset (via the add callback the host supplies). The menu is rebuilt on <see cref="RefreshCommand"/>.
/// </summary>
public partial class AddToDatasetMenuViewModel : ObservableObject
{
    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly DatasetRepository _repository;
    private readonly DatasetIntakeService _intake;
    private readonly Func<Dataset, Task<IntakeSummary>> _add;
    private CancellationTokenSource _toastCts;

    /// <summary>
    /// The dropdown's items — one per current dataset.
    /// </summary>
    public ObservableCollection<DatasetMenuItem> Items { get; } = new();

    /// <summary>
    /// Builds the view model for a host's shortcut button.
    /// </summary>
    /// <param name="repository">The dataset store.</param>
    /// <param name="intake">The intake service — used for its "last used dataset" memory.</param>
    /// <param name="add">Files the host's current result into a dataset.</param>
    /// <param name="tooltip">The button's tooltip.</param>
    /// <param name="icon">The FontAwesome icon id for the button.</param>
    /// <param name="header">The button's visible label.</param>
    public AddToDatasetMenuViewModel(DatasetRepository repository, DatasetIntakeService intake, Func<Dataset, Task<IntakeSummary>> add, string tooltip = "Add this frame to a training dataset", string icon = "fa-graduation-cap", string header = "Add frame to dataset")
    {
        Icon = icon;
        Header = header;
        _repository = repository;
        _intake = intake;
        _add = add;
        Tooltip = tooltip;
    }

    /// <summary>The button's tooltip, from the constructor.</summary>
    public string Tooltip { get; }

    /// <summary>The FontAwesome icon id for the button, from the constructor.</summary>
    public string Icon { get; }

    /// <summary>The button's visible label, from the constructor.</summary>
    public string Header { get; }

    /// <summary>Whether any dataset exists at all.</summary>
    [ObservableProperty]
    private bool hasDatasets;

    /// <summary>The last result line.</summary>
    [ObservableProperty]
    private string toast;

    /// <summary>True while an add task is running; a second pick meanwhile does nothing.</summary>
    [ObservableProperty]
    private bool isBusy;

    /// <summary>Rebuilds the dropdown from the current collections.</summary>
    [RelayCommand]
    public void Refresh()
    {
        Items.Clear();
        var last = _intake.LastUsedDatasetId;
        // Sorting on a bool descending puts true first, so the last-used dataset heads the list
        // and the rest follow by name, ignoring case. With no last-used match every item sorts by
        // name alone.
        foreach (var dataset in _repository.Datasets.OrderByDescending(d => d.Id == last).ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Each command is bound to its own dataset, so each menu item adds into the dataset it
            // names.
            var target = dataset;
            Items.Add(new DatasetMenuItem(dataset.Name, new AsyncRelayCommand(() => AddAsync(target))));
        }
        HasDatasets = Items.Count > 0;
    }

    /// <summary>
    /// Runs the host's add into the dataset and reports the result as the toast.
    /// </summary>
    /// <param name="dataset">The target collection.</param>
    /// <returns>A task.</returns>
    private async Task AddAsync(Dataset dataset)
    {
        // Everything here runs on the UI thread, so checking and then setting the flag cannot
        // interleave with a second pick.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;

        try
        {
            IntakeSummary summary = await _add(dataset);
            // Added wins over Duplicates: a new sample that only resembles an existing one still
            // reports success with a note. Zero added and zero duplicates means nothing was
            // captured.
            ShowToast(summary.Added > 0
                ? $"Added to '{dataset.Name}'" + (summary.NearDuplicates > 0 ? " (looks like one already there)" : string.Empty)
                : summary.Duplicates > 0
                    ? $"Already in '{dataset.Name}'"
                    : "No frame captured");
        }
        catch (Exception e)
        {
            _logger.Error(e, "Adding a frame to dataset {0} failed", dataset.Name);
            // Every failure, including one from the host's add, becomes a toast, so the command
            // never faults.
            ShowToast($"Failed: {e.Message}");
        }
        finally
        {
            // The flag is cleared on every path; otherwise one failure would block every later
            // pick.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shows <paramref name="text"/> for three seconds, then clears it (a new toast restarts the timer).
    /// </summary>
    /// <param name="text">The message.</param>
    private void ShowToast(string text)
    {
        // Cancelling the previous source stops its pending clear, so an older timer never wipes a
        // newer message. The old source is not disposed here.
        _toastCts?.Cancel();
        // The delay captures this local source rather than the field, so a later toast swapping
        // the field cannot affect which delay this continuation belongs to.
        var cts = _toastCts = new CancellationTokenSource();
        Toast = text;
        Task.Delay(TimeSpan.FromSeconds(3), cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled)
            {
                // The continuation runs on a pool thread, so the property change is posted back to
                // the UI thread.
                Dispatcher.UIThread.Post(() => Toast = null);
            }
        }, TaskScheduler.Default);
    }
}
