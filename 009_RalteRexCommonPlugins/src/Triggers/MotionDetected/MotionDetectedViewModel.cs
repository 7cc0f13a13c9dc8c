/*
 * Edits a MotionDetectedModel's settings. OnInitialize copies the model's values into observable
 * properties, and after initialization OnPropertyChanged writes each changed property back to the
 * model and rebuilds Description. The zone list mirrors the model's Zones, with a "Whole video"
 * entry first; the model stores that entry as an empty string. Live motion levels and zone-list
 * changes arrive through model events, which are attached in SubscribeToEvents and detached in
 * UnsubscribeFromEvents.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Actions;

namespace RalteRex.CommonPlugins.Triggers.MotionDetected;

internal partial class MotionDetectedViewModel : TriggerViewModelBase
{
    private readonly MotionDetectedModel _model;
    /// <summary>
    /// Display-only sentinel. It is translated to an empty model value on write and restored from
    /// an empty value on load.
    /// </summary>
    private const string _wholeImageZone = "Whole video";

    public MotionDetectedViewModel(MotionDetectedModel model)
    {
        _model = model;
        UpdateZones();
    }

    private void OnZonesUpdated(object? sender, EventArgs e)
    {
        UpdateZones();
    }

    /// <summary>
    /// Builds a fresh collection and replaces Zones instead of editing the old one. It then keeps
    /// the previous selection only if it still exists. For example, with model zones A and B and
    /// "C" selected, Zones becomes Whole video, A, B and the selection falls back to Whole video,
    /// which is then written to the model as an empty string.
    /// </summary>
    private void UpdateZones()
    {
        var zones = new ObservableCollection<string>();
        zones.Add(_wholeImageZone);

        foreach (var cell in _model.Zones)
        {
            zones.Add(cell);
        }

        Zones = zones;
        var oldZone = SelectedZone;

        if (Zones.Contains(oldZone))
        {
            SelectedZone = oldZone;
        }
        else
        {
            SelectedZone = _wholeImageZone;
        }
    }

    protected override void OnInitialize()
    {
        GridColumns = _model.GridColumns;
        GridRows = _model.GridRows;
        // An empty or null model zone means the whole frame, so the sentinel is selected.
        SelectedZone = string.IsNullOrEmpty(_model.SelectedZone) ? _wholeImageZone : _model.SelectedZone;
        InvertOutput = _model.InvertOutput;
        MinimumActivationTime = _model.MinimumActivationTime;
        NoiseFloor = _model.NoiseFloor;
        UsePerceptualMotion = _model.UsePerceptualMotion;
        PerceptualThreshold = _model.PerceptualThreshold;
        MaxFps = _model.MaxFps;
        MinMotionLevel = _model.MinMotionLevel;
        MaxMotionLevel = _model.MaxMotionLevel;
        UpdateDescription();
    }
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Before initialization, changes are only forwarded to base. The values copied in
        // OnInitialize are therefore not written back to the model, and Description is not rebuilt
        // for each one.
        if (!_isInitialized)
        {
            base.OnPropertyChanged(e);
            return;
        }

        if (e.PropertyName == nameof(GridColumns)) _model.GridColumns = GridColumns;
        if (e.PropertyName == nameof(GridRows)) _model.GridRows = GridRows;
        if (e.PropertyName == nameof(SelectedZone)) _model.SelectedZone = SelectedZone == _wholeImageZone ? string.Empty : SelectedZone;
        if (e.PropertyName == nameof(InvertOutput)) _model.InvertOutput = InvertOutput;
        if (e.PropertyName == nameof(MinimumActivationTime)) _model.MinimumActivationTime = MinimumActivationTime;
        if (e.PropertyName == nameof(NoiseFloor)) _model.NoiseFloor = NoiseFloor;
        if (e.PropertyName == nameof(UsePerceptualMotion)) _model.UsePerceptualMotion = UsePerceptualMotion;
        if (e.PropertyName == nameof(PerceptualThreshold)) _model.PerceptualThreshold = PerceptualThreshold;
        if (e.PropertyName == nameof(MaxFps)) _model.MaxFps = MaxFps;
        // These two blocks keep MinMotionLevel at or below MaxMotionLevel. Raising the minimum to
        // 0.4 while the maximum is 0.3 sets the maximum to 0.4. That nested change runs its own
        // pass here, writing the model first, before this pass finishes.
        if (e.PropertyName == nameof(MinMotionLevel))
        {
            _model.MinMotionLevel = MinMotionLevel;
            if (MinMotionLevel > MaxMotionLevel)
            {
                MaxMotionLevel = MinMotionLevel;
            }
        }
        if (e.PropertyName == nameof(MaxMotionLevel))
        {
            _model.MaxMotionLevel = MaxMotionLevel;
            if (MaxMotionLevel < MinMotionLevel)
            {
                MinMotionLevel = MaxMotionLevel;
            }
        }
        // Description is rebuilt on every post-initialization change, even for properties it does
        // not show.
        UpdateDescription();
        base.OnPropertyChanged(e);
    }
    public override TriggerBaseModel Model => _model;

    [ObservableProperty]
    public partial int GridColumns { get; set; }

    [ObservableProperty]
    public partial int GridRows { get; set; }

    /// <summary>
    /// CurrentMotionLevel and MotionLevelText are live readouts. They are not written to the model.
    /// </summary>
    [ObservableProperty]
    public partial double CurrentMotionLevel { get; set; }

    [ObservableProperty]
    public partial string MotionLevelText { get; set; } = "0.0%";

    [ObservableProperty]
    public partial ObservableCollection<string> Zones { get; set; } = new();

    [ObservableProperty]
    public partial string SelectedZone { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool InvertOutput { get; set; }

    [ObservableProperty]
    public partial int MinimumActivationTime { get; set; }

    [ObservableProperty]
    public partial int NoiseFloor { get; set; }

    [ObservableProperty]
    public partial int MaxFps { get; set; }

    /// <summary>
    /// Bounds offered for MaxFps. Nothing in this class clamps MaxFps to them.
    /// </summary>
    public int MinMaxFps => 1;
    public int MaxMaxFps => 30;

    [ObservableProperty]
    public partial double MinMotionLevel { get; set; }

    [ObservableProperty]
    public partial double MaxMotionLevel { get; set; }

    /// <summary>
    /// The level arrives as a fraction; 0.123 shows as "12.3%".
    /// </summary>
    private void OnMotionLevelChanged(object? sender, double level)
    {
        CurrentMotionLevel = level;
        MotionLevelText = $"{level * 100:0.0}%";
    }

    /// <summary>
    /// For example, InvertOutput true, zone "A" and a range of 0.1 to 0.5 give "Motion not detected
    /// in 'A' (range: 10.0%-50.0%)".
    /// </summary>
    private void UpdateDescription()
    {
        var invertText = InvertOutput ? " not" : "";
        var zoneText = string.IsNullOrEmpty(SelectedZone) || SelectedZone == _wholeImageZone ? 
            "" : $" in '{SelectedZone}'";

        Description = $"Motion{invertText} detected{zoneText} (range: {MinMotionLevel * 100:0.0}%-{MaxMotionLevel * 100:0.0}%)";
    }

    protected override void SubscribeToEvents()
    {
        base.SubscribeToEvents();
        _model.MotionLevelChanged += OnMotionLevelChanged;
        _model.ZonesUpdated += OnZonesUpdated;
    }

    protected override void UnsubscribeFromEvents()
    {
        base.UnsubscribeFromEvents();
        _model.MotionLevelChanged -= OnMotionLevelChanged;
        _model.ZonesUpdated -= OnZonesUpdated;
    }

    [ObservableProperty]
    public partial bool UsePerceptualMotion { get; set; }

    [ObservableProperty]
    public partial double PerceptualThreshold { get; set; }
}
