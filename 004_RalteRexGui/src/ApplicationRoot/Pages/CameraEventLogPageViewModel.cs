/*
 * Shows a filterable list of logged camera events, plays the selected event's video and deletes
 * selected events after a confirmation. The three filter dropdowns are filled from every event the
 * service holds. Any filter change runs ApplyFilters, which rebuilds Events from the service and
 * then tries to reselect the event that was selected before. Service notifications are posted to
 * the UI dispatcher before they touch any bound collection. Selecting an event logs it and loads
 * or unloads a single preview, which is created from the factory on first use and disposed with
 * the page.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Mvvm;
using RalteRex.Gui.Events;
using RalteRex.Gui.LiveCamera.ViewModels;
using RalteRex.Gui.Services;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalteRex.Gui.ApplicationRoot.Pages;

public partial class CameraEventLogPageViewModel : ViewModelBase
{
    public delegate CameraEventLogPageViewModel Factory();

    /// <summary>
    /// "All" is the first entry of every option list and also the value that switches a filter off.
    /// Matches and HasActiveFilters compare against it by value.
    /// </summary>
    public const string AllOption = "All";

    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private readonly EventLogService _eventLogService;
    private readonly VideoPreviewViewModel.Factory _previewFactory;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// True only while ApplyFilters reassigns SelectedEvent, so LogSelection does not log a
    /// restored selection as a user action.
    /// </summary>
    private bool _isRestoringSelection;

    /// <summary>
    /// ApplyFilters replaces this collection wholesale instead of editing it, so views must follow
    /// the property change. OnEventAdded inserts new matching rows at index 0.
    /// </summary>
    [ObservableProperty] private ObservableCollection<CameraEventViewModel> events = [];
    [ObservableProperty] private ObservableCollection<string> cameraOptions = [AllOption];
    [ObservableProperty] private ObservableCollection<string> eventTypeOptions = [AllOption];
    [ObservableProperty] private ObservableCollection<string> objectTypeOptions = [AllOption];
    [ObservableProperty] private string selectedCamera = AllOption;
    [ObservableProperty] private string selectedEventType = AllOption;
    [ObservableProperty] private string selectedObjectType = AllOption;
    [ObservableProperty] private CameraEventViewModel? selectedEvent;
    [ObservableProperty] private VideoPreviewViewModel? preview;
    [ObservableProperty] private bool showPlayer;
    [ObservableProperty] private bool hasEvents;

    /// <summary>The events selected in the list (supports multi selection).</summary>
    public ObservableCollection<CameraEventViewModel> SelectedEvents { get; } = [];

    public bool HasSelection => SelectedEvents.Count > 0;

    /// <summary>
    /// This is a computed property, so the generated setters do not notify it; ApplyFilters raises
    /// its change by hand after every filter change.
    /// </summary>
    public bool HasActiveFilters =>
        SelectedCamera != AllOption || SelectedEventType != AllOption || SelectedObjectType != AllOption;

    public CameraEventLogPageViewModel(EventLogService eventLogService, VideoPreviewViewModel.Factory previewFactory,
        IDialogService dialogService)
    {
        _eventLogService = eventLogService;
        _previewFactory = previewFactory;
        _dialogService = dialogService;

        // SelectedEvents raises no property change for its count, so this handler keeps
        // HasSelection bindings current.
        SelectedEvents.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasSelection));
    }

    protected override void SubscribeToEvents()
    {
        _eventLogService.EventAdded += OnEventAdded;
        _eventLogService.EventUpdated += OnEventUpdated;
    }

    protected override void UnsubscribeFromEvents()
    {
        _eventLogService.EventAdded -= OnEventAdded;
        _eventLogService.EventUpdated -= OnEventUpdated;
    }

    protected override void OnInitialize()
    {
        RebuildOptions();
        ApplyFilters();
    }

    /// <summary>
    /// Options are rebuilt for every added event, even one the filters hide, so a new camera or
    /// type shows up in the dropdowns at once. HasEvents is set only when a row is actually added.
    /// </summary>
    private void OnEventAdded(object? sender, CameraEvent e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            RebuildOptions();
            if (Matches(e))
            {
                Events.Insert(0, new CameraEventViewModel(e));
                HasEvents = true;
            }
        });
    }

    private void OnEventUpdated(object? sender, CameraEvent e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Only a visible row can be refreshed. An update to an event the filters hide is
            // dropped until the next ApplyFilters.
            var row = Events.FirstOrDefault(x => x.Id == e.Id);
            row?.Refresh();

            // If the selected event changed and no player exists yet (e.g. its video was just saved), load it.
            if (SelectedEvent != null && SelectedEvent.Id == e.Id && Preview == null)
            {
                UpdatePreview();
            }
        });
    }

    private void LogSelection(CameraEventViewModel? value)
    {
        if (_isRestoringSelection || value == null)
        {
            return;
        }

        var types = string.IsNullOrEmpty(value.EventTypeText) ? "(no type)" : value.EventTypeText;
        _logger.Info("[User Action] Selected event {0} on '{1}' - {2}{3}", value.TimestampText,
            value.CameraName, types,
            string.IsNullOrEmpty(value.ObjectTypesText) ? "" : $" [{value.ObjectTypesText}]");
    }

    [RelayCommand]
    public void TogglePlayback()
    {
        Preview?.TogglePlay();
    }

    [RelayCommand]
    public void StepBack()
    {
        Preview?.StepBackCommand.Execute(null);
    }

    [RelayCommand]
    public void StepForward()
    {
        Preview?.StepForwardCommand.Execute(null);
    }

    [RelayCommand]
    public async Task DeleteSelectedAsync()
    {
        // Takes a copy because SelectedEvents is cleared later and can change while the dialog is
        // awaited.
        var selected = SelectedEvents.ToList();
        if (selected.Count == 0)
        {
            return;
        }

        // Determine what deleting actually destroys so the warning can be honest about it.
        var withVideo = selected.Where(e => e.HasVideo).ToList();
        // File sizes are read before confirmation. A missing or unreadable file counts as 0 bytes,
        // so the reported total covers only the files that can be read.
        long totalBytes = withVideo.Sum(SizeOnDisk);

        // For example, two events where one has a video give "Delete 2 events?" and a message that
        // says "1 recorded video" will be deleted from disk.
        string title = selected.Count == 1 ? "Delete this event?" : $"Delete {selected.Count} events?";

        string message = selected.Count == 1
            ? "This event will be removed from the log."
            : $"{selected.Count} events will be removed from the log.";

        if (withVideo.Count > 0)
        {
            string videos = withVideo.Count == 1
                ? "1 recorded video"
                : $"{withVideo.Count} recorded videos";

            message += Environment.NewLine +
                       Environment.NewLine +
                       $"{videos} ({FormatSize(totalBytes)}) will also be PERMANENTLY DELETED from disk.";
        }

        message += Environment.NewLine + Environment.NewLine + "This cannot be undone.";

        bool confirmed = await _dialogService.ShowConfirmAsync(
            title,
            message,
            "Delete",
            "Cancel");

        if (!confirmed)
        {
            return;
        }

        // Stop any playback before the underlying file is removed.
        SelectedEvent = null;
        // Clearing SelectedEvent also starts UpdatePreview, which unloads without being awaited.
        // Unloading here and awaiting it ensures the player has released the file before
        // RemoveAsync runs.
        if (Preview != null)
        {
            await Preview.UnloadAsync();
        }

        await _eventLogService.RemoveAsync(selected.Select(e => e.Id).ToList());

        // The dropdowns and the list are rebuilt from the service only after removal, so options
        // for deleted-only cameras or types disappear.
        SelectedEvents.Clear();
        RebuildOptions();
        ApplyFilters();
    }

    private static long SizeOnDisk(CameraEventViewModel e)
    {
        try
        {
            return string.IsNullOrEmpty(e.VideoPath) || !File.Exists(e.VideoPath)
                ? 0
                : new FileInfo(e.VideoPath).Length;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// For example, 1,572,864 bytes gives "1.5 MB" and 3,221,225,472 gives "3.0 GB". Anything under
    /// 1 GB stays in MB, so 512 bytes shows as "0.0 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        const double mb = 1024 * 1024;
        const double gb = 1024 * 1024 * 1024;

        return bytes < gb
            ? $"{bytes / mb:F1} MB"
            : $"{bytes / gb:F1} GB";
    }

    [RelayCommand]
    public void ClearFilters()
    {
        SelectedCamera = AllOption;
        SelectedEventType = AllOption;
        SelectedObjectType = AllOption;
    }

    /// <summary>
    /// A filter set to AllOption is skipped. The type filters need an exact entry in the event's
    /// list: event type "Motion" with camera "All" matches any camera's event whose EventTypes
    /// contains "Motion".
    /// </summary>
    private bool Matches(CameraEvent e)
    {
        if (SelectedCamera != AllOption && e.CameraName != SelectedCamera)
        {
            return false;
        }

        if (SelectedEventType != AllOption && !e.EventTypes.Contains(SelectedEventType))
        {
            return false;
        }

        if (SelectedObjectType != AllOption && !e.ObjectTypes.Contains(SelectedObjectType))
        {
            return false;
        }

        return true;
    }

    private void ApplyFilters()
    {
        // Only the Id is kept because the new rows are fresh CameraEventViewModel instances; the
        // old object cannot be matched by reference.
        var selectedId = SelectedEvent?.Id;

        SelectedEvents.Clear();

        var filtered = _eventLogService.GetEvents()
                                       .Where(Matches)
                                       .Select(e => new CameraEventViewModel(e))
                                       .ToList();

        Events = new ObservableCollection<CameraEventViewModel>(filtered);
        HasEvents = filtered.Count > 0;
        OnPropertyChanged(nameof(HasActiveFilters));

        // Replacing the list clears the selection; put it back if the selected event is still visible.
        _isRestoringSelection = true;
        try
        {
            // If the event was removed or is now filtered out, SelectedEvent becomes null, and
            // OnSelectedEventChanged then unloads the player.
            SelectedEvent = filtered.FirstOrDefault(e => selectedId.HasValue && e.Id == selectedId.Value);
        }
        finally
        {
            _isRestoringSelection = false;
        }
    }

    private void RebuildOptions()
    {
        var all = _eventLogService.GetEvents();

        SyncOptions(CameraOptions, all.Select(e => e.CameraName));
        SyncOptions(EventTypeOptions, all.SelectMany(e => e.EventTypes));
        SyncOptions(ObjectTypeOptions, all.SelectMany(e => e.ObjectTypes));
    }

    private static void SyncOptions(ObservableCollection<string> target, IEnumerable<string> values)
    {
        // Blank values are dropped, duplicates removed and the rest sorted after "All". For
        // example, cameras "Gate", "Door", "Gate" and "" give "All", "Door", "Gate".
        var desired = new List<string> { AllOption };
        desired.AddRange(values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().OrderBy(v => v));

        // When content and order already match, the target is left untouched, so an added event
        // does not cause needless Clear and Add notifications.
        if (target.SequenceEqual(desired))
        {
            return;
        }

        target.Clear();
        foreach (var value in desired)
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// Runs without being awaited from OnSelectedEventChanged and OnEventUpdated, so callers do not
    /// wait for the video to load or unload.
    /// </summary>
    private async void UpdatePreview()
    {
        var current = SelectedEvent;
        // The event must be flagged as having video, have a path, and the file must exist. A file
        // that has vanished from disk hides the player instead of failing the load.
        bool canPlay = current is { HasVideo: true } &&
                       !string.IsNullOrEmpty(current.VideoPath) &&
                       File.Exists(current.VideoPath);

        ShowPlayer = canPlay;

        if (!canPlay)
        {
            if (Preview != null)
            {
                await Preview.UnloadAsync();
            }

            return;
        }

        // Created once and reused for every later selection; only OnDispose disposes it.
        if (Preview == null)
        {
            var vm = _previewFactory();
            vm.Initialize();
            Preview = vm;
        }

        // current cannot be null here, because canPlay required it.
        Preview.SetCamera(current!.CameraId);
        await Preview.LoadAsync(current.VideoPath!, current.DetectionsPath);
    }

    public override void OnDispose()
    {
        Preview?.Dispose();
        // Cleared after disposal so the playback commands, which all check Preview for null, do
        // nothing instead of reaching a disposed player.
        Preview = null;

        base.OnDispose();
    }

    partial void OnSelectedCameraChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSelectedEventTypeChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSelectedObjectTypeChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSelectedEventChanged(CameraEventViewModel? value)
    {
        LogSelection(value);
        // The selection is logged before the preview starts loading, and LogSelection skips
        // selections restored by ApplyFilters.
        UpdatePreview();
    }
}
