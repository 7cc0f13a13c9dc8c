/*
 * Presents an ObjectDetectedTriggerModel's settings as bindable properties. OnInitialize copies
 * the settings in, and the OnPropertyChanged override writes each later change back once the base
 * marks the view model initialized. Selected object labels live in a comma-separated
 * SelectedObjectsText, from which label and category checkbox options, a filtered list and a short
 * summary are rebuilt; toggling an option rewrites that text under a reentrancy flag. A
 * sensitivity preset and MinimumConfidence update each other behind a second flag. Model events
 * for loading state, progress, zones and inference errors, wired in SubscribeToEvents, drive the
 * loading text, zone list and error display.
 */
using System.Linq;
using RalteRex.Common.Actions;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Mvvm;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Models.ObjectDetection;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Threading;
using RalteRex.Common.Services;
using System.ComponentModel;
using System.Windows.Input;
using RalteRex.Common.ViewModels;

namespace RalteRex.CommonPlugins.Triggers.ObjectDetected;

internal partial class ObjectDetectedTriggerViewModel : TriggerViewModelBase
{
    /// <summary>
    /// Holds the persisted settings; property writes are pushed into it from OnPropertyChanged, and
    /// its events feed this view model.
    /// </summary>
    private readonly ObjectDetectedTriggerModel _model;
    /// <summary>
    /// Shown by MinimumSizeDisplay and MaximumSizeDisplay when the matching limit is not specified.
    /// </summary>
    private const string NoSizeLimitText = "Not set";
    /// <summary>
    /// Last progress percentage reported by the model, kept so UpdateLoadingView can include it
    /// when it is called from a state change.
    /// </summary>
    private int _statePercent;

    public string ModelId { get; set; } = string.Empty;

    [ObservableProperty] public partial ObservableCollection<string> Zones { get; set; } = new();
    [ObservableProperty] public partial string SelectedZone { get; set; } = string.Empty;

    [ObservableProperty] public partial ObservableCollection<ObjectCategoryOption> CategoryOptions { get; set; } = new();

    /// <summary>
    /// Fires only when the collection instance is replaced, as RebuildCategoryOptions does, so
    /// HasCategoryOptions is re-raised on each rebuild.
    /// </summary>
    partial void OnCategoryOptionsChanged(ObservableCollection<ObjectCategoryOption> value)
    {
        OnPropertyChanged(nameof(HasCategoryOptions));
    }

    public bool HasCategoryOptions => CategoryOptions.Count > 0;

    [ObservableProperty] public partial ObservableCollection<ObjectLabelOption> ObjectOptions { get; set; } = new();
    [ObservableProperty] public partial ObservableCollection<ObjectLabelOption> FilteredObjectOptions { get; set; } = new();
    [ObservableProperty] public partial bool HasObjectOptions { get; set; }
    /// <summary>
    /// The initial text matches what UpdateSelectedObjectsSummary produces for an empty selection.
    /// </summary>
    [ObservableProperty] public partial string SelectedObjectsSummary { get; set; } = "Anything";
    [ObservableProperty] public partial string ObjectFilter { get; set; } = string.Empty;

    /// <summary>
    /// Stays Custom until OnInitialize calls UpdateSensitivityFromValues to match the loaded
    /// confidence to a preset.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSensitivityLow))]
    [NotifyPropertyChangedFor(nameof(IsSensitivityNormal))]
    [NotifyPropertyChangedFor(nameof(IsSensitivityHigh))]
    [NotifyPropertyChangedFor(nameof(IsSensitivityCustom))]
    public partial DetectionSensitivity Sensitivity { get; set; } = DetectionSensitivity.Custom;

    /// <summary>
    /// Each change to the search text rebuilds FilteredObjectOptions from ObjectOptions.
    /// </summary>
    partial void OnObjectFilterChanged(string value) => ApplyObjectFilter();

    /// <summary>
    /// A preset copies its confidence into MinimumConfidence, and that change reaches
    /// UpdateSensitivityFromValues through OnPropertyChanged; _applyingSensitivity stops it from
    /// recomputing Sensitivity mid-update. If the preset lookup yields null, MinimumConfidence is
    /// left as is.
    /// </summary>
    partial void OnSensitivityChanged(DetectionSensitivity value)
    {
        if (_applyingSensitivity) return;
        if (DetectionSensitivityPresets.For(value) is not { } preset) return;
        _applyingSensitivity = true;
        try { MinimumConfidence = preset.MinimumConfidence; }
        finally { _applyingSensitivity = false; }
    }

    /// <summary>
    /// Works in the reverse direction: when the confidence is edited directly, Sensitivity becomes
    /// whatever Match returns for the value.
    /// </summary>
    private void UpdateSensitivityFromValues()
    {
        if (_applyingSensitivity) return;
        Sensitivity = DetectionSensitivityPresets.Match(MinimumConfidence);
    }

    /// <summary>
    /// The setters act only on true, so writing false leaves Sensitivity unchanged.
    /// </summary>
    public bool IsSensitivityLow
    {
        get => Sensitivity == DetectionSensitivity.Low;
        set { if (value) Sensitivity = DetectionSensitivity.Low; }
    }

    public bool IsSensitivityNormal
    {
        get => Sensitivity == DetectionSensitivity.Normal;
        set { if (value) Sensitivity = DetectionSensitivity.Normal; }
    }

    public bool IsSensitivityHigh
    {
        get => Sensitivity == DetectionSensitivity.High;
        set { if (value) Sensitivity = DetectionSensitivity.High; }
    }

    /// <summary>
    /// Read-only, so a binding cannot select Custom through this property.
    /// </summary>
    public bool IsSensitivityCustom => Sensitivity == DetectionSensitivity.Custom;

    /// <summary>
    /// These two read and write the model directly, so they need no copying in OnInitialize and no
    /// write-back in OnPropertyChanged.
    /// </summary>
    public int MinimumActivationTime
    {
        get => _model.MinimumActivationTime;
        set
        {
            if (_model.MinimumActivationTime == value) return;
            _model.MinimumActivationTime = value;
            OnPropertyChanged(nameof(MinimumActivationTime));
        }
    }

    public int DetectionInterval
    {
        get => _model.DetectionInterval;
        set
        {
            if (_model.DetectionInterval == value) return;
            _model.DetectionInterval = value;
            OnPropertyChanged(nameof(DetectionInterval));
        }
    }

    [ObservableProperty] public partial float MinimumConfidence { get; set; }
    [ObservableProperty] public partial bool InvertOutput { get; set; }
    [ObservableProperty] public partial bool MovingObjectsOnly { get; set; }
    [ObservableProperty] public partial float MovementThreshold { get; set; }
    /// <summary>
    /// Each flag or dimension change also re-raises the matching display string so its percentage
    /// text refreshes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MinimumSizeDisplay))] public partial bool MinimumSizeSpecified { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MaximumSizeDisplay))] public partial bool MaximumSizeSpecified { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MinimumSizeDisplay))] public partial float MinimumSizeWidth { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MinimumSizeDisplay))] public partial float MinimumSizeHeight { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MaximumSizeDisplay))] public partial float MaximumSizeWidth { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MaximumSizeDisplay))] public partial float MaximumSizeHeight { get; set; }
    [ObservableProperty] public partial bool IsEditingMinimumSize { get; set; }
    [ObservableProperty] public partial bool IsEditingMaximumSize { get; set; }

    /// <summary>
    /// Before initialization, notifications pass straight through, so the values OnInitialize
    /// copies from the model are not written back. After that, each watched property is copied into
    /// the model, then the description is recomputed and the notification raised.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (!_isInitialized)
        {
            base.OnPropertyChanged(e);
            return;
        }

        if (e.PropertyName == nameof(MinimumConfidence)) _model.MinimumConfidence = MinimumConfidence;
        if (e.PropertyName == nameof(InvertOutput)) _model.InvertOutput = InvertOutput;
        if (e.PropertyName == nameof(SelectedObjectsText))
        {
            // For example, "car,,person" becomes ["car","person"]: empty entries are dropped but
            // entries are not trimmed, unlike in SplitObjects. Options are then rebuilt unless an
            // option toggle set _syncingObjects.
            _model.SelectedObjects = (SelectedObjectsText?.Split(",", StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>()).ToArray();
            RebuildObjectOptions();
        }
        if (e.PropertyName == nameof(SelectedModel)) ChangeDetectionModel();
        if (e.PropertyName == nameof(SelectedZone)) _model.SelectedZone = SelectedZone;
        if (e.PropertyName == nameof(MinimumSizeSpecified)) _model.MinimumSizeSpecified = MinimumSizeSpecified;
        if (e.PropertyName == nameof(MaximumSizeSpecified)) _model.MaximumSizeSpecified = MaximumSizeSpecified;
        if (e.PropertyName == nameof(MinimumSizeWidth)) _model.MinimumSizeWidth = MinimumSizeWidth;
        if (e.PropertyName == nameof(MinimumSizeHeight)) _model.MinimumSizeHeight = MinimumSizeHeight;
        if (e.PropertyName == nameof(MaximumSizeWidth)) _model.MaximumSizeWidth = MaximumSizeWidth;
        if (e.PropertyName == nameof(MaximumSizeHeight)) _model.MaximumSizeHeight = MaximumSizeHeight;
        if (e.PropertyName == nameof(MovingObjectsOnly)) _model.MovingObjectsOnly = MovingObjectsOnly;
        if (e.PropertyName == nameof(MovementThreshold)) _model.MovementThreshold = MovementThreshold;
        // Runs after the confidence has been stored in the model, so the preset match sees the new
        // value.
        if (e.PropertyName == nameof(MinimumConfidence)) UpdateSensitivityFromValues();

        UpdateDescription();
        base.OnPropertyChanged(e);
    }

    /// <summary>
    /// Progress can arrive without a state change, so the model's current state is re-read to
    /// refresh the text.
    /// </summary>
    private void OnStateProgressChanged(object? sender, int statePercent)
    {
        _statePercent = statePercent;
        UpdateLoadingView(_model.State);
    }

    private void OnStateChanged(object? sender, ObjectDetectorState state)
    {
        // EngineName is read from the model, so its binding is refreshed on each state change.
        OnPropertyChanged(nameof(EngineName));
        UpdateLoadingView(state);
    }

    private void OnZonesUpdated(object? sender, EventArgs e) =>UpdateZones();

    /// <summary>
    /// A null or empty error clears the error flag, and InferenceErrorText may become null here.
    /// </summary>
    private void OnInferenceErrorChanged(object? sender, string? error)
    {
        InferenceErrorText = error;
        IsInferenceError = !string.IsNullOrEmpty(error);
    }

    /// <summary>
    /// Sizes are fractions of the frame: a width of 0.25 and a height of 0.5 display as "25.0% x
    /// 50.0%".
    /// </summary>
    public string MinimumSizeDisplay => !MinimumSizeSpecified
        ? NoSizeLimitText
        : $"{MinimumSizeWidth * 100:0.0}% x {MinimumSizeHeight * 100:0.0}%";

    public string MaximumSizeDisplay => !MaximumSizeSpecified
        ? NoSizeLimitText
        : $"{MaximumSizeWidth * 100:0.0}% x {MaximumSizeHeight * 100:0.0}%";

    // Mutual exclusion: activating one editor closes the other.
    private void EditMinimumSize()
    {
        // A second call closes the editor. Opening it marks the limit specified so the limit
        // applies while it is being drawn. OnSizeChanged is supplied only when opening; clearing
        // unspecifies the limit and closes the editor.
        if (IsEditingMaximumSize) IsEditingMaximumSize = false;
        IsEditingMinimumSize = !IsEditingMinimumSize;
        if (IsEditingMinimumSize) MinimumSizeSpecified = true;

        RequestSizeEdit(new SizeEditRequestEventArgs
        {
            IsEditing = IsEditingMinimumSize,
            LimitName = "minimum",
            Width = MinimumSizeWidth,
            Height = MinimumSizeHeight,
            OnSizeChanged = IsEditingMinimumSize ? (w, h) =>
            {
                MinimumSizeWidth = w;
                MinimumSizeHeight = h;
            } : null,
            OnSizeCleared = () =>
            {
                MinimumSizeSpecified = false;
                IsEditingMinimumSize = false;
            },
            OnEditingStopped = () => IsEditingMinimumSize = false
        });
    }

    private void EditMaximumSize()
    {
        // Mirrors EditMinimumSize for the maximum limit, with the same toggle and callbacks.
        if (IsEditingMinimumSize) IsEditingMinimumSize = false;
        IsEditingMaximumSize = !IsEditingMaximumSize;
        if (IsEditingMaximumSize) MaximumSizeSpecified = true;

        RequestSizeEdit(new SizeEditRequestEventArgs
        {
            IsEditing = IsEditingMaximumSize,
            LimitName = "maximum",
            Width = MaximumSizeWidth,
            Height = MaximumSizeHeight,
            OnSizeChanged = IsEditingMaximumSize ? (w, h) =>
            {
                MaximumSizeWidth = w;
                MaximumSizeHeight = h;
            } : null,
            OnSizeCleared = () =>
            {
                MaximumSizeSpecified = false;
                IsEditingMaximumSize = false;
            },
            OnEditingStopped = () => IsEditingMaximumSize = false
        });
    }

    [ObservableProperty] public partial string SelectedObjectsText { get; set; } = string.Empty;
    [ObservableProperty] public partial bool IsModelLoading { get; set; }
    [ObservableProperty] public partial bool IsModelPreparing { get; set; }

    /// <summary>
    /// The first entry wraps null and stands for no detection model; CancelModelLoad falls back to
    /// it.
    /// </summary>
    public List<DetectionModelViewModel> Models { get; set; }

    [ObservableProperty] public partial ObservableCollection<string> AvailableObjects { get; set; } = new();
    [ObservableProperty] public partial DetectionModelViewModel? SelectedModel { get; set; }

    public ICommand EditMinimumSizeCommand { get; }
    public ICommand EditMaximumSizeCommand { get; }

    public ICommand CancelModelLoadCommand { get; }

    /// <summary>
    /// Resetting the selection to the null-model entry raises SelectedModel, which after
    /// initialization runs ChangeDetectionModel with no model.
    /// </summary>
    private void CancelModelLoad()
    {
        _model.CancelDetectionModelLoad();
        SelectedModel = Models.FirstOrDefault();
    }

    /// <summary>
    /// Models starts with the null entry, followed by each provider model in provider order.
    /// Settings are copied later, in OnInitialize. UpdateZones runs here before initialization, so
    /// its SelectedZone assignment is not written to the model.
    /// </summary>
    public ObjectDetectedTriggerViewModel(ObjectDetectedTriggerModel model, DetectionModelProvider detectionModelProvider)
    {
        Models = new List<DetectionModelViewModel>();
        Models.Add(new DetectionModelViewModel(null));

        foreach (var detectionModel in detectionModelProvider.AvailableDetectionModels)
        {
            Models.Add(new DetectionModelViewModel(detectionModel));
        }

        _model = model;
        EditMinimumSizeCommand = new RelayCommand(EditMinimumSize);
        EditMaximumSizeCommand = new RelayCommand(EditMaximumSize);
        CancelModelLoadCommand = new RelayCommand(CancelModelLoad);

        UpdateDescription();
        UpdateZones();
    }

    protected override void OnInitialize()
    {
        // A null stored id matches the null-model entry; an id that matches no entry leaves
        // SelectedModel null.
        SelectedModel = Models.FirstOrDefault(m => m.Model?.Id == _model.ModelId);
        MinimumConfidence = _model.MinimumConfidence;
        // An empty stored zone falls back to the whole-image entry.
        SelectedZone = string.IsNullOrEmpty(_model.SelectedZone) ? _wholeImageZone : _model.SelectedZone;
        InvertOutput = _model.InvertOutput;
        // The stored labels are joined back into the comma text that the option lists are built
        // from.
        SelectedObjectsText = string.Join(",", _model.SelectedObjects);
        MinimumSizeSpecified = _model.MinimumSizeSpecified;
        MaximumSizeSpecified = _model.MaximumSizeSpecified;
        MinimumSizeWidth = _model.MinimumSizeWidth;
        MinimumSizeHeight = _model.MinimumSizeHeight;
        MaximumSizeWidth = _model.MaximumSizeWidth;
        MaximumSizeHeight = _model.MaximumSizeHeight;
        MovingObjectsOnly = _model.MovingObjectsOnly;
        MovementThreshold = _model.MovementThreshold;

        // Labels are loaded here directly, because the SelectedModel change above happens before
        // initialization and so does not run ChangeDetectionModel.
        var objects = new ObservableCollection<string>();
        foreach (var availableObject in SelectedModel?.Model?.Labels ?? new string[] { })
        {
            objects.Add(availableObject);
        }

        AvailableObjects = objects;
        RebuildObjectOptions();
        // Runs after MinimumConfidence is set, so the preset matches the stored value.
        UpdateSensitivityFromValues();
        UpdateLoadingView(_model.State);

        UpdateDescription();
    }

    /// <summary>
    /// Name of the pseudo-zone placed first in Zones; OnInitialize and UpdateZones fall back to it.
    /// </summary>
    private const string _wholeImageZone = "Whole video";
    /// <summary>
    /// Set while option toggles write SelectedObjectsText, so the resulting change does not rebuild
    /// the options being toggled.
    /// </summary>
    private bool _syncingObjects;
    private bool _applyingSensitivity;

    /// <summary>
    /// Selected labels come first in stored order, then model labels not already present, compared
    /// case-insensitively. With selection "person" and labels [car, Person, dog], the options are
    /// person (checked), car, dog. Selected labels the model lacks stay listed. Categories, filter
    /// and summary are rebuilt afterwards, since they read ObjectOptions.
    /// </summary>
    private void RebuildObjectOptions()
    {
        if (_syncingObjects) return;
        var selected = SplitObjects(SelectedObjectsText);
        var labels = new List<string>(selected);
        foreach (var label in AvailableObjects)
        {
            if (!labels.Contains(label, StringComparer.OrdinalIgnoreCase)) labels.Add(label);
        }
        ObjectOptions = new ObservableCollection<ObjectLabelOption>(
            labels.Select(n => new ObjectLabelOption(n, selected.Contains(n, StringComparer.OrdinalIgnoreCase), OnObjectOptionChanged)));
        HasObjectOptions = ObjectOptions.Count > 0;
        RebuildCategoryOptions();
        ApplyObjectFilter();
        UpdateSelectedObjectsSummary();
    }
    private void RebuildCategoryOptions()
    {
        // Categories come from ObjectCategories.Resolve over the current option names, each built
        // with the members present in the list.
        CategoryOptions = new ObservableCollection<ObjectCategoryOption>(
            ObjectCategories.Resolve(ObjectOptions.Select(o => o.Name))
                .Select(g => new ObjectCategoryOption(g.Category.Name, g.MembersPresent, OnCategoryToggled)));
        SyncCategoryStates();
    }

    /// <summary>
    /// Sets every option in the category to the requested state, then rewrites the selection text
    /// once from all selected options in list order.
    /// </summary>
    private void OnCategoryToggled(ObjectCategoryOption category, bool selectAll)
    {
        _syncingObjects = true;
        try
        {
            foreach (var option in ObjectOptions)
            {
                if (category.Members.Contains(option.Name, StringComparer.OrdinalIgnoreCase))
                    option.IsSelected = selectAll;
            }
            SelectedObjectsText = string.Join(",", ObjectOptions.Where(o => o.IsSelected).Select(o => o.Name));
        }
        finally { _syncingObjects = false; }
        // Category states and summary are refreshed here because the guarded text change skipped
        // RebuildObjectOptions.
        SyncCategoryStates();
        UpdateSelectedObjectsSummary();
    }

    /// <summary>
    /// Each category receives the count of its selected members and derives its own check state
    /// from it.
    /// </summary>
    private void SyncCategoryStates()
    {
        foreach (var category in CategoryOptions)
        {
            int count = ObjectOptions.Count(o => o.IsSelected && category.Members.Contains(o.Name, StringComparer.OrdinalIgnoreCase));
            category.SyncFromMembers(count);
        }
    }

    private void OnObjectOptionChanged(ObjectLabelOption option)
    {
        _syncingObjects = true;
        try
        {
            SelectedObjectsText = string.Join(",", ObjectOptions.Where(o => o.IsSelected).Select(o => o.Name));
        }
        finally { _syncingObjects = false; }
        SyncCategoryStates();
        UpdateSelectedObjectsSummary();
    }

    /// <summary>
    /// A null or blank filter shows every option; otherwise names are matched by substring ignoring
    /// case, so "AR" matches "car". The items are shared with ObjectOptions, so toggles in the
    /// filtered list reach the same options.
    /// </summary>
    private void ApplyObjectFilter()
    {
        var filter = ObjectFilter?.Trim();
        FilteredObjectOptions = string.IsNullOrEmpty(filter)
            ? new ObservableCollection<ObjectLabelOption>(ObjectOptions)
            : new ObservableCollection<ObjectLabelOption>(ObjectOptions.Where(o => o.Name.Contains(filter!, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Categories whose IsSelected is true are shown by name, and their members are removed from
    /// the individual names. Five parts such as [Vehicles, person, dog, cat, bird] give "Vehicles,
    /// person +3 more"; three or fewer are listed in full.
    /// </summary>
    private void UpdateSelectedObjectsSummary()
    {
        var names = ObjectOptions.Where(o => o.IsSelected).Select(o => o.Name).ToList();
        var parts = new List<string>();
        foreach (var category in CategoryOptions.Where(c => c.IsSelected == true))
        {
            parts.Add(category.Name);
            names.RemoveAll(name => category.Members.Contains(name, StringComparer.OrdinalIgnoreCase));
        }
        parts.AddRange(names);

        SelectedObjectsSummary = parts.Count switch
        {
            0 => "Anything",
            <= 3 => string.Join(", ", parts),
            _ => $"{string.Join(", ", parts.Take(2))} +{parts.Count - 2} more"
        };
    }

    /// <summary>
    /// Entries are trimmed here, so "car, person" yields "car" and "person".
    /// </summary>
    private static List<string> SplitObjects(string? text)
        => (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// The label list is replaced only after the load completes, so the options keep showing the
    /// previous model's labels while it loads. Cancellation goes through CancelDetectionModelLoad
    /// on the model, not this token.
    /// </summary>
    private async void ChangeDetectionModel()
    {
        var selectedModel = SelectedModel?.Model;
        await _model.LoadDetectionModel(selectedModel, CancellationToken.None);

        var objects = new ObservableCollection<string>();
        foreach (var availableObject in selectedModel?.Labels ?? new string[] { })
        {
            objects.Add(availableObject);
        }

        AvailableObjects = objects;
        RebuildObjectOptions();
    }

    /// <summary>
    /// Whole video comes first, then the model's zones. A selection still in the new list is kept;
    /// one that disappeared falls back to whole video.
    /// </summary>
    private void UpdateZones()
    {
        var objects = new ObservableCollection<string>();
        objects.Add(_wholeImageZone);
        foreach (var zone in _model.Zones)
        {
            objects.Add(zone);
        }
        Zones = objects;

        var selectedZone = SelectedZone;
        if (Zones.Contains(selectedZone))
        {
            SelectedZone = selectedZone;
        }
        else
        {
            SelectedZone = _wholeImageZone;
        }
    }

    [ObservableProperty] public partial string InferenceErrorText { get; set; } = string.Empty;
    [ObservableProperty] public partial bool IsInferenceError { get; set; }

    public override RalteRex.Common.Actions.TriggerBaseModel Model => _model;
    public string EngineName => _model.EngineName;

    [ObservableProperty] public partial string LoadingText { get; set; } = string.Empty;

    /// <summary>
    /// Preparing has its own flag. LoadingText changes only for the three loading states and
    /// otherwise keeps its last value.
    /// </summary>
    private void UpdateLoadingView(ObjectDetectorState state)
    {
        IsModelLoading = state == ObjectDetectorState.Downloading || state == ObjectDetectorState.Extracting || state == ObjectDetectorState.Loading;
        IsModelPreparing = state == ObjectDetectorState.Preparing;
        if (state == ObjectDetectorState.Downloading)
        {
            LoadingText = $"Downloading dependencies {_statePercent}% ... ";
        }
        if (state == ObjectDetectorState.Extracting)
        {
            LoadingText = $"Extracting dependencies {_statePercent}% ...";
        }
        if (state == ObjectDetectorState.Loading)
        {
            LoadingText = $"Loading model {_statePercent}%...";
        }
    }

    // Ends any active size edit on the image when the view model unsubscribes.
    private void StopEditing()
    {
        // A stop request is sent only when an editor was open.
        if (IsEditingMinimumSize || IsEditingMaximumSize)
        {
            IsEditingMinimumSize = false;
            IsEditingMaximumSize = false;
            RequestSizeEdit(new SizeEditRequestEventArgs { IsEditing = false });
        }
    }

    /// <summary>
    /// Base handlers are attached first; UnsubscribeFromEvents detaches the same four model events.
    /// </summary>
    protected override void SubscribeToEvents()
    {
        base.SubscribeToEvents();
        _model.StateProgressChanged += OnStateProgressChanged;
        _model.StateChanged += OnStateChanged;
        _model.ZonesUpdated += OnZonesUpdated;
        _model.InferenceErrorChanged += OnInferenceErrorChanged;
    }

    protected override void UnsubscribeFromEvents()
    {
        base.UnsubscribeFromEvents();
        _model.StateProgressChanged -= OnStateProgressChanged;
        _model.StateChanged -= OnStateChanged;
        _model.ZonesUpdated -= OnZonesUpdated;
        _model.InferenceErrorChanged -= OnInferenceErrorChanged;
        StopEditing();
    }

    /// <summary>
    /// Without a detection model the text stays generic. With InvertOutput, summary "person" and
    /// zone "Whole video", it reads "person not detected in 'Whole video' zone".
    /// </summary>
    private void UpdateDescription()
    {
        var actionText = InvertOutput ? " not" : "";
        if (SelectedModel?.Model == null)
        {
            Description = $"Object{actionText} detected";
        }
        else
        {
            Description = $"{SelectedObjectsSummary}{actionText} detected in '{SelectedZone}' zone";
        }
    }
}
